using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net;
using MasterSlave;
using Torvano.MasterSlave;

namespace Torvano.Master
{
    /// <summary>
    /// Per-connection state kept by the master for one client: either a plain socket or, for secure
    /// links, a stream, plus its receive and send buffers.
    /// </summary>
    public class EndPoint
    {
        private const int RECV_CAPACITY = 8192;
        private const int STRM_CAPACITY = 8192;
        private const int BUFF_GROW_SIZE = 2048;

        private bool m_UseSSL = false;
        private Stream m_Stream = null;
        private Socket m_Socket = null;
        private ThrottledSocket m_ThrottledSocket = null;
        private ThrottledStream m_ThrottledStream = null;
        private ProtocolOptions m_ProtocolOptions = new ProtocolOptions();

        /// <summary>
        /// Stays -1 until a constructor assigns the identifier handed in by the caller.
        /// </summary>
        private int m_TransportID = -1;
        /// <summary>
        /// Disconnect and Cleanup lock on this; callers touching the socket, stream or buffers can
        /// share the same lock through TransportSyncRoot.
        /// </summary>
        private object m_TransportSyncRoot = new object();
        private byte[] m_ReceiveBuffer = new byte[RECV_CAPACITY];
        /// <summary>
        /// Number of valid bytes at the start of ReceiveBuffer; the array itself may be longer.
        /// </summary>
        private int m_RecvBufferSize = 0;
        private byte[] m_SendBuffer = null;
        private bool m_SendCompleted = true;
        private List<byte[]> m_SendBuffers = new List<byte[]>();
        private IPAddress m_IP = IPAddress.None;

        public bool SendCompleted
        {
            get { return m_SendCompleted; }
            set { m_SendCompleted = value; }
        }

        public IPAddress IP 
        { 
            get { return m_IP; } 
            set { m_IP = value; }
        }
        
        public byte[] SendBuffer
        {
            get { return m_SendBuffer; }
            set { m_SendBuffer = value; }
        }

        /// <summary>
        /// Replaces the list instead of clearing it, so a caller still holding the old list keeps
        /// its contents.
        /// </summary>
        public void ClearSendBuffers()
        {
            m_SendBuffers = new List<byte[]>();
        }

        public List<byte[]> SendBuffers
        {
            get { return m_SendBuffers; }
        }

        public object TransportSyncRoot
        {
            get { return m_TransportSyncRoot; }
        }

        public bool UseSSL
        {
            get { return m_UseSSL; }
        }

        public Stream Stream
        {
            get { return m_Stream; }
        }

        public int TransportID
        {
            get { return m_TransportID; }
        }

        public int ReceiveBufferSize
        {
            get { return m_RecvBufferSize; }
            set { m_RecvBufferSize = value; }
        }

        public byte[] ReceiveBuffer
        {
            get { return m_ReceiveBuffer; }
            set { m_ReceiveBuffer = value; }
        }

        public Socket Socket
        {
            get { return m_Socket; }
        }

        /// <summary>
        /// Sends on a plain connection go through this wrapper of Socket; it throttles only when
        /// enabled.
        /// </summary>
        public ThrottledSocket ThrottledSocket
        {
            get { return m_ThrottledSocket; }
        }

        /// <summary>
        /// Writes on a secure connection go through this wrapper of Stream.
        /// </summary>
        public ThrottledStream ThrottledStream
        {
            get { return m_ThrottledStream; }
        }

        /// <summary>
        /// Initializes a new instance of the EndPoint class
        /// </summary>
        public EndPoint(Socket socket, int uniqueId, IPAddress ip, ProtocolOptions options)
        {
            m_TransportID = uniqueId;
            m_Socket = socket;
            m_ThrottledSocket = new ThrottledSocket(socket);
            m_ReceiveBuffer = new byte[RECV_CAPACITY];
            m_RecvBufferSize = 0;
            m_IP = ip;
            // Copies the options into this endpoint's own instance, so later changes to the
            // caller's object are not seen here.
            m_ProtocolOptions.Set(options);
        }

        /// <summary>
        /// Initializes a new instance of the EndPoint class
        /// </summary>
        public EndPoint(Stream stream, int uniqueId, IPAddress ip, ProtocolOptions options)
        {
            m_TransportID = uniqueId;
            m_Stream = stream;
            m_ThrottledStream = new ThrottledStream(stream);
            m_UseSSL = true;
            m_ReceiveBuffer = new byte[RECV_CAPACITY];
            m_RecvBufferSize = 0;
            m_IP = ip;
            m_ProtocolOptions.Set(options);
        }

        /// <summary>
        /// Grows ReceiveBuffer by "by" bytes, keeping the first ReceiveBufferSize bytes. With a
        /// length of 8192 and by = 2048 the new array holds 10240 bytes, and the return value is
        /// 12288, the new length plus "by" again.
        /// </summary>
        public int InflateBuffer(int by)
        {
            byte[] recvBuffer = new byte[m_RecvBufferSize];

            // The valid bytes are copied out before the array is replaced, because the old
            // reference is lost at the next step.
            System.Array.Copy(m_ReceiveBuffer, recvBuffer, m_RecvBufferSize);

            m_ReceiveBuffer = new byte[m_ReceiveBuffer.Length + by];

            System.Array.Copy(recvBuffer, m_ReceiveBuffer, m_RecvBufferSize);

            return m_ReceiveBuffer.Length + by;
        }

        public void Disconnect()
        {
            lock (m_TransportSyncRoot)
            {
                if (m_Socket != null)
                {
                    m_ThrottledSocket.Close();
                }

                if (m_Stream != null)
                {
                    m_ThrottledStream.Close();
                    m_Stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Unlike Disconnect, this also drops pending send data but leaves the stream undisposed
        /// and the receive buffer as it is.
        /// </summary>
        public void Cleanup()
        {
            lock (m_TransportSyncRoot)
            {
                if (m_Socket != null)
                {
                    m_ThrottledSocket.Close();
                }

                if (m_Stream != null)
                {
                    m_ThrottledStream.Close();
                }

                m_SendBuffer = null;
                m_SendBuffers.Clear();
            }
        }

        public ProtocolOptions GetOptions()
        {
            return m_ProtocolOptions.Get();
        }

        public void SetOptions( ProtocolOptions options )
        {
            m_ProtocolOptions.Set(options);
        }
    }
}
