using System.Collections.Generic;
using Slave.Structs;
using Torvano.Master;
using System.Security.Cryptography.X509Certificates;
using Torvano.MasterSlave;

namespace Torvano.MasterSlave
{
    public interface IMasterServer
    {
        bool AsyncSend { get; set; }

        event MasterServer.BeginMessageReceivedHandler BeginMessageReceived;
        event MasterServer.BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;
        event MasterServer.BeginFileProgressHandler BeginFileProgress;
        event MasterServer.BeginFileStartHandler BeginFileStart;
        event MasterServer.BeginFileEndHandler BeginFileEnd;
        event MasterServer.SendBufferOverflowHandler SendBufferOverflow;
        event MasterServer.BeforeHandshakeandler BeforeHandshake;
        event MasterServer.AfterHandshakeHandler AfterHandshake;
        event MasterServer.ClientRejectedHandler ClientRejected;
        event MasterServer.InvalidMessageHandler InvalidMessage;

        ErrorCode BroadcastMsg(int userMsg, byte[] data);

        long BytesReceived { get; }
        long BytesSent { get; }

        event MasterServer.ClientConnectedHandler ClientConnected;
        event MasterServer.ClientDisconnectedHandler ClientDisconnected;
        void Disconnect(int transportId);
        ErrorCode EndMessageReceived(MasterServer.AsyncState state, int replyUserMsg, byte[] data);
        ErrorCode EndMessageReceived(MasterServer.AsyncState state, byte[] data);
        void EndFileProgress(MasterServer.AsyncState state, int offset, int totalSize, byte[] data);
        void EndFileEnd(MasterServer.AsyncState state, byte[] data);
        void EndFileStart(MasterServer.AsyncState state, int offset, int totalSize, byte[] data);

        string Group { get; set; }

        int MaxWorkers { get; set; }
        event MasterServer.MessageReceivedHandler MessageReceived;
        event MasterServer.MessageReceivedFailedHandler MessageReceivedFailed;
        int MinWorkers { get; set; }

        int SendBuffThreshold { get; set; }

        int NumBusyWorkers { get; }
        int NumClients { get; }
        long NumMsgs { get; }
        int NumPendingItems { get; }
        long NumTasksDone { get; }
        int NumWorkers { get; }
        ErrorCode PostMsg(int transportId, int userMsg, byte[] data);
        ErrorCode PostMsg(int transportId, int userMsg, byte[] data, MsgType msgType);

        ProcessMode ProcessMode { get; set; }
        MessageHandling MessageHandling { get; set; }

        int HandshakeTimeout { get; set; }
        int[] Transports { get; }
        event MasterServer.ResponseReceivedHandler ResponseReceived;
        /// <summary>
        /// Blocking request: waits for the reply or the timeout, returns the reply data and sets
        /// result.
        /// </summary>
        byte[] SendMsg(int transportId, int msg, byte[] data, ref ErrorCode result);
        byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref ErrorCode result);

        byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result);
        byte[] SendMsg(int transportId, int msg, byte[] data, ref int replyMsg, ref ErrorCode result);
        /// <summary>
        /// Non-blocking request: returns once the request is queued, and pmsgID receives the ID
        /// used to match the reply.
        /// </summary>
        ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, ref MsgID pmsgID);
        ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, ref MsgID pmsgID);

        /// <summary>
        /// Asynchronously send message
        /// </summary>
        /// <param name="transportId">Message destination transport ID</param>
        /// <param name="msg">Message type</param>
        /// <param name="data">Message content</param>
        /// <param name="timeout">Request should be discarded if no answer received within specified timeout</param>
        /// <param name="asyncCallback">Callback that will recieve response asynchornously</param>
        /// <param name="pmsgID">If request gets published then message ID will be recieved here else invalid ID</param>
        /// <returns>ERR_OK if request is published for sending, or ERR_* in case of error.</returns>
        ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, MasterServer.ResponseReceivedHandler asyncCallback, ref MsgID pmsgID);

        /// <summary>
        /// Asynchronously send message
        /// </summary>
        /// <param name="transportId">Message destination transport ID</param>
        /// <param name="msg">Message type</param>
        /// <param name="data">Message content</param>
        /// <param name="asyncCallback">Callback that will recieve response asynchornously</param>
        /// <param name="pmsgID">If request gets published then message ID will be recieved here else invalid ID</param>
        /// <returns>ERR_OK if request is published for sending, or ERR_* in case of error.</returns>
        ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, MasterServer.ResponseReceivedHandler asyncCallback, ref MsgID pmsgID);

        void Start(int port, int minWorkers, int maxWorkers);
        void Start(int port);
        void StartSSL(int port, string serverCertificate);
        void StartSSL(int port, int minWorkers, int maxWorkers, string serverCertificatePath);
        void Stop();
        bool UseSSL { get; }

        /// <summary>
        /// Tells whether sending to this transport may block, so callers can avoid stalling.
        /// </summary>
        bool MayBlock(int transportId);
        bool ContainsClient(int transportId);

        X509Certificate2 X509Certificate2 { get; }

        ProtocolOptions ProtocolOptions { get; set; }
        void SetTransportProtocolOptions( int transportId, ProtocolOptions ProtocolOptions );
        ProtocolOptions GetTransportProtocolOptions(int transportId);

        int FileSendTimeout { get; set; }
        IProtocol Protocol { get; set; }

        bool ThrotteEnabled { get; set; }
        int SendBytesPerSecond { get; set; }

        uint MagicNumber1 { get; set; }
        uint MagicNumber2 { get; set; }
    }

    /// <summary>
    /// Framing contract: ExtractMessages must consume only whole messages and report partial ones;
    /// ComposeMessage must produce frames it can parse again.
    /// </summary>
    public interface IProtocol
    {
        string ProtocolID { get; }
        string Name { get; }

        /// <summary>
        /// Called repeatedly on a growing receive buffer; the caller drops offset bytes after each
        /// call.
        /// </summary>
        bool ExtractMessages(ushort transportId,
                                    byte[] data,
                                    int dataLength,
                                    List<Message> messages,
                                    ProtocolOptions options,
                                    ref int lastMsgLength,
                                    ref MsgHeader lastMsgHeader,
                                    ref int offset,
                                    ref InvalidMessageParts invalidMessageParts);

        byte[] ComposeMessage(byte msgType, int msg, byte[] data, ProtocolOptions options, int timeout, ushort transportId, uint sequence);
    }

}
