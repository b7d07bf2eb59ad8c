using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torvano.MasterSlave;
using Slave.Structs;

namespace Torvano.Master
{
    /// <summary>
    /// A connection whose 44-byte handshake is being read. Valid stays true while the handshake is
    /// pending, so the handshake timeout closes only those.
    /// </summary>
    public class HandshakeDesc
    {
        public IPEndPoint RemoteEndPoint;
        public ProtocolOptions ProtocolOptions;
        public bool UseSSL;
        public Stream Stream;
        public Socket Socket;
        public byte[] HandshakeBytes = new byte[44];
        public int HandshakeOffset;
        public bool Valid = true;
    }

    /// <summary>
    /// A request whose reply is awaited until DueTime.
    /// </summary>
    public class WaitingResponse
    {
        public MsgID ID;
        public DateTime DueTime;
    }

    public class MsgReply
    {
        public MsgID msgID;
        public byte[] Data;
    }

    /// <summary>
    /// A file transfer in progress; it is dropped when DueTime passes without a request for it.
    /// </summary>
    public class FileContext
    {
        public int FileID;
        public object Sender;
        public int TransportID;
        public DateTime DueTime;
    }

    /// <summary>
    /// Lets a blocking sender wait for the reply that another thread receives.
    /// </summary>
    public class MsgSynchronizer
    {
        public ManualResetEvent CompletionEvent;
        public ErrorCode Result;
        public byte[] Data;
        public int ReplyMsg;
        public object SyncRoot = new object();
    }
}
