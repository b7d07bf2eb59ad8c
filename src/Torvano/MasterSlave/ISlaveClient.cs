/*
 * Declares the contract a slave-side network client must meet: connecting to an ip and port in
 * plain or SSL form, starting with an optional thread count, and sending numbered messages either
 * synchronously, where reply bytes are returned, or asynchronously, where a MsgID is handed back
 * by reference. Incoming traffic and connection changes surface through events whose delegate
 * types are nested in SlaveClient, while byte counters and a last-activity time expose traffic
 * state.
 */
using System;
using Slave.Structs;
using Torvano.Slave;

namespace Torvano.MasterSlave
{
    public interface ISlaveClient
    {
        bool AsyncSend { get; set; }

        event SlaveClient.BeginMessageReceivedHandler BeginMessageReceived;

        event SlaveClient.BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;

        long BytesReceived { get; }

        long BytesSent { get; }

        void CleanUp();

        /// <summary>
        /// Returns a bool, so a failed connect is reported by value rather than through an
        /// ErrorCode.
        /// </summary>
        bool Connect(String ip, int port);

        bool Connect(String ip, int port, bool startWorker);

        event SlaveClient.ConnectedHandler Connected;

        bool ConnectSSL(string ip, int port, bool startWorker);

        bool ConnectSSL(String ip, int port);

        void Disconnect();

        event SlaveClient.DisconnectedHandler Disconnected;

        void EndMessageReceived(AsyncSlaveState state, int replyUserMsg, byte[] data);

        event SlaveClient.EventReceivedHandler EventReceived;

        string Group { get; set; }

        bool IsConnected { get; }

        DateTime LastNetActivity { get; }

        event SlaveClient.MessageReceivedHandler MessageReceived;

        event SlaveClient.MessageReceivedFailedHandler MessageReceivedFailed;

        ErrorCode SendKeepalive();

        bool SendKeepAlive { get; set; }

        /// <summary>
        /// Each synchronous overload returns the reply payload and passes status back only through
        /// the ref ErrorCode, so callers have to inspect result.
        /// </summary>
        byte[] SendMsg(int msg, byte[] data, int timeout, ref ErrorCode result);

        int TransportID { get; }

        byte[] SendMsg(int msg, byte[] data, ref int replyMsg, ref ErrorCode result);

        byte[] SendMsg(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result);

        byte[] SendMsg(int msg, byte[] data, ref ErrorCode result);

        /// <summary>
        /// Asynchronous sends return an ErrorCode directly and hand back the message id through
        /// pmsgID; overloads without asyncCallback take no per-call handler.
        /// </summary>
        ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout,
            TaskPool.MessageReceivedHandler asyncCallback, ref MsgID pmsgID);

        ErrorCode SendMsgAsync(object sender, int msg, byte[] data, ref MsgID pmsgID);

        ErrorCode SendMsgAsync(object sender, int msg, byte[] data, int timeout, ref MsgID pmsgID);

        ErrorCode SendMsgAsync(object sender, int msg, byte[] data, TaskPool.MessageReceivedHandler asyncCallback,
            ref MsgID pmsgID);

        ErrorCode GetFile(object sender, int msg, byte[] data, int timeout, FileSendProgressHandler progressCallback);

        byte[] SendMsgSync(int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result);

        string ServerCertificate { get; }

        void Start();

        void Start(int numThreads);

        /// <summary>
        /// The SSL variants take the server certificate as a string, with or without a thread
        /// count.
        /// </summary>
        void StartSSL(int numThreads, string serverCertificate);

        void StartSSL(string serverCertificate);

        bool UseSSL { get; }

        bool UseStream { get; }

        MessageHandling MessageHandling { get; set; }

        IProtocol Protocol { get; set; }

        ProtocolOptions ProtocolOptions { get; }

        uint MagicNumber1 { get; set; }

        uint MagicNumber2 { get; set; }

        bool SSLTrusted { get; }
    }
}
