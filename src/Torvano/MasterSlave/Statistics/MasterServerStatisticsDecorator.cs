/*
 * Wraps an IMasterServer so that the message and file traffic passing through it is tallied in a
 * StatisticsCounter, while every other member is forwarded unchanged. Outgoing calls such as
 * SendMsg, SendMsgAsync, PostMsg and BroadcastMsg add sent bytes, and synchronous sends also add
 * the reply length as received bytes. Inbound events are caught from the inner server in the
 * constructor, counted where they carry payload, and re-raised through the decorator's own events.
 * Callers must subscribe to the decorator's events rather than the inner server's for both the
 * counting and the relaying to happen. Configuration properties and the Start, StartSSL and Stop
 * calls do no counting and go straight through.
 */
using Torvano.Master;
using Slave.Structs;
using System.Net;
using System.Security.Cryptography.X509Certificates;
namespace Torvano.MasterSlave.Statistics
{
    /// <summary>
    /// Holds one inner server and one counter for its whole lifetime. Apart from those two fields
    /// and its event fields it keeps no state, so every setting and the BytesSent and BytesReceived
    /// totals live in the inner server.
    /// </summary>
    class MasterServerStatisticsDecorator : IMasterServer
    {
        /// <summary>
        /// This is the wrapped server: every call and property ends up here, and it is the only
        /// event source the decorator listens to.
        /// </summary>
        private readonly IMasterServer m_MasterServer;
        /// <summary>
        /// This is the tally that receives the byte counts. The decorator only adds to it and never
        /// reads it back, so the totals are read by whoever else holds it.
        /// </summary>
        private readonly StatisticsCounter m_StatisticsCounter;
        /// <summary>
        /// Subscribes to each inner event once, here, and never unsubscribes. The inner server's
        /// delegates therefore keep this decorator reachable for as long as the inner server is.
        /// </summary>
        internal MasterServerStatisticsDecorator(IMasterServer masterServer, StatisticsCounter statisticsCounter)
        {
            m_MasterServer = masterServer;
            m_StatisticsCounter = statisticsCounter;
            // Connection events only relay: they carry no payload, so nothing is counted.
            m_MasterServer.ClientConnected += delegate(int id, IPAddress ip)
            {
                if (ClientConnected != null)
                    ClientConnected(id, ip);
            };
            m_MasterServer.ClientDisconnected += delegate(int id)
            {
                if (ClientDisconnected != null)
                    ClientDisconnected(id);
            };
            // The handlers from here on are the named methods below. Those for received messages,
            // responses and file progress add to the counter before relaying.
            m_MasterServer.MessageReceived += m_MasterServer_MessageReceived;
            m_MasterServer.MessageReceivedFailed += m_MasterServer_MessageReceivedFailed;
            m_MasterServer.ResponseReceived += m_MasterServer_ResponseReceived;
            m_MasterServer.BeginMessageReceived += m_MasterServer_BeginMessageReceived;
            m_MasterServer.BeginMessageReceivedFailed += m_MasterServer_BeginMessageReceivedFailed;
            m_MasterServer.BeginFileProgress += m_MasterServer_BeginFileProgress;
            m_MasterServer.BeginFileStart += m_MasterServer_BeginFileStart;
            m_MasterServer.BeginFileEnd += m_MasterServer_BeginFileEnd;
            m_MasterServer.SendBufferOverflow += m_MasterServer_SendBufferOverflow;
            m_MasterServer.BeforeHandshake += m_MasterServer_BeforeHandshake;
            m_MasterServer.AfterHandshake += m_MasterServer_AfterHandshake;
            m_MasterServer.ClientRejected += m_MasterServer_ClientRejected;
            m_MasterServer.InvalidMessage += m_MasterServer_InvalidMessage;
        }

        private void m_MasterServer_InvalidMessage(IPAddress clientIP, InvalidMessageParts invalidMessageParts)
        {
            // Each relay raises the decorator's event only when it has at least one subscriber.
            // With none, the inner event is absorbed and nothing further happens.
            if (this.InvalidMessage != null)
                this.InvalidMessage(clientIP, invalidMessageParts);
        }

        public void Stop()
        {
            m_MasterServer.Stop();
        }

