using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace Torvano.Master
{
    /// <summary>
    /// Per-client descriptor: a plain socket or a secure stream, with its buffers and a lock shared
    /// by all users of the transport.
    /// </summary>
    public class SlaveDesc
    {
        private const int RECV_CAPACITY = 8192;
        private const int STRM_CAPACITY = 8192;
        private const int BUFF_GROW_SIZE = 2048;

        /// <summary>
        /// Fixed at construction, so the hash stays the same after Cleanup resets the transport
        /// fields.
        /// </summary>
        private int m_Hash;

        bool m_UseSSL = false;
        Stream m_Stream = null;
        Socket m_Socket = null;

        int m_TransportID = -1;
        object m_TransportSyncRoot = new object();
        byte[] m_ReceiveBuffer = new byte[RECV_CAPACITY];
        int m_RecvBufferSize = 0;
        byte[] m_SendBuffer = null;
        bool m_SendCompleted = true;
        List<byte[]> m_SendBuffers = new List<byte[]>();

        public byte[] SendBuffer
        {
            get { return m_SendBuffer; }
            set { m_SendBuffer = value; }
        }

        public void ClearSendBuffers()
        {
            m_SendBuffers = new List<byte[]>();
        }

        public List<byte[]> SendBuffers
        {
            get { return m_SendBuffers; }
        }

        public bool SendCompleted
        {
            get { return m_SendCompleted; }
            set { m_SendCompleted = value; }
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

        public SlaveDesc()
        {
            // The identity-based hash is captured once; the GetHashCode override below returns
            // this stored value.
            m_Hash = base.GetHashCode();

            m_SendBuffer = null;
            m_SendBuffers.Clear();
            m_ReceiveBuffer = new byte[RECV_CAPACITY];
            m_RecvBufferSize = 0;
        }

        /// <summary>
        /// Initializes a new instance of the SlaveDesc class
        /// </summary>
        public SlaveDesc(Socket socket, int uniqueId)
        {
            m_TransportID = uniqueId;
            m_Socket = socket;

            m_SendBuffer = null;
            m_SendBuffers.Clear();
            m_ReceiveBuffer = new byte[RECV_CAPACITY];
            m_RecvBufferSize = 0;
            m_Hash = base.GetHashCode();
        }

        /// <summary>
        /// Initializes a new instance of the SlaveDesc class
        /// </summary>
        public SlaveDesc(Stream stream, int uniqueId)
        {
            m_TransportID = uniqueId;
            m_Stream = stream;
            m_UseSSL = true;

            m_ReceiveBuffer = new byte[RECV_CAPACITY];
            m_RecvBufferSize = 0;
            m_Hash = base.GetHashCode();
        }

        public override int GetHashCode()
        {
            return m_Hash;
        }

        /// <summary>
        /// Probes a socket with a zero-byte out-of-band send and then reads Connected, which is
        /// updated by that last operation; a socket closed by Disconnect counts as disconnected. A
        /// stream counts as connected while it can both read and write, and any exception there
        /// counts as disconnected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (TransportSyncRoot)
                {
                    // Detect if client disconnected
                    if (m_Socket != null)
                    {
                        try
                        {
                            // Non-blocking mode lets the probe return at once instead of stalling
                            // the caller while holding the lock.
                            m_Socket.Blocking = false;
                            SocketError errorCode = SocketError.Success;
                            m_Socket.Send(new byte[0], 0, 0, SocketFlags.OutOfBand, out errorCode);
                            // Blocking mode is restored before returning, so normal reads and
                            // writes behave as before.
                            m_Socket.Blocking = true;

                            return m_Socket.Connected;
                        }
                        catch (ObjectDisposedException)
                        {
                            // Disconnect closes the socket but keeps the field.
                        }
                    }
                    else
                        if (m_Stream != null)
                        {
                            try
                            {
                                return m_Stream.CanRead && m_Stream.CanWrite;
                            }
                            catch
                            {
                            }
                        }
                }

                return false;
            }
        }

        /// <summary>
        /// Same growth rule as in EndPoint: for example 8192 + 2048 gives 10240, and the return
        /// value is 12288.
        /// </summary>
        public int InflateBuffer(int by)
        {
            byte[] recvBuffer = new byte[m_RecvBufferSize];

            System.Array.Copy(m_ReceiveBuffer, recvBuffer, m_RecvBufferSize);

            m_ReceiveBuffer = new byte[m_ReceiveBuffer.Length + by];

            System.Array.Copy(recvBuffer, m_ReceiveBuffer, m_RecvBufferSize);

            return m_ReceiveBuffer.Length + by;
        }

        /// <summary>
        /// Closes Transport connection and releases resources associated with 
        /// underlying Stream and Socket objetcs.
        /// </summary>
        public void Disconnect()
        {
            lock (m_TransportSyncRoot)
            {
                if (m_Socket != null)
                {
                    m_Socket.Close();
                }

                if (m_Stream != null)
                {
                    m_Stream.Close();
                }
            }
        }

        /// <summary>
        /// Disposes resources connected with Transport.
        /// </summary>
        /// <returns></returns>
        public bool Cleanup()
        {
            bool result = false;

            lock (m_TransportSyncRoot)
            {
                if (m_Socket != null)
                {
                    m_Socket.Close();
                    m_Socket = null;

                    result = true;
                }

                if (m_Stream != null)
                {
                    m_Stream.Close();
                    m_Stream.Dispose();
                    m_Stream = null;

                    result = true;
                }

                m_SendBuffer = null;
                m_SendBuffers.Clear();
                m_ReceiveBuffer = new byte[RECV_CAPACITY];
                m_RecvBufferSize = 0;
            }

            return result;
        }
    }
}
