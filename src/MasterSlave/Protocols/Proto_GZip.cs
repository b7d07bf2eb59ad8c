using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Slave.Structs;
using Torvano.MasterSlave;

namespace MasterSlave.Protocols
{
    /// <summary>
    /// Frames messages as v1 does, and compresses the payload with GZip or ZLib as the options ask.
    /// The header's flags tell the receiver how to decompress, whatever its own options.
    /// </summary>
    public class Proto_GZip : IProtocol
    {
        private Proto_NoGZip m_Frames = new Proto_NoGZip();

        public string ProtocolID
        {
            get { return "v2"; }
        }

        public string Name
        {
            get { return "v2 (GZip, ZLib)"; }
        }

        /// <summary>
        /// Parses as v1 does (the CRC covers the payload as sent), then decompresses each payload
        /// by its flags.
        /// </summary>
        public bool ExtractMessages(ushort transportId,
                                    byte[] data,
                                    int dataLength,
                                    List<Message> messages,
                                    ProtocolOptions options,
                                    ref int lastMsgLength,
                                    ref MsgHeader lastMsgHeader,
                                    ref int offset,
                                    ref InvalidMessageParts invalidMessageParts)
        {
            int first = messages.Count;

            if (!m_Frames.ExtractMessages(transportId, data, dataLength, messages, options, ref lastMsgLength, ref lastMsgHeader, ref offset, ref invalidMessageParts))
            {
                return false;
            }

            for (int i = first; i < messages.Count; i++)
            {
                Message m = messages[i];

                if ((m.Flags & (byte)MsgFlags.GZipCompressed) != 0)
                {
                    m.Data = Decompress(new GZipStream(new MemoryStream(m.Data), CompressionMode.Decompress));
                }
                else if ((m.Flags & (byte)MsgFlags.ZLibCompressed) != 0)
                {
                    m.Data = Decompress(new InflaterInputStream(new MemoryStream(m.Data)));
                }
            }

            return true;
        }

        /// <summary>
        /// Compresses when a compression type is set and the mode is Always, or Auto with the whole
        /// frame longer than CompressionThreshold; GZip is taken when both types are set.
        /// </summary>
        public byte[] ComposeMessage(byte msgType, int msg, byte[] data, ProtocolOptions options, int timeout, ushort transportId, uint sequence)
        {
            MsgFlags flags = 0;

            if (data != null && data.Length > 0 &&
                (options.CompressionMode == CompressionModes.Always ||
                 (options.CompressionMode == CompressionModes.Auto && MsgHeader.SIZE + data.Length > options.CompressionThreshold)))
            {
                if ((options.CompressionType & CompressionType.GZip) != 0)
                {
                    MemoryStream compressed = new MemoryStream();
                    using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                    {
                        gzip.Write(data, 0, data.Length);
                    }
                    data = compressed.ToArray();
                    flags = MsgFlags.GZipCompressed;
                }
                else if ((options.CompressionType & CompressionType.ZLib) != 0)
                {
                    MemoryStream compressed = new MemoryStream();
                    using (DeflaterOutputStream zlib = new DeflaterOutputStream(compressed))
                    {
                        zlib.Write(data, 0, data.Length);
                    }
                    data = compressed.ToArray();
                    flags = MsgFlags.ZLibCompressed;
                }
            }

            byte[] frame = m_Frames.ComposeMessage(msgType, msg, data, options, timeout, transportId, sequence);

            MsgHeader h = MsgHeader.FromBytes(frame, 0);
            h.Flags = (byte)flags;
            Buffer.BlockCopy(h.ToBytes(), 0, frame, 0, MsgHeader.SIZE);

            return frame;
        }

        private static byte[] Decompress(Stream source)
        {
            using (source)
            {
                MemoryStream plain = new MemoryStream();
                source.CopyTo(plain);
                return plain.ToArray();
            }
        }
    }
}
