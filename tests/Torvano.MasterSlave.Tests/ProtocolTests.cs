using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Slave.Structs;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class ProtocolTests
    {
        const byte Request = (byte)MsgType.NODEMSG_DATA_REQUEST;
        static readonly byte[] Text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("master slave ", 200)));

        static List<Message> Extract(IProtocol p, byte[] frame, ProtocolOptions options, out bool ok, out InvalidMessageParts bad)
        {
            List<Message> messages = new List<Message>();
            int lastLength = 0, offset = 0;
            MsgHeader lastHeader = null;
            bad = InvalidMessageParts.None;
            ok = p.ExtractMessages(7, frame, frame.Length, messages, options, ref lastLength, ref lastHeader, ref offset, ref bad);
            return messages;
        }

        static Message RoundTrip(IProtocol p, byte[] frame, ProtocolOptions options)
        {
            bool ok;
            InvalidMessageParts bad;
            List<Message> messages = Extract(p, frame, options, out ok, out bad);
            Assert.True(ok);
            return Assert.Single(messages);
        }

        [Fact]
        public void V1AndV2_FrameAndParseWithCrc()
        {
            Assert.Equal(new[] { "v1", "v2" }, ProtocolFactory.Protocols.Select(p => p.ProtocolID).OrderBy(id => id));
            Assert.Equal("v2", ProtocolFactory.GetProtocol().ProtocolID);
            ProtocolOptions crc = new ProtocolOptions { UseCRC = true };

            foreach (IProtocol p in ProtocolFactory.Protocols)
            {
                byte[] frame = p.ComposeMessage(Request, 42, Text, crc, 1000, 7, 123);
                Message m = RoundTrip(p, frame, crc);
                Assert.Equal(Request, m.Type);
                Assert.Equal(42u, m.ID.UserMsg);
                Assert.Equal(123u, m.ID.Unique.MsgSeq);
                Assert.Equal(7, m.ID.Unique.TransportID);
                Assert.Equal(Text, m.Data);

                frame[frame.Length - 1] ^= 0xFF;
                bool ok;
                InvalidMessageParts bad;
                Extract(p, frame, crc, out ok, out bad);
                Assert.False(ok);
                Assert.Equal(InvalidMessageParts.CRC, bad & InvalidMessageParts.CRC);

                // A length field below the header's own 24 bytes is refused, not parsed.
                frame = p.ComposeMessage(Request, 42, Text, new ProtocolOptions(), 1000, 7, 123);
                System.BitConverter.GetBytes(0).CopyTo(frame, 12);
                Extract(p, frame, new ProtocolOptions(), out ok, out bad);
                Assert.False(ok);
                Assert.Equal(InvalidMessageParts.Length, bad);
            }
        }

        [Fact]
        public void GetProtocol_ExactIdElseV2()
        {
            Assert.Equal("v1", ProtocolFactory.GetProtocol("v1").ProtocolID);
            Assert.Equal("v2", ProtocolFactory.GetProtocol("nope").ProtocolID);
        }

        [Theory]
        [InlineData(CompressionType.GZip, MsgFlags.GZipCompressed)]
        [InlineData(CompressionType.ZLib, MsgFlags.ZLibCompressed)]
        public void CompressionAlways_SetsFlagAndRoundTrips(CompressionType type, MsgFlags flag)
        {
            IProtocol v2 = ProtocolFactory.GetProtocol();
            ProtocolOptions send = new ProtocolOptions { UseCRC = true, CompressionType = type, CompressionMode = CompressionModes.Always };

            byte[] frame = v2.ComposeMessage(Request, 1, Text, send, 0, 7, 1);

            Assert.Equal((byte)flag, frame[1]);
            Assert.True(frame.Length < 24 + Text.Length);
            // The receiver decompresses by the header flags, whatever its own options say.
            Assert.Equal(Text, RoundTrip(v2, frame, new ProtocolOptions { UseCRC = true }).Data);
        }

        [Fact]
        public void CompressionAuto_OnlyAboveThreshold()
        {
            IProtocol v2 = ProtocolFactory.GetProtocol();
            ProtocolOptions auto = new ProtocolOptions { CompressionType = CompressionType.GZip, CompressionMode = CompressionModes.Auto, CompressionThreshold = 1024 };
            byte[] small = Text.Take(1000 - 24).ToArray();

            byte[] plain = v2.ComposeMessage(Request, 1, small, auto, 0, 7, 1);
            byte[] packed = v2.ComposeMessage(Request, 1, Text, auto, 0, 7, 2);

            Assert.Equal(0, plain[1] & (byte)(MsgFlags.GZipCompressed | MsgFlags.ZLibCompressed));
            Assert.Equal(24 + small.Length, plain.Length);
            Assert.Equal((byte)MsgFlags.GZipCompressed, packed[1]);
            Assert.Equal(Text, RoundTrip(v2, packed, auto).Data);
        }

        [Fact]
        public void BadCrc_DropsSlave()
        {
            using (Loopback lb = new Loopback())
            {
                ManualResetEvent invalid = new ManualResetEvent(false);
                ManualResetEvent clientGone = new ManualResetEvent(false);
                ManualResetEvent slaveGone = new ManualResetEvent(false);
                InvalidMessageParts parts = InvalidMessageParts.None;
                lb.Master.ProtocolOptions.UseCRC = true;
                lb.Master.InvalidMessage += (ip, p) => { parts = p; invalid.Set(); };
                lb.Master.ClientDisconnected += id => clientGone.Set();
                lb.Slave.Disconnected += () => slaveGone.Set();
                Assert.True(lb.Connect());

                ErrorCode result = ErrorCode.ERR_OK;
                lb.Slave.SendMsg(1, Text, 5000, ref result);

                Assert.Equal(ErrorCode.ERR_NOTCONNECTED, result);
                Assert.True(invalid.WaitOne(Loopback.Wait));
                Assert.Equal(InvalidMessageParts.CRC, parts);
                Assert.True(clientGone.WaitOne(Loopback.Wait));
                Assert.True(slaveGone.WaitOne(Loopback.Wait));
                Assert.True(Loopback.Until(() => lb.Master.NumClients == 0));
            }
        }

        [Fact]
        public void FrameSplitAcrossReads_IsAnswered()
        {
            using (Loopback lb = new Loopback())
            using (Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                lb.Master.MessageReceived += (int id, int msg, ref int replyMsg, byte[] data) =>
                {
                    replyMsg = msg + 1;
                    return data.Reverse().ToArray();
                };
                raw.NoDelay = true;
                int tid = lb.RawHandshake(raw);
                IProtocol v2 = ProtocolFactory.GetProtocol();
                byte[] payload = Encoding.ASCII.GetBytes("split frame");
                byte[] frame = v2.ComposeMessage(Request, 5, payload, new ProtocolOptions(), 5000, (ushort)tid, 77);

                raw.Send(frame, 0, 30, SocketFlags.None);
                Thread.Sleep(100);
                raw.Send(frame, 30, frame.Length - 30, SocketFlags.None);

                byte[] header = Loopback.ReadExactly(raw, 24);
                int length = System.BitConverter.ToInt32(header, 12);
                byte[] reply = header.Concat(Loopback.ReadExactly(raw, length - 24)).ToArray();
                Message m = RoundTrip(v2, reply, new ProtocolOptions());
                Assert.Equal((byte)MsgType.NODEMSG_DATA_RESPONSE, m.Type);
                Assert.Equal(77u, m.ID.Unique.MsgSeq);
                Assert.Equal(tid, m.ID.Unique.TransportID);
                Assert.Equal(6u, m.ID.UserMsg);
                Assert.Equal(payload.Reverse(), m.Data);
            }
        }
    }
}
