using System;

namespace Slave.Structs
{
    /// <summary>
    /// Message type
    /// </summary>
    public enum MsgType : byte
    {
        /// <summary>
        /// One way data exchange. 
        /// No response is expected on sender's function calls.
        /// </summary>
        NODEMSG_DATA_MESSAGE = 0x1,


        /// <summary>
        /// User request (e.g. call to SendMsg). Some response is expected 
        /// to the sender.
        /// </summary>
        NODEMSG_DATA_REQUEST = 0x2,

        /// <summary>
        /// Internal message type. User receives responses through callbacks (ResponseReceived event).
        /// However NODEMSG_DATA_RESPONSE message can be also catched using MessageReceived 
        /// event, so make sure not to handle this message in both forms (both event and callback)
        /// since in this case user callback will be called twice.
        /// </summary>
        NODEMSG_DATA_RESPONSE,

        /// <summary>
        /// Internal message type. User will recieve keepalives messages on MessageReceived function
        /// to detect whether connection is still alive. Users normally should always ignore this 
        /// message. This message type is sent only if enabled MasterServer.StatusCheckTimeout
        /// member is larger than zero.
        /// </summary>
        NODEMSG_KEEPALIVE,

        /// <summary>
        /// File transfer runs in request/response pairs: begin, progress, then end.
        /// </summary>
        NODEMSG_FILE_BEGIN_REQUEST,
        NODEMSG_FILE_BEGIN_RESPONSE,

        NODEMSG_FILE_PROGRESS_REQUEST,
        NODEMSG_FILE_PROGRESS_RESPONSE,

        NODEMSG_FILE_END_REQUEST,
        NODEMSG_FILE_END_RESPONSE
    };
    /// <summary>
    /// Error codes
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Success, no error.
        /// </summary>
        ERR_OK = 0,
        /// <summary>
        /// Network error ocued (can be obtained by GetLastSystemError method).
        /// </summary>
        ERR_NETWORKERROR = 1,
        /// <summary>
        /// System error ocured (can be obtained by GetLastSystemError method).
        /// </summary>
        ERR_SYSTEMERROR = 2,

        /// <summary>
        /// An attempt was made to perform an operation when not connected.
        /// </summary>
        ERR_NOTCONNECTED = 3,

        /// <summary>
        /// The time-out value has been passed.
        /// </summary>
        ERR_TIMEOUT = 4,

        /// <summary>
        /// Message is being disposed cannot accept more client messages.
        /// </summary>
        ERR_DISPOSED = 5,

        /// <summary>
        /// There no event or callback that can handle or receive responses, or the message has been alreay responded.
        /// </summary>
        ERR_NOTHANDLED = 6,
        /// <summary>
        /// Invalid argument passed.
        /// </summary>
        ERR_INVALIDARG = 7,

        /// <summary>
        /// Transaction over this connection rejected (old protocol compatibility problem)
        /// </summary>
        ERR_TRANSACTIONSNOTALLOWED = 8,

        /// <summary>
        /// CRC error detected on incoming message and connection terminated
        /// </summary>
        ERR_INTEGRITY = 9,

        /// <summary>
        /// An attempt was made to perform an operation when not enough space on disk.
        /// </summary>
        ERR_NOSPACE = 10,

        /// <summary>
        /// Node with same ID already exists.
        /// </summary>
        ERR_NODEEXISTS = 11,

        /// <summary>
        /// Node ID is not unique
        /// </summary>
        ERR_NEWUNIQUEID = 12,

        /// <summary>
        /// No more buffer space (buffer overflow)
        /// </summary>
        ERR_NOBUFFERSPACE = 13,


        /// <summary>
        /// The slave attempted to connect in different group.
        /// </summary>
        ERR_WRONGGROUP = 14,

