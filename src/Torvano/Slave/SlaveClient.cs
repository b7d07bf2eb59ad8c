using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Slave.Structs;
using Torvano.Master;
using Torvano.MasterSlave;

namespace Torvano.Slave
{
    /// <summary>
    /// The slave side: connects to a MasterServer with the handshake, then exchanges framed
    /// messages with it. Received requests and events are handled on the TaskPool's threads; a
    /// reply wakes its blocking sender from the receiving thread.
    /// </summary>
    public class SlaveClient : ISlaveClient
    {
        private const uint PROTO_MAGIC1 = 1298220901u;
        private const uint PROTO_MAGIC2 = 1113673317u;

        private const int MSG_TIMEOUT = 90000; // 90 seconds, as the master
        private const int HANDSHAKE_TIMEOUT = 5000; // 5 seconds
        private const int KEEPALIVE_INTERVAL = 2000; // 2 seconds
        private const int RECV_BUFFER_SIZE = 8192;
        private const int HANDSHAKE_SIZE = 44;
        private const int GROUP_SIZE = 32;

        private static int m_GlobalMsgSeq = 1;

        private string m_Group = MasterSlaveFactory.DEFAULT_GROUP;
        private MessageHandling m_MessageHandling = MessageHandling.Synchronous;
        private TaskPool m_TaskPool = null;
        private bool m_OwnTaskPool = false;

        private IProtocol m_Protocol = ProtocolFactory.GetProtocol();
        private ProtocolOptions m_ProtocolOptions = new ProtocolOptions();
        private uint m_MagicNumber1 = PROTO_MAGIC1;
        private uint m_MagicNumber2 = PROTO_MAGIC2;

        private bool m_UseSSL = false;
        private bool m_UseStream = false;
        private string m_ServerCertificate = null;
        private bool m_SSLTrusted = false;

        private object m_ConnectSync = new object();
        private Stream m_Stream = null;
        private int m_TransportID = 0;

        private long m_BytesSent = 0;
        private long m_BytesReceived = 0;
        private DateTime m_LastNetActivity = DateTime.MinValue;

        private bool m_SendKeepAlive = false;
        private System.Threading.Timer m_KeepAliveTimer = null;

        private bool m_AsyncSend = true;
        private object m_SendSync = new object();
        private Queue<byte[]> m_SendQueue = new Queue<byte[]>();
        private bool m_Sending = false;

        private object m_RequestsSync = new object();
        private Dictionary<uint, WaitingRequest> m_Requests = new Dictionary<uint, WaitingRequest>(); // MsgSeq to request

        /// <summary>
        /// A request sent and not yet answered: a blocking sender waits on Sync, an asynchronous
        /// one gets Callback (or the TaskPool's MessageReceived) with Sender.
        /// </summary>
        private class WaitingRequest
        {
            public object Sender;
            public TaskPool.MessageReceivedHandler Callback;
            public MsgSynchronizer Sync;
            public System.Threading.Timer Timer;
        }

        public event ConnectedHandler Connected;
        public event DisconnectedHandler Disconnected;
        public event EventReceivedHandler EventReceived;
        public event MessageReceivedHandler MessageReceived;
        public event MessageReceivedFailedHandler MessageReceivedFailed;
        public event BeginMessageReceivedHandler BeginMessageReceived;
        public event BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;

        internal SlaveClient()
            : this(MasterSlaveFactory.DEFAULT_GROUP, MessageHandling.Synchronous, null)
        {
        }

        internal SlaveClient(string group)
            : this(group, MessageHandling.Synchronous, null)
        {
        }

        internal SlaveClient(string group, TaskPool taskPool)
            : this(group, MessageHandling.Synchronous, taskPool)
        {
        }

        internal SlaveClient(MessageHandling messageHandling, TaskPool taskPool)
            : this(MasterSlaveFactory.DEFAULT_GROUP, messageHandling, taskPool)
        {
        }

        internal SlaveClient(string group, MessageHandling messageHandling, TaskPool taskPool)
        {
            m_Group = group;
            m_MessageHandling = messageHandling;
            m_OwnTaskPool = (taskPool == null);
            m_TaskPool = taskPool ?? new TaskPool();
        }

        public bool AsyncSend
        {
            get { return m_AsyncSend; }
            set { m_AsyncSend = value; }
        }

