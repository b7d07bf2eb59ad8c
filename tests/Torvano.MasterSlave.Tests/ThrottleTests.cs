using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MasterSlave;
using Slave.Structs;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class ThrottleTests
    {
        [Fact]
        public void ThrottledStreamWritesInPulses()
        {
            MemoryStream target = new MemoryStream();
            ThrottledStream stream = new ThrottledStream(target);
            stream.ThrottleEnabled = true;
            Assert.Throws<ArgumentException>(() => stream.SendBytesPerSecond = 0);
            stream.SendBytesPerSecond = 1000;
            byte[] data = new byte[2500];
            new Random(3).NextBytes(data);
            ManualResetEvent written = new ManualResetEvent(false);

            Stopwatch watch = Stopwatch.StartNew();
            stream.BeginWrite(data, 0, data.Length, result => { stream.EndWrite(result); written.Set(); }, null);

            Assert.True(written.WaitOne(10000));
            Assert.InRange(watch.ElapsedMilliseconds, 1800, 6000);
            Assert.Equal(data, target.ToArray());
        }

        [Fact]
        public void ThrottledSendsTakeTheCallersRange()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6 };
            MemoryStream target = new MemoryStream();
            ThrottledStream stream = new ThrottledStream(target);
            stream.ThrottleEnabled = true;
            ManualResetEvent written = new ManualResetEvent(false);
            stream.BeginWrite(data, 2, 3, result => { stream.EndWrite(result); written.Set(); }, null);
            Assert.True(written.WaitOne(5000));
            Assert.Equal(new byte[] { 3, 4, 5 }, target.ToArray());

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket peer = listener.AcceptSocket())
                {
                    ThrottledSocket socket = new ThrottledSocket(client);
                    socket.ThrottleEnabled = true;
                    int sent = 0;
                    ManualResetEvent done = new ManualResetEvent(false);
                    socket.BeginSend(data, 2, 3, SocketFlags.None, result => { sent = socket.EndSend(result); done.Set(); }, null);
                    Assert.True(done.WaitOne(5000));
                    Assert.Equal(3, sent);
                    Assert.Equal(new byte[] { 3, 4, 5 }, Loopback.ReadExactly(peer, 3));
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// The throttle is taken as a slave connects: the first slave connects unthrottled, the
        /// second after the master turned throttling on at a low rate.
        /// </summary>
        [Fact]
        public void MasterThrottlesItsSends()
        {
            ISlaveClient slow = MasterSlaveFactory.CreateSlave();
            byte[] payload = new byte[50000];
            new Random(4).NextBytes(payload);
            using (Loopback net = new Loopback())
            {
                Assert.True(net.Connect());
                net.Master.ThrotteEnabled = true;
                net.Master.SendBytesPerSecond = 20000;
                Assert.True(slow.Connect(Loopback.IP, net.Port));
                Assert.True(Loopback.Until(() => net.Master.ContainsClient(slow.TransportID)));

                long unthrottled = TimePost(net.Master, net.Slave, payload);
                long throttled = TimePost(net.Master, slow, payload);

                Assert.InRange(throttled, 1500, 10000);
                Assert.True(throttled > 5 * unthrottled, throttled + " ms throttled, " + unthrottled + " ms not");
                slow.CleanUp();
            }
        }

        private static long TimePost(IMasterServer master, ISlaveClient slave, byte[] payload)
        {
            byte[] received = null;
            ManualResetEvent arrived = new ManualResetEvent(false);
            slave.EventReceived += (userMsg, data) => { received = data; arrived.Set(); };
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(ErrorCode.ERR_OK, master.PostMsg(slave.TransportID, 1, payload));
            Assert.True(arrived.WaitOne(15000));
            Assert.Equal(payload, received);
            return watch.ElapsedMilliseconds;
        }

        [Fact]
        public void FullSendBufferRaisesOverflowAndDropsTheSlave()
        {
            ManualResetEvent disconnected = new ManualResetEvent(false);
            int overflowId = -1;
            using (Loopback net = new Loopback())
            using (Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                IMasterServer master = net.Master;
                master.SendBuffThreshold = 16384;
                master.ClientDisconnected += id => disconnected.Set();
                master.SendBufferOverflow += (int transportId, ref bool disconnectClient) => { overflowId = transportId; disconnectClient = true; };
                // The peer completes the handshake, then never reads.
                peer.ReceiveBufferSize = 4096;
                int connectedId = net.RawHandshake(peer);
                Assert.True(Loopback.Until(() => master.ContainsClient(connectedId)));

                ErrorCode result = ErrorCode.ERR_OK;
                for (int i = 0; i < 5000 && result == ErrorCode.ERR_OK; i++)
                {
                    result = master.PostMsg(connectedId, 1, new byte[4000]);
                }

                Assert.Equal(ErrorCode.ERR_NOBUFFERSPACE, result);
                Assert.Equal(connectedId, overflowId);
                Assert.True(disconnected.WaitOne(5000));
                Assert.False(master.ContainsClient(connectedId));
            }
        }
    }
}
