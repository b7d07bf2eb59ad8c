using System;
using System.Collections.Generic;
using Slave;
using Slave.Structs;
using Torvano.MasterSlave;

namespace MasterSlave.Protocols
{
    /// <summary>
    /// This protocol serializes messages without GZip
    /// </summary>
    public class Proto_NoGZip : IProtocol
    {
        public string ProtocolID
        {
            get { return "v1"; }
        }

        public string Name
        {
            get { return "v1 (Old, no GZip)"; }
        }

        /// <summary>
        /// Parses as many whole 24-byte-header messages as fit in data[0..dataLength). An
        /// incomplete last message is reported through lastMsgLength and lastMsgHeader. offset is
        /// the number of bytes consumed. Returns false on a bad header or a CRC mismatch.
        /// </summary>
        public bool ExtractMessages( ushort transportId, 
                                     byte[] data, 
                                     int dataLength, 
                                     List<Message> messages, 
                                     ProtocolOptions options,
                                     ref int lastMsgLength, 
                                     ref MsgHeader lastMsgHeader, 
                                     ref int offset,
                                     ref InvalidMessageParts invalidMessageParts )
        {
            int start = 0;
            offset = 0;
            lastMsgLength = 0;
            lastMsgHeader = null;
            invalidMessageParts = InvalidMessageParts.None;

            // Needs at least a full 24-byte header before it can read the length field.
            while (start + MsgHeader.SIZE <= dataLength)
            {
                MsgHeader h = MsgHeader.FromBytes(data, start);

                invalidMessageParts = ProtocolHelper.CheckMsgHeader(h);

                if (invalidMessageParts != InvalidMessageParts.None)
                {
                    return false;
                }

                // Length counts the header too, so a smaller value cannot be a frame.
                if (h.Length < MsgHeader.SIZE)
                {
                    invalidMessageParts |= InvalidMessageParts.Length;
                    return false;
                }

                // A partial message stops parsing without error; the caller keeps the bytes from
                // offset onward and waits for more data.
                if ((start + h.Length) > dataLength)
                {
                    lastMsgLength = (int)h.Length;
                    lastMsgHeader = h;
                    break;
                }

                uint crc = 0;

                if (options.UseCRC)
                {
                    // The checksum covers only the payload, from right after the header to
                    // h.Length.
                    crc = CRC32.GetChecksum(data, start + MsgHeader.SIZE, (int)h.Length - MsgHeader.SIZE);

                    if (crc != h.CRC)
                    {
                        invalidMessageParts |= InvalidMessageParts.CRC;
                        return false;
                    }
                }

                Message m = new Message();

                m.Type = h.Type;
                m.Flags = h.Flags;
                m.CRC = crc;
                // A header timeout of zero means a fixed 30-second due time from now.
                if (h.Timeout != 0)
                {
                    m.DueTime = DateTime.Now.AddMilliseconds(h.Timeout);
                }
                else
                {
                    m.DueTime = DateTime.Now.AddSeconds(30);
                }
                m.Data = new byte[h.Length - MsgHeader.SIZE];
                Buffer.BlockCopy(data, start + MsgHeader.SIZE, m.Data, 0, (int)(h.Length - MsgHeader.SIZE));

                MsgID msgID = new MsgID();

                msgID.Unique.MsgSeq = h.MsgSeq;
                msgID.Unique.TransportID = h.TransportID;
                msgID.UserMsg = h.UserMsg;

                m.ID = msgID;

                messages.Add(m);

                offset += (int)h.Length;
                start += (int)h.Length;
            }

            return true;
        }

        /// <summary>
        /// The frame is a 24-byte header followed by the payload. Length counts both, so 100 data
        /// bytes give Length 124. Null data gives a header-only frame.
        /// </summary>
        public byte[] ComposeMessage(byte msgType, int msg, byte[] data, ProtocolOptions options, int timeout, ushort transportId, uint sequence)
        {
            MsgHeader h = new MsgHeader();
            h.Type = msgType;
            h.Flags = 0;
            h.Flags |= (byte)MsgFlags.OldProtocolEmulation;
            h.UserMsg = (uint)msg;
            h.Length = MsgHeader.SIZE;
            if (data != null)
            {
                h.Length += (uint)data.Length;
            }
            h.Timeout = (uint)timeout;
            h.MsgSeq = sequence;
            h.TransportID = transportId;
            h.CRC = 0;

            if (options.UseCRC)
            {
                // Checksum of the payload alone, matching the check in ExtractMessages.
                h.CRC = CRC32.GetChecksum(data);
            }

            byte[] msgHeader = h.ToBytes();
            byte[] sendBuffer = new byte[msgHeader.Length + ((data != null && data.Length > 0) ? data.Length : 0)];
            Buffer.BlockCopy(msgHeader, 0, sendBuffer, 0, msgHeader.Length);
            if (data != null && data.Length > 0)
            {
                Buffer.BlockCopy(data, 0, sendBuffer, msgHeader.Length, data.Length);
            }

            return sendBuffer;
        }
    }
}
