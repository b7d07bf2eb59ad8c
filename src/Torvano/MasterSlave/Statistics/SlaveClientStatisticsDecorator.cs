using System;
using Slave.Structs;
using Torvano.Slave;
using TaskPool = Torvano.MasterSlave.TaskPool;

namespace Torvano.MasterSlave.Statistics
{
    /// <summary>
    /// Wraps an ISlaveClient and adds payload lengths to a StatisticsCounter on the way through;
    /// everything else is passed straight to the wrapped client.
    /// </summary>
    internal class SlaveClientStatisticsDecorator : ISlaveClient
    {
        private readonly ISlaveClient m_SlaveClient;
        private readonly StatisticsCounter m_StatisticsCounter;

        internal SlaveClientStatisticsDecorator(ISlaveClient slaveClient, StatisticsCounter statisticsCounter)
        {
            m_SlaveClient = slaveClient;
            m_StatisticsCounter = statisticsCounter;
            // The wrapped client's events are re-raised as this object's events, so subscribers
            // attach here and never to the inner client.
            m_SlaveClient.Connected += () => { if (Connected != null) Connected(); };
            m_SlaveClient.Disconnected += () => { if (Disconnected != null) Disconnected(); };
            m_SlaveClient.BeginMessageReceived += m_SlaveClient_BeginMessageReceived;
            m_SlaveClient.EventReceived += m_SlaveClient_EventReceived;
            m_SlaveClient.MessageReceived += m_SlaveClient_MessageReceived;
            m_SlaveClient.MessageReceivedFailed += m_SlaveClient_MessageReceivedFailed;
            m_SlaveClient.BeginMessageReceivedFailed += m_SlaveClient_BeginMessageReceivedFailed;

        }



        void m_SlaveClient_BeginMessageReceivedFailed(AsyncSlaveState state, int userMsg, byte[] data)
        {
            if(BeginMessageReceivedFailed != null)
            {
                BeginMessageReceivedFailed(state, userMsg, data);
            }
        }

        void m_SlaveClient_MessageReceivedFailed(int userMsg, ref int replyMsg, byte[] data)
        {
            if (MessageReceivedFailed != null)
            {
                MessageReceivedFailed(userMsg, ref replyMsg, data);
            }
        }



        public bool AsyncSend
        {
            get
            {
                return m_SlaveClient.AsyncSend;
            }
            set
            {
                m_SlaveClient.AsyncSend = value;
            }
        }


        public event SlaveClient.BeginMessageReceivedHandler BeginMessageReceived;
        public event SlaveClient.BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;



        public long BytesReceived
        {
            get
            {
                return m_SlaveClient.BytesReceived;
            }
        }

        public long BytesSent
        {
            get
            {
                return m_SlaveClient.BytesSent;
            }
        }

        public void CleanUp()
        {
            m_SlaveClient.CleanUp();
        }


        public bool Connect(string ip, int port)
        {
            return m_SlaveClient.Connect(ip, port);
        }

        public bool Connect(string ip, int port, bool startWorker)
        {
            return m_SlaveClient.Connect(ip, port, startWorker);
        }

        public event SlaveClient.ConnectedHandler Connected;

        public bool ConnectSSL(string ip, int port, bool startWorker)
        {
            return m_SlaveClient.ConnectSSL(ip, port, startWorker);
        }

        public bool ConnectSSL(string ip, int port)
        {
            return m_SlaveClient.ConnectSSL(ip, port);
        }

        public void Disconnect()
        {
            m_SlaveClient.Disconnect();
        }

        public event SlaveClient.DisconnectedHandler Disconnected;

        /// <summary>
        /// Counted as sent bytes, since this method hands a reply back out through the wrapped
        /// client.
        /// </summary>
        public void EndMessageReceived(AsyncSlaveState state, int replyUserMsg, byte[] data)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            m_SlaveClient.EndMessageReceived(state, replyUserMsg, data);
        }

        public event SlaveClient.EventReceivedHandler EventReceived;

        public string Group
        {
            get
            {
                return m_SlaveClient.Group;
            }
            set
            {
                m_SlaveClient.Group = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_SlaveClient.IsConnected;
            }
        }

        public DateTime LastNetActivity
        {
            get
            {
                return m_SlaveClient.LastNetActivity;
            }
        }

        public event SlaveClient.MessageReceivedHandler MessageReceived;
        public event SlaveClient.MessageReceivedFailedHandler MessageReceivedFailed;

        public ErrorCode SendKeepalive()
        {
            return m_SlaveClient.SendKeepalive();
        }

        public bool SendKeepAlive
        {
            get
            {
                return m_SlaveClient.SendKeepAlive;
            }
            set
            {
                m_SlaveClient.SendKeepAlive = value;
            }
        }