        void m_MasterServer_BeginMessageReceivedFailed(MasterServer.AsyncState state, int transportId, int userMsg, byte[] data)
        {
            if (this.BeginMessageReceivedFailed != null)
                this.BeginMessageReceivedFailed(state, transportId, userMsg, data);
        }

        /// <summary>
        /// replyMsg is passed by reference through to the subscriber, so a value a handler writes
        /// travels back to the inner server.
        /// </summary>
        void m_MasterServer_MessageReceivedFailed(int transportId, int userMsg, ref int replyMsg, byte[] data)
        {
            if (this.MessageReceivedFailed != null)
                this.MessageReceivedFailed(transportId, userMsg, ref  replyMsg, data);
        }

        void m_MasterServer_ClientRejected(IPAddress clientIP, RejectReason reason)
        {
            if (this.ClientRejected != null)
                this.ClientRejected(clientIP, reason);
        }

        /// <summary>
        /// When no handler is attached, the handshake is allowed by returning true. With several
        /// handlers, the multicast delegate returns only the last handler's result, so a false from
        /// an earlier handler is overridden.
        /// </summary>
        bool m_MasterServer_AfterHandshake(int transportId, IPAddress clientIP)
        {
            if (this.AfterHandshake != null)
                return this.AfterHandshake(transportId, clientIP);
            else
                return true;
        }

        /// <summary>
        /// This uses the same default as AfterHandshake: with no subscriber, the client at that
        /// address is let through.
        /// </summary>
        bool m_MasterServer_BeforeHandshake(IPAddress clientIP)
        {
            if (this.BeforeHandshake != null)
                return this.BeforeHandshake(clientIP);
            else
                return true;
        }

        public void SetTransportProtocolOptions(int transportId, ProtocolOptions ProtocolOptions)
        {
            m_MasterServer.SetTransportProtocolOptions(transportId, ProtocolOptions);
        }

        public ProtocolOptions GetTransportProtocolOptions(int transportId)
        {
            return m_MasterServer.GetTransportProtocolOptions(transportId);
        }

        /// <summary>
        /// This and the other settings below read and write straight through to the inner server.
        /// The decorator keeps no copy, so a value set on either object is seen through both.
        /// </summary>
        public int HandshakeTimeout
        {
            get
            {
                return m_MasterServer.HandshakeTimeout;
            }
            set
            {
                m_MasterServer.HandshakeTimeout = value;
            }
        }

        public int FileSendTimeout
        {
            get
            {
                return m_MasterServer.FileSendTimeout;
            }
            set
            {
                m_MasterServer.FileSendTimeout = value;
            }
        }

        public int SendBuffThreshold
        {
            get
            {
                return m_MasterServer.SendBuffThreshold;
            }
            set
            {
                m_MasterServer.SendBuffThreshold = value;
            }
        }

        /// <summary>
        /// Returns whatever array the inner server returns, without making a copy in the decorator.
        /// </summary>
        public int[] Transports
        {
            get { return m_MasterServer.Transports; }
        }

        public bool AsyncSend
        {
            get
            {
                return m_MasterServer.AsyncSend;
            }
            set
            {
                m_MasterServer.AsyncSend = value;
            }
        }

        public event MasterServer.SendBufferOverflowHandler SendBufferOverflow;

        public event MasterServer.BeginMessageReceivedHandler BeginMessageReceived;

        public event MasterServer.BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;

        public event MasterServer.BeginFileProgressHandler BeginFileProgress;

        public event MasterServer.BeginFileStartHandler BeginFileStart;

        public event MasterServer.BeginFileEndHandler BeginFileEnd;

        public event MasterServer.BeforeHandshakeandler BeforeHandshake;

        public event MasterServer.AfterHandshakeHandler AfterHandshake;

        public event MasterServer.ClientRejectedHandler ClientRejected;

        public event MasterServer.InvalidMessageHandler InvalidMessage;

        /// <summary>
        /// Counts only when the inner call reports ERR_OK, charging the payload once per client: a
        /// 100-byte message with NumClients at 5 adds 500. NumClients is read after the broadcast
        /// returns, so the multiplier is the client count at that moment.
        /// </summary>
        public ErrorCode BroadcastMsg(int userMsg, byte[] data)
        {
            ErrorCode result = m_MasterServer.BroadcastMsg(userMsg, data);
            if (result == ErrorCode.ERR_OK)
                m_StatisticsCounter.AddSentBytes(data.Length * m_MasterServer.NumClients);
            return result;
        }