        public long BytesReceived { get { return m_BytesReceived; } }
        public long BytesSent { get { return m_BytesSent; } }

        public string Group
        {
            get { return m_Group; }
            set { m_Group = value; }
        }

        public bool IsConnected { get { return m_Stream != null; } }

        public DateTime LastNetActivity { get { return m_LastNetActivity; } }

        public bool SendKeepAlive
        {
            get { return m_SendKeepAlive; }
            set { m_SendKeepAlive = value; }
        }

        public int TransportID { get { return m_TransportID; } }

        public string ServerCertificate { get { return m_ServerCertificate; } }

        public bool UseSSL { get { return m_UseSSL; } }

        public bool UseStream { get { return m_UseStream; } }

        public bool SSLTrusted { get { return m_SSLTrusted; } }

        public MessageHandling MessageHandling
        {
            get { return m_MessageHandling; }
            set { m_MessageHandling = value; }
        }

        public IProtocol Protocol
        {
            get { return m_Protocol; }
            set { m_Protocol = value; }
        }

        public ProtocolOptions ProtocolOptions { get { return m_ProtocolOptions; } }

        public uint MagicNumber1
        {
            get { return m_MagicNumber1; }
            set { m_MagicNumber1 = value; }
        }

        public uint MagicNumber2
        {
            get { return m_MagicNumber2; }
            set { m_MagicNumber2 = value; }
        }

        public void Start()
        {
            m_TaskPool.Start();
        }

        public void Start(int numThreads)
        {
            m_TaskPool.Start(numThreads);
        }

        public void StartSSL(string serverCertificate)
        {
            m_UseSSL = true;
            m_ServerCertificate = serverCertificate;
            Start();
        }

        public void StartSSL(int numThreads, string serverCertificate)
        {
            m_UseSSL = true;
            m_ServerCertificate = serverCertificate;
            Start(numThreads);
        }

        public bool ConnectSSL(string ip, int port)
        {
            return ConnectSSL(ip, port, true);
        }

        /// <summary>
        /// Connects as Connect does, over an SslStream authenticated for ServerCertificate.
        /// </summary>
        public bool ConnectSSL(string ip, int port, bool startWorker)
        {
            return Connect(ip, port, startWorker, true);
        }

        public bool Connect(string ip, int port)
        {
            return Connect(ip, port, true);
        }

        public bool Connect(string ip, int port, bool startWorker)
        {
            return Connect(ip, port, startWorker, false);
        }

        private bool Connect(string ip, int port, bool startWorker, bool useStream)
        {
            Disconnect();

            if (startWorker)
            {
                Start();
            }

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Stream stream = null;
            int transportId = 0;

            try
            {
                socket.Connect(ip, port);
                socket.ReceiveTimeout = HANDSHAKE_TIMEOUT;
                stream = new NetworkStream(socket, true);
                if (useStream)
                {
                    SslStream sslStream = new SslStream(stream, false, ValidateServerCertificate);
                    stream = sslStream;
                    sslStream.AuthenticateAsClient(m_ServerCertificate);
                }

                // Magic numbers low byte first, a transport id of 0 (the master reserves one),
                // then the group in ASCII padded with NULs.
                byte[] handshake = new byte[HANDSHAKE_SIZE];
                Buffer.BlockCopy(BitConverter.GetBytes(m_MagicNumber1), 0, handshake, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(m_MagicNumber2), 0, handshake, 4, 4);
                Encoding.ASCII.GetBytes(m_Group, 0, Math.Min(m_Group.Length, GROUP_SIZE), handshake, 12);
                stream.Write(handshake, 0, handshake.Length);
                Interlocked.Add(ref m_BytesSent, handshake.Length);

                // The answer is the master's NodeID; a refused slave gets none, only the close.
                byte[] nodeId = new byte[12];
                int received = 0;
                int bytes = 1;
                while (received < nodeId.Length && bytes > 0)
                {
                    bytes = stream.Read(nodeId, received, nodeId.Length - received);
                    received += bytes;
                }
                Interlocked.Add(ref m_BytesReceived, received);

                if (received < nodeId.Length || SocketHelper.BytesToUInt32(nodeId, 0) != (uint)ErrorCode.ERR_OK)
                {
                    stream.Close();
                    return false;
                }

                transportId = (int)SocketHelper.BytesToUInt32(nodeId, 8);
                socket.ReceiveTimeout = 0;
            }
            catch (Exception)
            {
                if (stream != null)
                {
                    stream.Close();
                }
                socket.Close();
                return false;
            }

            lock (m_ConnectSync)
            {
                m_Stream = stream;
                m_UseStream = useStream;
                m_TransportID = transportId;
                m_LastNetActivity = DateTime.Now;
                m_KeepAliveTimer = new System.Threading.Timer(OnKeepAlive, null, KEEPALIVE_INTERVAL, KEEPALIVE_INTERVAL);
            }

            Thread receiveThread = new Thread(Receive_Thread);
            receiveThread.IsBackground = true;
            receiveThread.Start(stream);

            if (Connected != null)
            {
                Connected();
            }

            return true;
        }

