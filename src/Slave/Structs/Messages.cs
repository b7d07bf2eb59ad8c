using System;

namespace Slave.Structs
{
    /// <summary>
    /// One message taken out of the byte stream by a protocol, with the due time its sender gave.
    /// </summary>
    public class Message
    {
        public byte Type;
        public byte Flags;
        public uint CRC;
        public DateTime DueTime;
        public byte[] Data;
        public MsgID ID;
    }

    /// <summary>
    /// The 24-byte header in front of every message: Type, Flags, TransportID, MsgSeq, UserMsg,
    /// Length (header included), Timeout in milliseconds and CRC, each low byte first.
    /// </summary>
    public class MsgHeader
    {
        public const int SIZE = 24;

        public byte Type;
        public byte Flags;
        public ushort TransportID;
        public uint MsgSeq;
        public uint UserMsg;
        public uint Length;
        public uint Timeout;
        public uint CRC;

        public static MsgHeader FromBytes(byte[] data, int offset)
        {
            MsgHeader h = new MsgHeader();
            h.Type = data[offset];
            h.Flags = data[offset + 1];
            h.TransportID = BitConverter.ToUInt16(data, offset + 2);
            h.MsgSeq = BitConverter.ToUInt32(data, offset + 4);
            h.UserMsg = BitConverter.ToUInt32(data, offset + 8);
            h.Length = BitConverter.ToUInt32(data, offset + 12);
            h.Timeout = BitConverter.ToUInt32(data, offset + 16);
            h.CRC = BitConverter.ToUInt32(data, offset + 20);
            return h;
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[SIZE];
            bytes[0] = Type;
            bytes[1] = Flags;
            Buffer.BlockCopy(BitConverter.GetBytes(TransportID), 0, bytes, 2, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(MsgSeq), 0, bytes, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(UserMsg), 0, bytes, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(Length), 0, bytes, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(Timeout), 0, bytes, 16, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CRC), 0, bytes, 20, 4);
            return bytes;
        }
    }

    /// <summary>
    /// The master's answer to a handshake: Result, FreeUniqueID and TransportID, 4 bytes each.
    /// </summary>
    public struct NodeID
    {
        public uint Result;
        public uint FreeUniqueID;
        public int TransportID;

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(Result), 0, bytes, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(FreeUniqueID), 0, bytes, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(TransportID), 0, bytes, 8, 4);
            return bytes;
        }
    }
}