        /// <summary>
        /// These totals come from the inner server and are separate from the StatisticsCounter that
        /// this class feeds.
        /// </summary>
        public long BytesReceived
        {
            get { return m_MasterServer.BytesReceived; }
        }

        public long BytesSent
        {
            get { return m_MasterServer.BytesSent; }
        }

        public event MasterServer.ClientConnectedHandler ClientConnected;

        public event MasterServer.ClientDisconnectedHandler ClientDisconnected;

        public void Disconnect(int transportId)
        {
            m_MasterServer.Disconnect(transportId);
        }

        public void EndFileProgress(MasterServer.AsyncState state, int offset, int totalSize, byte[] data)
        {
            // Counts the outgoing chunk plus 8 bytes as sent, so a 1000-byte chunk adds 1008. This
            // matches the figure used in m_MasterServer_BeginFileProgress.
            m_StatisticsCounter.AddSentBytes(data.Length + 8);
            m_MasterServer.EndFileProgress(state, offset, totalSize, data);
        }

        /// <summary>
        /// Unlike EndFileProgress, the start and end steps of a file exchange add nothing to the
        /// counter.
        /// </summary>
        public void EndFileEnd(MasterServer.AsyncState state, byte[] data)
        {
            m_MasterServer.EndFileEnd(state, data);
        }

        public void EndFileStart(MasterServer.AsyncState state, int offset, int totalSize, byte[] data)
        {
            m_MasterServer.EndFileStart(state, offset, totalSize, data);
        }

        public ErrorCode EndMessageReceived(MasterServer.AsyncState state, int replyUserMsg, byte[] data)
        {
            // Counts the reply data handed in by the caller under the sent total, as the
            // synchronous path does. It is counted before forwarding, whatever the returned ErrorCode.
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.EndMessageReceived(state, replyUserMsg, data);
        }

        /// <summary>
        /// Counts the same way as the overload above; this one just has no reply message number.
        /// </summary>
        public ErrorCode EndMessageReceived(MasterServer.AsyncState state, byte[] data)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.EndMessageReceived(state, data);
        }

        public string Group
        {
            get
            {
                return m_MasterServer.Group;
            }
            set
            {
                m_MasterServer.Group = value;
            }
        }

        public int MaxWorkers
        {
            get
            {
                return m_MasterServer.MaxWorkers;
            }
            set
            {
                m_MasterServer.MaxWorkers = value;
            }
        }

        public event MasterServer.MessageReceivedHandler MessageReceived;

        public event MasterServer.MessageReceivedFailedHandler MessageReceivedFailed;

        public int MinWorkers
        {
            get
            {
                return m_MasterServer.MinWorkers;
            }
            set
            {
                m_MasterServer.MinWorkers = value;
            }
        }

        public int NumBusyWorkers
        {
            get { return m_MasterServer.NumBusyWorkers; }
        }

        public int NumClients
        {
            get { return m_MasterServer.NumClients; }
        }

        public long NumMsgs
        {
            get { return m_MasterServer.NumMsgs; }
        }

        public int NumPendingItems
        {
            get { return m_MasterServer.NumPendingItems; }
        }

        public long NumTasksDone
        {
            get { return m_MasterServer.NumTasksDone; }
        }

        public int NumWorkers
        {
            get { return m_MasterServer.NumWorkers; }
        }

        public ErrorCode PostMsg(int transportId, int userMsg, byte[] data)
        {
            // Forwards with MsgType.NODEMSG_DATA_MESSAGE, the one-way type the inner master's
            // PostMsg sends, so the byte counting happens once, in the overload below.
            return PostMsg(transportId, userMsg, data, MsgType.NODEMSG_DATA_MESSAGE);
        }

        /// <summary>
        /// Unlike the SendMsg family, bytes are added only after the inner server reports ERR_OK,
        /// so a failed post leaves the counter untouched.
        /// </summary>
        public ErrorCode PostMsg(int transportId, int userMsg, byte[] data, MsgType msgType)
        {
            ErrorCode result = m_MasterServer.PostMsg(transportId, userMsg, data, msgType);
            if (result == ErrorCode.ERR_OK)
                m_StatisticsCounter.AddSentBytes(data.Length);
            return result;
        }