        /// <summary>
        /// Reported in the client when the master closes the connection after sending a reject
        /// message.
        /// </summary>
        ERR_REJECTED = 15

    };

    /// <summary>
    /// Invalid message parts that prevents extraction of complete message from the byte stream.
    /// </summary>
    [Flags]
    public enum InvalidMessageParts
    {
        None = 0,
        Type = 1,
        Flags = 2,
        Length = 4,
        CRC = 8,
        TransportID = 16,
        MsgSeq = 32,
        UserMsg = 64,
        Timeout = 128
    }

    /// <summary>
    /// The reason why slave client connection was rejected by master.
    /// </summary>
    public enum RejectReason
    {
        /// <summary>
        /// Incoming message contains invalid magic number.
        /// Probably unknown client is connecting to the server.
        /// Closing connection with reject message sent will 
        /// cause ERR_NODEEXISTS in the master and ERR_REJECTED 
        /// in the client.
        /// </summary>
        InvalidMagicNumber = 0x0001,
        InvalidGroup = 0x0002,

        /// <summary>
        /// Incoming message timeout elapsed while waiting for complete message.
        /// </summary>
        Timeout = 0x0003,

        /// <summary>
        /// Connection was forcibly aborted by the master.
        /// </summary>
        Aborted = 0x0004,

        /// <summary>
        /// Secure connection was specified but not succesfully established.
        /// </summary>
        SSLAuthenticationFailed = 0x0005
    }

    /// <summary>
    /// Compression type
    /// </summary>
    [Flags]
    public enum CompressionType : byte
    {
        /// <summary>
        /// Flag values can be combined in one byte; 0 means uncompressed.
        /// </summary>
        None = 0x00,
        GZip = 0x01,
        ZLib = 0x02
    }

    /// <summary>
    /// When compression mode is set to Auto, the message being sent will be compressed 
    /// only if the complete message(with header and CRC) length is larger than 
    /// threshold.
    /// </summary>
    public enum CompressionModes : byte
    {
        /// <summary>
        /// Always compress messages disregarding compression efficiency
        /// </summary>
        Always = 1,
        /// <summary>
        /// Dynamically choose whether to compress message based on threshold
        /// </summary>
        Auto = 2
    }

    /// <summary>
    /// A flags that indicates meta information about the message
    /// </summary>
    [Flags]
    public enum MsgFlags : byte
    {
        /// <summary>
        /// If set, indicates that message(without header and CRC) is compressed using GZip algorithm
        /// </summary>
        GZipCompressed = 0x01,

        /// <summary>
        /// Generate header and data formatted so as to model old/previous protocol
        /// Old protocol compatibility flag (for old Profiler POS and other applications)
        /// </summary>
        OldProtocolEmulation = 0x02,

        /// <summary>
        /// If set, indicates that message (without header and CRC) is compressed using ZLib algorithm
        /// </summary>
        ZLibCompressed = 0x04
    }

    /// <summary>
    /// Unqiue message ID is composed of following components:
    /// TransportID - transport ID in the form of:
    /// 
    /// +-------------+--------------+
    /// |15           |14  up to   0 |
    /// +-------------+--------------+
    /// | Server bit  | Session ID   |
    /// |set to 1 if  |              |
    /// |message is   |              |
    /// |from server  |              |
    /// +-------------+--------------+
    /// 
    /// MsgSeq - message sequence (distributed by MsgOut) in the range from 10000 up to 2147483647.
    /// This is because when slave sends request it doesn't have consecutive sequence since sequences for
    /// slave are issued only for responses (requests are distributed on a per transport basis). 
    /// Consecutive sequences are just useful for testing.
    /// </summary>
    public struct MsgUnique
    {
        /// <summary>
        /// The top bit marks messages sent by the server; the lower 15 bits carry the session.
        /// </summary>
        public ushort TransportID;
        public uint MsgSeq;
    }

    /// <summary>
    /// MsgID is message unique ID in addition to msg type.
    /// MsgID contains the following:
    /// TransportID (client/server ID)
    /// MsgSeq (sequence assigned by transport counters)
    /// MsgType is message type
    /// </summary>
    public struct MsgID
    {
        /// <summary>
        /// TransportID together with MsgSeq identifies a message; UserMsg is the application's own
        /// code.
        /// </summary>
        public MsgUnique Unique;
        public uint UserMsg;
    }

    /// <summary>
    /// Message handling defines how messages will be handled.
    /// </summary>
    public enum MessageHandling
    {
        Synchronous = 0x0001,
        Asynchronous = 0x0002
    }

    /// <summary>
    /// Defines how message callbacks or event handlers will be invoked.
    /// </summary>
    public enum ProcessMode
    {
        /// <summary>
        /// Invoke callbacks using thread pool
        /// </summary>
        ThreadPool = 0x0001,

        /// <summary>
        /// Run thread in which message is received
        /// </summary>
        AsyncCallback = 0x0002
    }

    /// <summary>
    /// Called per chunk with the offset reached and the total size; result is ERR_OK unless the
    /// transfer failed.
    /// </summary>
    public delegate void FileSendProgressHandler(object state, byte[] data, int fileId, int offset, int totalSize, ErrorCode result);
}
