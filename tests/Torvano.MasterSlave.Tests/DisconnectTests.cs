using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Slave.Structs;
using Torvano.Master;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class DisconnectTests
    {
        [Fact]
        public void SlaveDescIsNotConnectedAfterDisconnect()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using (Socket peer = listener.AcceptSocket())
            {
                SlaveDesc desc = new SlaveDesc(client, 1);
                desc.Disconnect();
                Assert.False(desc.IsConnected);
            }
            listener.Stop();
        }

        static readonly byte[] Ping = { 1, 2, 3 };

        /// <summary>Makes the master's handler hold each request until release is set.</summary>
        static void HoldOnMaster(Loopback lb, ManualResetEvent entered, ManualResetEvent release)
        {
            lb.Master.MessageReceived += (int id, int msg, ref int replyMsg, byte[] data) =>
            {
                entered.Set();
                release.WaitOne(Loopback.Wait);
                return null;
            };
        }

        [Fact]
        public void MasterDisconnect_EndsSlaveWaitingRequest()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            using (Loopback lb = new Loopback())
            {
                try
                {
                    ManualResetEvent entered = new ManualResetEvent(false);
                    ManualResetEvent slaveGone = new ManualResetEvent(false);
                    int goneId = -1;
                    HoldOnMaster(lb, entered, release);
                    lb.Master.ClientDisconnected += id => { goneId = id; };
                    lb.Slave.Disconnected += () => slaveGone.Set();
                    Assert.True(lb.Connect());
                    int tid = lb.Slave.TransportID;

                    ErrorCode result = ErrorCode.ERR_OK;
                    Thread ask = new Thread(() => lb.Slave.SendMsg(1, Ping, 30000, ref result));
                    ask.IsBackground = true;
                    ask.Start();
                    Assert.True(entered.WaitOne(Loopback.Wait));
                    lb.Master.Disconnect(tid);

                    Assert.True(ask.Join(Loopback.Wait));
                    Assert.Equal(ErrorCode.ERR_NOTCONNECTED, result);
                    Assert.True(slaveGone.WaitOne(Loopback.Wait));
                    Assert.False(lb.Slave.IsConnected);
                    Assert.True(Loopback.Until(() => !lb.Master.ContainsClient(tid)));
                    Assert.Equal(tid, goneId);
                }
                finally
                {
                    release.Set();
                }
            }
        }

        [Fact]
        public void SlaveDisconnect_EndsMasterWaitingRequest()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            using (Loopback lb = new Loopback())
            {
                try
                {
                    ManualResetEvent entered = new ManualResetEvent(false);
                    ManualResetEvent clientGone = new ManualResetEvent(false);
                    int disconnectedEvents = 0;
                    lb.Slave.MessageReceived += (int msg, ref int replyMsg, byte[] data) =>
                    {
                        entered.Set();
                        release.WaitOne(Loopback.Wait);
                        return null;
                    };
                    lb.Slave.Disconnected += () => Interlocked.Increment(ref disconnectedEvents);
                    lb.Master.ClientDisconnected += id => clientGone.Set();
                    Assert.True(lb.Connect());
                    Assert.Equal(ErrorCode.ERR_OK, lb.Slave.SendKeepalive());

                    ErrorCode result = ErrorCode.ERR_OK;
                    int tid = lb.Slave.TransportID;
                    Thread ask = new Thread(() => lb.Master.SendMsg(tid, 1, Ping, 30000, ref result));
                    ask.IsBackground = true;
                    ask.Start();
                    Assert.True(entered.WaitOne(Loopback.Wait));
                    lb.Slave.Disconnect();

                    Assert.True(ask.Join(Loopback.Wait));
                    Assert.Equal(ErrorCode.ERR_NOTCONNECTED, result);
                    Assert.True(clientGone.WaitOne(Loopback.Wait));
                    Assert.True(Loopback.Until(() => lb.Master.NumClients == 0));
                    Assert.False(lb.Slave.IsConnected);
                    Assert.Equal(ErrorCode.ERR_NOTCONNECTED, lb.Slave.SendKeepalive());
                    Assert.Equal(1, disconnectedEvents);
                }
                finally
                {
                    release.Set();
                }
            }
        }

        [Fact]
        public void SendKeepAlive_SendsAKeepaliveWhenIdle()
        {
            using (Loopback lb = new Loopback())
            {
                Assert.True(lb.Connect());
                long sent = lb.Slave.BytesSent;
                DateTime active = lb.Slave.LastNetActivity;

                lb.Slave.SendKeepAlive = true;

                Assert.True(Loopback.Until(() => lb.Slave.BytesSent == sent + 24));
                Assert.True(lb.Slave.LastNetActivity > active);
                Assert.True(lb.Slave.IsConnected);
            }
        }

        [Fact]
        public void MasterStop_EndsSlaveAsyncRequest()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            using (Loopback lb = new Loopback())
            {
                try
                {
                    ManualResetEvent entered = new ManualResetEvent(false);
                    ManualResetEvent answered = new ManualResetEvent(false);
                    ManualResetEvent slaveGone = new ManualResetEvent(false);
                    ErrorCode asyncResult = ErrorCode.ERR_OK;
                    byte[] asyncData = Ping;
                    HoldOnMaster(lb, entered, release);
                    lb.Slave.Disconnected += () => slaveGone.Set();
                    Assert.True(lb.Connect());

                    MsgID msgId = new MsgID();
                    Assert.Equal(ErrorCode.ERR_OK, lb.Slave.SendMsgAsync(null, 1, Ping, 30000, (s, m, d, r) =>
                    {
                        asyncData = d;
                        asyncResult = r;
                        answered.Set();
                    }, ref msgId));
                    Assert.True(entered.WaitOne(Loopback.Wait));
                    lb.Master.Stop();

                    Assert.True(answered.WaitOne(Loopback.Wait));
                    Assert.Equal(ErrorCode.ERR_NOTCONNECTED, asyncResult);
                    Assert.Null(asyncData);
                    Assert.True(slaveGone.WaitOne(Loopback.Wait));
                    Assert.Equal(0, lb.Master.NumClients);
                }
                finally
                {
                    release.Set();
                }
            }
        }
    }
}
