using System;
using System.IO;
using System.Net.Sockets;

namespace MasterSlave
{
    /// <summary>
    /// The state of one throttled send: the whole buffer, how far it got and whom to call back.
    /// </summary>
    public class ThrottleDescriptor
    {
        public Socket Socket;
        public Stream Stream;
        public byte[] Buffer;
        public int BufferOffset;
        public int BufferSize;
        public int BytesPerSecond;
        public AsyncCallback Callback;
        public DateTime StartDate;
        public DateTime LastDate;
        public int Offset;
        public object State;
        public int ScheduledSize;
    }
}