        public ProcessMode ProcessMode
        {
            get
            {
                return m_MasterServer.ProcessMode;
            }
            set
            {
                m_MasterServer.ProcessMode = value;
            }
        }

        public event MasterServer.ResponseReceivedHandler ResponseReceived;

        public bool MayBlock(int transportId)
        {
            return m_MasterServer.MayBlock(transportId);
        }

        public bool ContainsClient(int transportId)
        {
            return m_MasterServer.ContainsClient(transportId);
        }



        /// <summary>
        /// The request is counted before sending, whatever result comes back. The reply length is
        /// counted as received only when the inner call returns a non-null array, so a call that
        /// returns null adds its request bytes but no received bytes. For example, a 200-byte
        /// request answered with 50 bytes adds 200 sent and 50 received.
        /// </summary>
        public byte[] SendMsg(int transportId, int msg, byte[] data, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] reply = m_MasterServer.SendMsg(transportId, msg, data, ref result);
            if (reply != null)
                m_StatisticsCounter.AddReceivedBytes(reply.Length);
            return reply;
        }

        /// <summary>
        /// This and the next two overloads count exactly as the first SendMsg does; they differ
        /// only in the timeout and replyMsg they pass on.
        /// </summary>
        public byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] reply = m_MasterServer.SendMsg(transportId, msg, data, timeout, ref result);
            if (reply != null)
                m_StatisticsCounter.AddReceivedBytes(reply.Length);
            return reply;
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] reply = m_MasterServer.SendMsg(transportId, msg, data, timeout, ref replyMsg, ref result);
            if (reply != null)
                m_StatisticsCounter.AddReceivedBytes(reply.Length);
            return reply;
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, ref int replyMsg, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] reply = m_MasterServer.SendMsg(transportId, msg, data, ref replyMsg, ref result);
            if (reply != null)
                m_StatisticsCounter.AddReceivedBytes(reply.Length);
            return reply;
        }

        /// <summary>
        /// Async sends count the request up front, and a response raised through the inner
        /// ResponseReceived event is counted later in m_MasterServer_ResponseReceived.
        /// </summary>
        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.SendMsgAsync(sender, transportId, msg, data, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.SendMsgAsync(sender, transportId, msg, data, timeout, ref pmsgID);
        }

        /// <summary>
        /// The asyncCallback is handed to the inner server unwrapped, so the decorator does not see
        /// or count anything delivered to that callback.
        /// </summary>
        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, MasterServer.ResponseReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.SendMsgAsync(sender, transportId, msg, data, timeout, asyncCallback, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, MasterServer.ResponseReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_MasterServer.SendMsgAsync(sender, transportId, msg, data, asyncCallback, ref pmsgID);
        }

        /// <summary>
        /// Start and StartSSL do no counting; the port, worker bounds and certificate argument go
        /// to the inner server unchanged.
        /// </summary>
        public void Start(int port, int minWorkers, int maxWorkers)
        {
            m_MasterServer.Start(port, minWorkers, maxWorkers);
        }

        public void Start(int port)
        {
            m_MasterServer.Start(port);
        }
        //  Start SSL
        public void StartSSL(int port, string serverCertificate)
        {
            m_MasterServer.StartSSL(port, serverCertificate);
        }

        public void StartSSL(int port, int minWorkers, int maxWorkers, string serverCertificatePath)
        {
            m_MasterServer.StartSSL(port, minWorkers, maxWorkers, serverCertificatePath);
        }

        public ProtocolOptions ProtocolOptions
        {
            get
            {
                return m_MasterServer.ProtocolOptions;
            }
            // Applies the value through Set on the inner server's current ProtocolOptions object
            // instead of assigning the property. The object the getter returned earlier is
            // therefore the one that receives the new settings.
            set
            {
                m_MasterServer.ProtocolOptions.Set(value);
            }
        }

        public bool UseSSL
        {
            get { return m_MasterServer.UseSSL; }
        }

        public X509Certificate2 X509Certificate2
        {
            get { return m_MasterServer.X509Certificate2; }
        }

        public IProtocol Protocol
        {
            get
            {
                return m_MasterServer.Protocol;
            }
            set
            {
                m_MasterServer.Protocol = value;
            }
        }

        public MessageHandling MessageHandling
        {
            get
            {
                return m_MasterServer.MessageHandling;
            }
            set
            {
                m_MasterServer.MessageHandling = value;
            }
        }

        /// <summary>
        /// disconnectClient is passed by reference, so the inner server sees a value a subscriber
        /// sets. With no subscriber, the flag keeps whatever value the inner server passed in.
        /// </summary>
        void m_MasterServer_SendBufferOverflow(int transportId, ref bool disconnectClient)
        {
            if (this.SendBufferOverflow != null)
                this.SendBufferOverflow(transportId, ref  disconnectClient);
        }

        /// <summary>
        /// File start and end notifications are relayed without counting; only progress chunks add
        /// received bytes.
        /// </summary>
        void m_MasterServer_BeginFileEnd(MasterServer.AsyncState state, int transportId, int fileId, byte[] data, ErrorCode result)
        {
            if (this.BeginFileEnd != null)
                this.BeginFileEnd(state, transportId, fileId, data, result);
        }

        void m_MasterServer_BeginFileStart(MasterServer.AsyncState state, int transportId, int userMsg, int fileId, byte[] data, ErrorCode result)
        {
            if (this.BeginFileStart != null)
                this.BeginFileStart(state, transportId, userMsg, fileId, data, result);
        }

        void m_MasterServer_BeginFileProgress(MasterServer.AsyncState state, int transportId, int fileId, int offset, int dataSize, byte[] data, ErrorCode result)
        {
            // Counts the chunk plus 8 bytes before handing it on, the same figure EndFileProgress
            // uses. A file timeout comes with no data and adds nothing.
            m_StatisticsCounter.AddReceivedBytes(data != null ? data.Length + 8 : 0);
            if (this.BeginFileProgress != null)
                this.BeginFileProgress(state, transportId, fileId, offset, dataSize, data, result);
        }

        /// <summary>
        /// Counts the inbound message before any subscriber handles it, so the count stands even
        /// when no handler is attached. The reply supplied later through EndMessageReceived is
        /// counted there.
        /// </summary>
        void m_MasterServer_BeginMessageReceived(MasterServer.AsyncState state, int transportId, int userMsg, byte[] data)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);
            if (this.BeginMessageReceived != null)
                this.BeginMessageReceived(state, transportId, userMsg, data);
        }

        /// <summary>
        /// Counts the response payload of an asynchronous send before relaying it together with its
        /// ErrorCode.
        /// </summary>
        void m_MasterServer_ResponseReceived(object state, int transportId, int msg, byte[] data, ErrorCode result)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);
            if (this.ResponseReceived != null)
                this.ResponseReceived(state, transportId, msg, data, result);
        }

        /// <summary>
        /// On the synchronous receive path, the request length is added as received. The array the
        /// subscriber returns, if any, is then added as sent, because it goes back to the inner
        /// server as the reply. With no subscriber nothing is raised and null is returned, so only
        /// the request is counted. With several subscribers, only the last one's array is counted
        /// and returned.
        /// </summary>
        byte[] m_MasterServer_MessageReceived(int transportId, int userMsg, ref int replyMsg, byte[] data)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);
            if (this.MessageReceived != null)
            {
                var replyData = this.MessageReceived(transportId, userMsg, ref replyMsg, data);
                if (replyData != null)
                    m_StatisticsCounter.AddSentBytes(replyData.Length);
                return replyData;
            }
            return null;
        }

        /// <summary>
        /// Throttling settings live on the inner server. The decorator counts bytes when a call is
        /// handed over, not as they are paced out.
        /// </summary>
        public bool ThrotteEnabled
        {
            get
            {
                return m_MasterServer.ThrotteEnabled;
            }
            set
            {
                m_MasterServer.ThrotteEnabled = value;
            }
        }

        public int SendBytesPerSecond
        {
            get
            {
                return m_MasterServer.SendBytesPerSecond;
            }
            set
            {
                m_MasterServer.SendBytesPerSecond = value;
            }
        }

        /// <summary>
        /// This and MagicNumber2 are pass-through values that the decorator neither reads nor
        /// checks.
        /// </summary>
        public uint MagicNumber1
        {
            get
            {
                return m_MasterServer.MagicNumber1;
            }
            set
            {
                m_MasterServer.MagicNumber1 = value;
            }
        }

        public uint MagicNumber2
        {
            get
            {
                return m_MasterServer.MagicNumber2;
            }
            set
            {
                m_MasterServer.MagicNumber2 = value;
            }
        }
    }
}