        /// <summary>
        /// Outgoing bytes are counted before the call, so they are recorded even when the send
        /// fails; a null reply adds 0 received bytes.
        /// </summary>
        public byte[] SendMsg(int msg, byte[] data, int timeout, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] returnedData = m_SlaveClient.SendMsg(msg, data, timeout, ref result);
            m_StatisticsCounter.AddReceivedBytes(returnedData != null ? returnedData.Length : 0);
            return returnedData;


        }

        public byte[] SendMsg(int msg, byte[] data, ref int replyMsg, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] returnedData = m_SlaveClient.SendMsg(msg, data, ref replyMsg, ref result);
            m_StatisticsCounter.AddReceivedBytes(returnedData != null ? returnedData.Length : 0);
            return returnedData;
        }

        public byte[] SendMsg(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] returnedData = m_SlaveClient.SendMsg(msg, data, timeout, ref replyMsg, ref result);
            m_StatisticsCounter.AddReceivedBytes(returnedData != null ? returnedData.Length : 0);
            return returnedData;
        }

        public byte[] SendMsg(int msg, byte[] data, ref ErrorCode result)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            byte[] returnedData = m_SlaveClient.SendMsg(msg, data, ref result);
            m_StatisticsCounter.AddReceivedBytes(returnedData != null ? returnedData.Length : 0);
            return returnedData;
        }

        /// <summary>
        /// Async sends count only outgoing bytes here; any reply that later arrives is not counted
        /// by this method.
        /// </summary>
        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout, Torvano.MasterSlave.TaskPool.MessageReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_SlaveClient.SendMsgAsync(sender, msg, data, timeout, asyncCallback, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_SlaveClient.SendMsgAsync(sender, msg, data, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_SlaveClient.SendMsgAsync(sender, msg, data, timeout, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int msg, byte[] data, Torvano.MasterSlave.TaskPool.MessageReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_SlaveClient.SendMsgAsync(sender, msg, data, asyncCallback, ref pmsgID);
        }

        /// <summary>
        /// Only the request payload is counted; file data that comes back is not added here.
        /// </summary>
        public ErrorCode GetFile(object sender, int msg, byte[] data, int timeout, FileSendProgressHandler progressCallback)
        {
            m_StatisticsCounter.AddSentBytes(data.Length);
            return m_SlaveClient.GetFile(sender, msg, data, timeout, progressCallback);
        }

        public string ServerCertificate
        {
            get
            {
                return m_SlaveClient.ServerCertificate;
            }
        }

        public void Start()
        {
            m_SlaveClient.Start();
        }

        public void Start(int numThreads)
        {
            m_SlaveClient.Start(numThreads);
        }

        public void StartSSL(int numThreads, string serverCertificate)
        {
            m_SlaveClient.StartSSL(numThreads, serverCertificate);
        }

        public void StartSSL(string serverCertificate)
        {
            m_SlaveClient.StartSSL(serverCertificate);
        }

        public bool UseSSL
        {
            get
            {
                return m_SlaveClient.UseSSL;
            }
        }

        public bool UseStream
        {
            get
            {
                return m_SlaveClient.UseStream;
            }
        }

        public int TransportID
        {
            get
            {
                return m_SlaveClient.TransportID;
            }
        }

        public MessageHandling MessageHandling
        {
            get
            {
                return m_SlaveClient.MessageHandling;
            }
            set
            {
                m_SlaveClient.MessageHandling = value;
            }
        }

        public ProtocolOptions ProtocolOptions
        {
            get
            {
                return m_SlaveClient.ProtocolOptions;
            }
        }

        public IProtocol Protocol
        {
            get
            {
                return m_SlaveClient.Protocol;
            }
            set
            {
                m_SlaveClient.Protocol = value;
            }
        }






        /// <summary>
        /// Incoming bytes are counted before any handler runs; with no subscriber the reply is null
        /// and nothing is added as sent.
        /// </summary>
        byte[] m_SlaveClient_MessageReceived(int userMsg, ref int replyMsg, byte[] data)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);

            if(MessageReceived != null)
            {
                byte[] retData = MessageReceived(userMsg, ref replyMsg, data);
                
                // The handler's reply is counted as sent, since that reply goes back to the
                // master. A null reply adds nothing to the sent total.
                if (retData != null)
                    m_StatisticsCounter.AddSentBytes(retData.Length);
                return retData;
            }

            return null;
        }

        void m_SlaveClient_EventReceived(int userMsg, byte[] data)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);

            if (EventReceived != null)
            {
                EventReceived(userMsg, data);
            }


        }

        void m_SlaveClient_BeginMessageReceived(AsyncSlaveState state, int userMsg, byte[] data)
        {
            m_StatisticsCounter.AddReceivedBytes(data.Length);

            if (BeginMessageReceived != null)
            {
                BeginMessageReceived(state, userMsg, data);
            }

        }

        /// <summary>
        /// Passed through without counting, unlike the SendMsg overloads.
        /// </summary>
        public byte[] SendMsgSync(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            return m_SlaveClient.SendMsgSync(msg, data, timeout, ref replyMsg, ref result);
        }

        public uint MagicNumber1
        {
            get
            {
                return m_SlaveClient.MagicNumber1;
            }
            set
            {
                m_SlaveClient.MagicNumber1 = value;
            }
        }

        public uint MagicNumber2
        {
            get
            {
                return m_SlaveClient.MagicNumber2;
            }
            set
            {
                m_SlaveClient.MagicNumber2 = value;
            }
        }

        public bool SSLTrusted
        {
            get
            {
                return m_SlaveClient.SSLTrusted;
            }
        }
    }
}