        /// <summary>
        /// SSLTrusted tells whether the chain validated on this machine; a certificate whose CN is
        /// not ServerCertificate, or none, is refused. The name is compared here, since Mono does
        /// not report a name mismatch once the chain fails.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            m_SSLTrusted = (sslPolicyErrors == SslPolicyErrors.None);
            return certificate != null &&
                   string.Equals(new X509Certificate2(certificate).GetNameInfo(X509NameType.SimpleName, false), m_ServerCertificate, StringComparison.OrdinalIgnoreCase);
        }

        public void Disconnect()
        {
            Close(m_Stream);
        }

        /// <summary>
        /// Disconnects and lets the threads of a TaskPool that this client made itself end.
        /// </summary>
        public void CleanUp()
        {
            Disconnect();

            if (m_OwnTaskPool)
            {
                m_TaskPool.Stop();
            }
        }

        /// <summary>
        /// Closes the connection once: a stream that is no longer the current one is left alone, so
        /// the receiving thread of an old connection can't close a new one.
        /// </summary>
        private void Close(Stream stream)
        {
            lock (m_ConnectSync)
            {
                if (stream == null || stream != m_Stream)
                {
                    return;
                }

                m_Stream = null;
                m_KeepAliveTimer.Dispose();
                m_KeepAliveTimer = null;
            }

            try
            {
                stream.Close();
            }
            catch (Exception)
            {
            }

            lock (m_SendSync)
            {
                m_SendQueue.Clear();
                m_Sending = false;
            }

            List<uint> waiting = null;
            lock (m_RequestsSync)
            {
                waiting = new List<uint>(m_Requests.Keys);
            }

            foreach (uint msgSeq in waiting)
            {
                CompleteRequest(msgSeq, 0, null, ErrorCode.ERR_NOTCONNECTED);
            }

            if (Disconnected != null)
            {
                Disconnected();
            }
        }

        private void Receive_Thread(object state)
        {
            Stream stream = (Stream)state;
            byte[] buffer = new byte[RECV_BUFFER_SIZE];
            int size = 0;
            List<Message> items = new List<Message>();

            try
            {
                while (true)
                {
                    int bytes = stream.Read(buffer, size, buffer.Length - size);

                    if (bytes <= 0)
                    {
                        break;
                    }

                    Interlocked.Add(ref m_BytesReceived, bytes);
                    m_LastNetActivity = DateTime.Now;
                    size += bytes;

                    int processedBytes = 0;
                    int neededBytes = 0;
                    MsgHeader header = null;
                    InvalidMessageParts invalidParts = InvalidMessageParts.None;

                    if (!m_Protocol.ExtractMessages((ushort)m_TransportID, buffer, size, items, m_ProtocolOptions,
                                                    ref neededBytes, ref header, ref processedBytes, ref invalidParts))
                    {
                        break;
                    }

                    size -= processedBytes;
                    Buffer.BlockCopy(buffer, processedBytes, buffer, 0, size);

                    // A message longer than the buffer makes it grow to that message's length.
                    if (neededBytes > buffer.Length)
                    {
                        Array.Resize(ref buffer, neededBytes);
                    }

                    foreach (Message item in items)
                    {
                        Dispatch(item);
                    }
                    items.Clear();
                }
            }
            catch (Exception)
            {
            }

            Close(stream);
        }

