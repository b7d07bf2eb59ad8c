using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torvano.Master;

namespace Torvano.MasterSlave.Tests
{
    /// <summary>
    /// A master started on a free loopback port and a slave for it; Dispose disconnects both.
    /// </summary>
    sealed class Loopback : IDisposable
    {
        public const string IP = "127.0.0.1";
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        public readonly IMasterServer Master;
        public readonly ISlaveClient Slave;
        public readonly int Port;

        public Loopback(IMasterServer master = null, ISlaveClient slave = null)
        {
            Master = master ?? MasterSlaveFactory.CreateMaster();
            Slave = slave ?? MasterSlaveFactory.CreateSlave();
            Port = FreePort();
            Master.Start(Port);
        }

        /// <summary>
        /// Connects the slave and, when it got in, waits for ClientConnected: the master answers
        /// the handshake before it adds the slave to its clients.
        /// </summary>
        public bool Connect()
        {
            ManualResetEvent added = new ManualResetEvent(false);
            MasterServer.ClientConnectedHandler onAdded = (id, ip) => added.Set();
            Master.ClientConnected += onAdded;
            try
            {
                return Slave.Connect(IP, Port) && added.WaitOne(Wait);
            }
            finally
            {
                Master.ClientConnected -= onAdded;
            }
        }

        public void Dispose()
        {
            try
            {
                Slave.Disconnect();
                Slave.CleanUp();
            }
            finally
            {
                Master.Stop();
            }
        }

        /// <summary>
        /// Polls cond every 10 ms until it holds or Wait has passed: the master raises
        /// ClientDisconnected just before it drops the slave from its client list.
        /// </summary>
        public static bool Until(Func<bool> cond)
        {
            DateTime end = DateTime.Now + Wait;
            while (!cond() && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
            return cond();
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Connects a raw socket and does the 44-byte handshake by hand: magic numbers low byte
        /// first, transport id 0, the default group padded with NULs. Returns the transport id.
        /// </summary>
        public int RawHandshake(Socket s)
        {
            s.Connect(IP, Port);
            byte[] hs = new byte[44];
            BitConverter.GetBytes(Master.MagicNumber1).CopyTo(hs, 0);
            BitConverter.GetBytes(Master.MagicNumber2).CopyTo(hs, 4);
            Encoding.ASCII.GetBytes(MasterSlaveFactory.DEFAULT_GROUP).CopyTo(hs, 12);
            s.Send(hs);
            byte[] nodeId = ReadExactly(s, 12);
            Xunit.Assert.Equal(0, BitConverter.ToInt32(nodeId, 0));
            return BitConverter.ToInt32(nodeId, 8);
        }

        public static byte[] ReadExactly(Socket s, int count)
        {
            byte[] buf = new byte[count];
            s.ReceiveTimeout = (int)Wait.TotalMilliseconds;
            for (int got = 0, n; got < count; got += n)
            {
                n = s.Receive(buf, got, count - got, SocketFlags.None);
                if (n == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
            }
            return buf;
        }
    }
}
