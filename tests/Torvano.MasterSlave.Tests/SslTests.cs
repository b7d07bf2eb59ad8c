using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Slave.Structs;
using Torvano.MasterSlave;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class SslTests
    {
        private const string CERTIFICATE = "torvano-test";
        private static readonly object m_StoreSync = new object();
        private static bool m_Imported = false;

        /// <summary>
        /// Puts the test certificate and its private key into Mono's machine store, as the README
        /// tells, so that StartSSL finds it by its CN.
        /// </summary>
        private static void ImportCertificate()
        {
            lock (m_StoreSync)
            {
                if (m_Imported)
                {
                    return;
                }
                string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "torvano-test.pfx");
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(pfx, "torvano"));
                store.Close();
                Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-importKey -c -m -p torvano My \"" + pfx + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
                Assert.Equal(0, certmgr.ExitCode);
                m_Imported = true;
            }
        }

        [Fact]
        public void RequestsRunBothWaysOverSsl()
        {
            ImportCertificate();
            int port = Loopback.FreePort();
            IMasterServer master = MasterSlaveFactory.CreateMaster();
            ISlaveClient slave = MasterSlaveFactory.CreateSlave();
            try
            {
                master.MessageReceived += (int transportId, int userMsg, ref int answer, byte[] data) => { answer = userMsg + 1; return new byte[] { (byte)(data[0] * 2) }; };
                slave.MessageReceived += (int userMsg, ref int answer, byte[] data) => { answer = 7; return new byte[] { 1, 2, 3 }; };
                master.StartSSL(port, CERTIFICATE);
                slave.StartSSL(CERTIFICATE);

                Assert.True(slave.ConnectSSL("127.0.0.1", port));
                Assert.True(slave.UseSSL && slave.UseStream && master.UseSSL);
                Assert.False(slave.SSLTrusted);

                ErrorCode result = ErrorCode.ERR_NOTHANDLED;
                int replyMsg = 0;
                byte[] reply = slave.SendMsg(5, new byte[] { 21 }, 5000, ref replyMsg, ref result);
                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(6, replyMsg);
                Assert.Equal(new byte[] { 42 }, reply);

                reply = master.SendMsg(slave.TransportID, 9, new byte[] { 0 }, 5000, ref replyMsg, ref result);
                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(7, replyMsg);
                Assert.Equal(new byte[] { 1, 2, 3 }, reply);
            }
            finally
            {
                slave.CleanUp();
                master.Stop();
            }
        }

        [Fact]
        public void SlaveRefusesACertificateOfAnotherName()
        {
            ImportCertificate();
            int port = Loopback.FreePort();
            IMasterServer master = MasterSlaveFactory.CreateMaster();
            ISlaveClient slave = MasterSlaveFactory.CreateSlave();
            ManualResetEvent rejected = new ManualResetEvent(false);
            try
            {
                master.ClientRejected += (IPAddress ip, RejectReason reason) => { if (reason == RejectReason.SSLAuthenticationFailed) rejected.Set(); };
                master.StartSSL(port, CERTIFICATE);
                slave.StartSSL("another-name");

                Assert.False(slave.ConnectSSL("127.0.0.1", port));
                Assert.False(slave.IsConnected);
                Assert.True(rejected.WaitOne(5000));
            }
            finally
            {
                slave.CleanUp();
                master.Stop();
            }
        }
    }
}