        /// <summary>
        /// A reply completes its request here on the receiving thread; requests and events go to the
        /// TaskPool.
        /// </summary>
        private void Dispatch(Message msg)
        {
            switch (msg.Type)
            {
                case (byte)MsgType.NODEMSG_DATA_RESPONSE:
                    CompleteRequest(msg.ID.Unique.MsgSeq, (int)msg.ID.UserMsg, msg.Data, ErrorCode.ERR_OK);
                    break;
                case (byte)MsgType.NODEMSG_DATA_REQUEST:
                case (byte)MsgType.NODEMSG_DATA_MESSAGE:
                    {
                        AsyncCallbackDesc desc = new AsyncCallbackDesc();
                        desc.TransportID = msg.ID.Unique.TransportID;
                        desc.Sender = msg;
                        desc.UserMsg = (int)msg.ID.UserMsg;
                        desc.Data = msg.Data;
                        desc.Result = ErrorCode.ERR_OK;
                        desc.Callback = ProcessMessage;
                        m_TaskPool.Enqueue(desc);
                    }
                    break;
            }
        }

        private void ProcessMessage(object state, int userMsg, byte[] data, ErrorCode result)
        {
            Message msg = (Message)state;

            if (msg.Type == (byte)MsgType.NODEMSG_DATA_MESSAGE)
            {
                EventReceivedHandler handler = EventReceived;
                if (handler != null)
                {
                    handler(userMsg, data);
                }
                return;
            }

            switch (m_MessageHandling)
            {
                case MessageHandling.Synchronous:
                    {
                        MessageReceivedHandler syncHandler = MessageReceived;
                        if (syncHandler == null)
                        {
                            return;
                        }

                        byte[] reply = null;
                        int replyMsg = 0;
                        try
                        {
                            reply = syncHandler(userMsg, ref replyMsg, data);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                if (MessageReceivedFailed != null)
                                {
                                    MessageReceivedFailed(userMsg, ref replyMsg, data);
                                }
                            }
                            catch
                            {
                                reply = null;
                            }
                        }
                        SendResponse(msg.ID.Unique.MsgSeq, replyMsg, reply);
                    }
                    break;
                case MessageHandling.Asynchronous:
                    {
                        BeginMessageReceivedHandler asyncHandler = BeginMessageReceived;
                        if (asyncHandler == null)
                        {
                            return;
                        }

                        AsyncSlaveState asyncState = new AsyncSlaveState(this, msg.ID);
                        try
                        {
                            asyncHandler(asyncState, userMsg, data);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                if (BeginMessageReceivedFailed != null)
                                {
                                    BeginMessageReceivedFailed(asyncState, userMsg, data);
                                }
                            }
                            catch
                            {
                                EndMessageReceived(asyncState, Int32.MinValue, new byte[0]);
                            }
                        }
                    }
                    break;
            }
        }

        public void EndMessageReceived(AsyncSlaveState state, int replyUserMsg, byte[] data)
        {
            SendResponse(state.AsyncStateInfo.m_MsgId.Unique.MsgSeq, replyUserMsg, data);
        }

        private ErrorCode SendResponse(uint msgSeq, int replyMsg, byte[] data)
        {
            return Post(MsgType.NODEMSG_DATA_RESPONSE, replyMsg, data, 0, msgSeq);
        }

        public ErrorCode SendKeepalive()
        {
            return Post(MsgType.NODEMSG_KEEPALIVE, 0, null, 0, 0);
        }

        private void OnKeepAlive(object state)
        {
            if (m_SendKeepAlive && (DateTime.Now - m_LastNetActivity).TotalMilliseconds >= KEEPALIVE_INTERVAL)
            {
                SendKeepalive();
            }
        }

        public byte[] SendMsg(int msg, byte[] data, ref ErrorCode result)
        {
            int replyMsg = 0;
            return SendMsg(msg, data, MSG_TIMEOUT, ref replyMsg, ref result);
        }

        public byte[] SendMsg(int msg, byte[] data, int timeout, ref ErrorCode result)
        {
            int replyMsg = 0;
            return SendMsg(msg, data, timeout, ref replyMsg, ref result);
        }

        public byte[] SendMsg(int msg, byte[] data, ref int replyMsg, ref ErrorCode result)
        {
            return SendMsg(msg, data, MSG_TIMEOUT, ref replyMsg, ref result);
        }

        public byte[] SendMsg(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            return SendMsgSync(msg, data, timeout, ref replyMsg, ref result);
        }

        public byte[] SendMsgSync(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            return SendRequestSync(MsgType.NODEMSG_DATA_REQUEST, msg, data, timeout, ref replyMsg, ref result);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, msg, data, MSG_TIMEOUT, null, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, msg, data, timeout, null, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, TaskPool.MessageReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, msg, data, MSG_TIMEOUT, asyncCallback, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout, TaskPool.MessageReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            WaitingRequest request = new WaitingRequest();
            request.Sender = sender;
            request.Callback = asyncCallback;
            return SendRequest(MsgType.NODEMSG_DATA_REQUEST, msg, data, timeout, request, ref pmsgID);
        }

        /// <summary>
        /// Asks for a file with FILE_BEGIN, then FILE_PROGRESS from each next offset until the
        /// total size is reached, then FILE_END. Each reply carries the file id, offset and total
        /// size (Int32 each) and a chunk, which progressCallback gets; a failed step is reported
        /// to it as well.
        /// </summary>
        public ErrorCode GetFile(object sender, int msg, byte[] data, int timeout, FileSendProgressHandler progressCallback)
        {
            ErrorCode result = ErrorCode.ERR_OK;
            int replyMsg = 0;
            int fileId = 0;
            int offset = 0;
            int totalSize = 0;

            byte[] reply = SendRequestSync(MsgType.NODEMSG_FILE_BEGIN_REQUEST, msg, data, timeout, ref replyMsg, ref result);

            while (result == ErrorCode.ERR_OK)
            {
                fileId = BitConverter.ToInt32(reply, 0);
                offset = BitConverter.ToInt32(reply, 4);
                totalSize = BitConverter.ToInt32(reply, 8);
                byte[] chunk = new byte[reply.Length - 12];
                Buffer.BlockCopy(reply, 12, chunk, 0, chunk.Length);

                progressCallback(sender, chunk, fileId, offset, totalSize, ErrorCode.ERR_OK);

                offset += chunk.Length;
                if (offset >= totalSize)
                {
                    SendRequestSync(MsgType.NODEMSG_FILE_END_REQUEST, msg, BitConverter.GetBytes(fileId), timeout, ref replyMsg, ref result);
                    if (result == ErrorCode.ERR_OK)
                    {
                        return result;
                    }
                    break;
                }

                byte[] request = new byte[12];
                Buffer.BlockCopy(BitConverter.GetBytes(fileId), 0, request, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, request, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(totalSize), 0, request, 8, 4);
                reply = SendRequestSync(MsgType.NODEMSG_FILE_PROGRESS_REQUEST, msg, request, timeout, ref replyMsg, ref result);
            }

            progressCallback(sender, null, fileId, offset, totalSize, result);
            return result;
        }

        /// <summary>
        /// Sends a request and blocks until its reply, its timeout or a disconnect completes it.
        /// </summary>
        private byte[] SendRequestSync(MsgType msgType, int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            WaitingRequest request = new WaitingRequest();
            request.Sync = new MsgSynchronizer();
            MsgID msgId = new MsgID();
            replyMsg = 0;

            using (request.Sync.CompletionEvent = new ManualResetEvent(false))
            {
                result = SendRequest(msgType, msg, data, timeout, request, ref msgId);
                if (result != ErrorCode.ERR_OK)
                {
                    return null;
                }

                request.Sync.CompletionEvent.WaitOne();
            }

            result = request.Sync.Result;
            replyMsg = request.Sync.ReplyMsg;
            return request.Sync.Data;
        }

        private ErrorCode SendRequest(MsgType msgType, int msg, byte[] data, int timeout, WaitingRequest request, ref MsgID pmsgID)
        {
            if (m_Stream == null)
            {
                return ErrorCode.ERR_NOTCONNECTED;
            }

            if (timeout <= 0)
            {
                timeout = MSG_TIMEOUT;
            }

            uint msgSeq = (uint)Interlocked.Increment(ref m_GlobalMsgSeq);

            MsgID msgId = new MsgID();
            msgId.UserMsg = (uint)msg;
            msgId.Unique.MsgSeq = msgSeq;
            msgId.Unique.TransportID = (ushort)m_TransportID;
            pmsgID = msgId;

            lock (m_RequestsSync)
            {
                m_Requests.Add(msgSeq, request);
                request.Timer = new System.Threading.Timer(OnRequestTimeout, msgSeq, timeout, Timeout.Infinite);
            }

            ErrorCode result = Post(msgType, msg, data, timeout, msgSeq);
            if (result != ErrorCode.ERR_OK)
            {
                lock (m_RequestsSync)
                {
                    if (m_Requests.Remove(msgSeq))
                    {
                        request.Timer.Dispose();
                    }
                }
            }
            return result;
        }

        private void OnRequestTimeout(object state)
        {
            CompleteRequest((uint)state, 0, null, ErrorCode.ERR_TIMEOUT);
        }

        /// <summary>
        /// Ends a waiting request once: a blocking sender is woken at once, an asynchronous one is
        /// answered on the TaskPool.
        /// </summary>
        private void CompleteRequest(uint msgSeq, int replyMsg, byte[] data, ErrorCode result)
        {
            WaitingRequest request = null;
            lock (m_RequestsSync)
            {
                if (!m_Requests.TryGetValue(msgSeq, out request))
                {
                    return;
                }
                m_Requests.Remove(msgSeq);
            }

            request.Timer.Dispose();

            if (request.Sync != null)
            {
                request.Sync.Result = result;
                request.Sync.ReplyMsg = replyMsg;
                request.Sync.Data = data;
                request.Sync.CompletionEvent.Set();
            }
            else
            {
                AsyncCallbackDesc desc = new AsyncCallbackDesc();
                desc.TransportID = m_TransportID;
                desc.Sender = request.Sender;
                desc.UserMsg = replyMsg;
                desc.Data = data;
                desc.Result = result;
                desc.Callback = request.Callback;
                m_TaskPool.Enqueue(desc);
            }
        }

        private ErrorCode Post(MsgType msgType, int userMsg, byte[] data, int timeout, uint msgSeq)
        {
            byte[] frame = m_Protocol.ComposeMessage((byte)msgType, userMsg, data, m_ProtocolOptions, timeout, (ushort)m_TransportID, msgSeq);
            return Send(frame);
        }

        /// <summary>
        /// With AsyncSend the frames are queued and written one after another in the background;
        /// without it the caller's thread writes.
        /// </summary>
        private ErrorCode Send(byte[] frame)
        {
            Stream stream = m_Stream;
            if (stream == null)
            {
                return ErrorCode.ERR_NOTCONNECTED;
            }

            try
            {
                lock (m_SendSync)
                {
                    if (!m_AsyncSend)
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                    else if (m_Sending)
                    {
                        m_SendQueue.Enqueue(frame);
                    }
                    else
                    {
                        m_Sending = true;
                        stream.BeginWrite(frame, 0, frame.Length, EndWriteCallback, stream);
                    }
                }
            }
            catch (Exception)
            {
                Close(stream);
                return ErrorCode.ERR_NOTCONNECTED;
            }

            Interlocked.Add(ref m_BytesSent, frame.Length);
            m_LastNetActivity = DateTime.Now;
            return ErrorCode.ERR_OK;
        }

        private void EndWriteCallback(IAsyncResult state)
        {
            Stream stream = (Stream)state.AsyncState;

            try
            {
                stream.EndWrite(state);

                lock (m_SendSync)
                {
                    if (stream != m_Stream)
                    {
                        return;
                    }

                    if (m_SendQueue.Count > 0)
                    {
                        byte[] frame = m_SendQueue.Dequeue();
                        stream.BeginWrite(frame, 0, frame.Length, EndWriteCallback, stream);
                    }
                    else
                    {
                        m_Sending = false;
                    }
                }
            }
            catch (Exception)
            {
                Close(stream);
            }
        }

        public delegate void ConnectedHandler();
        public delegate void DisconnectedHandler();
        public delegate void EventReceivedHandler(int userMsg, byte[] data);
        public delegate byte[] MessageReceivedHandler(int userMsg, ref int replyMsg, byte[] data);
        public delegate void MessageReceivedFailedHandler(int userMsg, ref int replyMsg, byte[] data);
        public delegate void BeginMessageReceivedHandler(AsyncSlaveState state, int userMsg, byte[] data);
        public delegate void BeginMessageReceivedFailedHandler(AsyncSlaveState state, int userMsg, byte[] data);
    }
}
