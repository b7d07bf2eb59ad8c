using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Slave.Structs;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void SlaveConnects_AndBothSidesSeeIt()
        {
            using (Loopback lb = new Loopback())
            {
                ManualResetEvent connected = new ManualResetEvent(false);
                int seenId = -1;
                lb.Slave.Connected += () => connected.Set();
                lb.Master.ClientConnected += (id, ip) => { seenId = id; };

                Assert.True(lb.Connect());

                Assert.True(connected.WaitOne(Loopback.Wait));
                Assert.True(lb.Slave.IsConnected);
                int tid = lb.Slave.TransportID;
                Assert.Equal(tid, seenId);
                Assert.Equal(1, lb.Master.NumClients);
                Assert.Equal(new[] { tid }, lb.Master.Transports);
                Assert.True(lb.Master.ContainsClient(tid));
            }
        }

        [Fact]
        public void WrongGroup_IsRejected()
        {
            using (Loopback lb = new Loopback(MasterSlaveFactory.CreateMaster("groupA"), MasterSlaveFactory.CreateSlave("groupB")))
            {
                ManualResetEvent rejected = new ManualResetEvent(false);
                RejectReason? reason = null;
                lb.Master.ClientRejected += (ip, r) => { reason = r; rejected.Set(); };

                Assert.False(lb.Connect());
                Assert.True(rejected.WaitOne(Loopback.Wait));
                Assert.Equal(RejectReason.InvalidGroup, reason);
                Assert.False(lb.Slave.IsConnected);
                Assert.Equal(0, lb.Master.NumClients);
            }
        }

        [Fact]
        public void WrongGroupNamingAConnectedId_LeavesThatSlave()
        {
            using (Loopback lb = new Loopback())
            using (Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Assert.True(lb.Connect());
                int tid = lb.Slave.TransportID;
                byte[] hs = new byte[44];
                BitConverter.GetBytes(lb.Master.MagicNumber1).CopyTo(hs, 0);
                BitConverter.GetBytes(lb.Master.MagicNumber2).CopyTo(hs, 4);
                BitConverter.GetBytes(tid).CopyTo(hs, 8);
                Encoding.ASCII.GetBytes("other").CopyTo(hs, 12);

                raw.Connect(Loopback.IP, lb.Port);
                raw.Send(hs);
                raw.ReceiveTimeout = (int)Loopback.Wait.TotalMilliseconds;

                Assert.Equal(0, raw.Receive(new byte[1]));
                Assert.True(lb.Master.ContainsClient(tid));
                Assert.Equal(1, lb.Master.NumClients);
            }
        }

        [Fact]
        public void WrongMagicNumber_IsRejected()
        {
            using (Loopback lb = new Loopback())
            {
                ManualResetEvent rejected = new ManualResetEvent(false);
                RejectReason? reason = null;
                lb.Master.ClientRejected += (ip, r) => { reason = r; rejected.Set(); };
                lb.Slave.MagicNumber1 = lb.Master.MagicNumber1 + 1;

                Assert.False(lb.Connect());
                Assert.True(rejected.WaitOne(Loopback.Wait));
                Assert.Equal(RejectReason.InvalidMagicNumber, reason);
                Assert.Equal(0, lb.Master.NumClients);
            }
        }

        [Fact]
        public void BeforeHandshakeFalse_RefusesSlave()
        {
            using (Loopback lb = new Loopback())
            {
                IPAddress asked = null;
                lb.Master.BeforeHandshake += ip => { asked = ip; return false; };

                Assert.False(lb.Connect());
                Assert.Equal(IPAddress.Loopback, asked);
                Assert.Equal(0, lb.Master.NumClients);
            }
        }

        /// <summary>
        /// The master answers the handshake before it asks AfterHandshake, so the refused slave
        /// may first see its Connect succeed; it must end up disconnected and never be a client.
        /// </summary>
        [Fact]
        public void AfterHandshakeFalse_RefusesSlave()
        {
            using (Loopback lb = new Loopback())
            {
                ManualResetEvent asked = new ManualResetEvent(false);
                ManualResetEvent disconnected = new ManualResetEvent(false);
                bool clientConnected = false;
                lb.Master.AfterHandshake += (id, ip) => { asked.Set(); return false; };
                lb.Master.ClientConnected += (id, ip) => { clientConnected = true; };
                lb.Slave.Disconnected += () => disconnected.Set();

                bool ok = lb.Slave.Connect(Loopback.IP, lb.Port);

                Assert.True(asked.WaitOne(Loopback.Wait));
                Assert.True(!ok || disconnected.WaitOne(Loopback.Wait));
                Assert.False(lb.Slave.IsConnected);
                Assert.False(clientConnected);
                Assert.Equal(0, lb.Master.NumClients);
            }
        }

        [Fact]
        public void SilentPeer_IsDroppedAfterHandshakeTimeout()
        {
            using (Loopback lb = new Loopback())
            using (Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                ManualResetEvent timedOut = new ManualResetEvent(false);
                lb.Master.HandshakeTimeout = 200;
                lb.Master.ClientRejected += (ip, r) =>
                {
                    if (r == RejectReason.Timeout)
                    {
                        timedOut.Set();
                    }
                };

                raw.Connect(Loopback.IP, lb.Port);

                Assert.True(timedOut.WaitOne(Loopback.Wait));
                raw.ReceiveTimeout = (int)Loopback.Wait.TotalMilliseconds;
                Assert.Equal(0, raw.Receive(new byte[1]));
            }
        }
    }
}
