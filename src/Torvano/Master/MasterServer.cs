using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using Torvano.MasterSlave;
using Slave.Structs;

namespace Torvano.Master
{
	public class MasterServer : IMasterServer
	{
      private static int m_GlobalMsgSeq = 1;
		  private static int m_GlobalFileSeq = 1;

      private const int MEGA_BYTE = 1048576;
      private const int SEND_MAX_BUFFSPACE = 4194304; // 4M
      public const int SEND_MAX_BUFFSPACE_LARGE = 10485760; // 10M

		  private const uint PROTO_MAGIC1 = 1298220901u;
      private const uint PROTO_MAGIC2 = 1113673317u;

      private const int MSG_TIMEOUT = 90000; // 90 seconds
      private const int MSG_MAX_TIMEOUT = 180000; // 180 seconds

      private const int FILE_TIMEOUT = 90000; // 90 seconds
      private const int HANDSHAKE_TIMEOUT = 5000; // 5 seconds

      private const int SEND_BUFFER_SIZE = 8192;
		  private const int RECV_BUFFER_SIZE = 8192;

      private const int FILE_CHUNK_SIZE = 1024 * 32; // 32KB
      private const int COMPRESSION_THRESHOLD = 4096;
      private const int STRM_BUFFER_SIZE = 8192;

      private const int MIN_WORKERS = 1;
      private const int MAX_WORKERS = 16;
      private const int MAX_ITEMS_PER_WORKER = 16;

      private long m_NumTasksDone = 0;
      private int m_NumWorkers = 0;
      private int m_NumBusyWorkers = 0;
      private long m_NumMsgs = 0;
      private long m_BytesSent = 0;
      private long m_BytesReceived = 0;

		  private bool m_Started = false;
		  private IProtocol m_Protocol = ProtocolFactory.GetProtocol();

      private int m_SendBuffThreshold = SEND_MAX_BUFFSPACE;

      private ProtocolOptions m_ProtocolOptions = new ProtocolOptions();

      private uint m_MagicNumber1 = PROTO_MAGIC1;
      private uint m_MagicNumber2 = PROTO_MAGIC2;

      private bool m_ThrotteEnabled = false;
      private string m_Group = MasterSlaveFactory.DEFAULT_GROUP;

      private int m_MinWorkers = MIN_WORKERS;
      private int m_MaxWorkers = MAX_WORKERS;
      private int m_OptWorkers = Environment.ProcessorCount << 1;

      private DateTime m_NextShrinkTime = DateTime.Now;
      private int m_ShrinkDelay = 1000; // 1 second

      private int m_SendBytesPerSecond = MEGA_BYTE; // 1M

      private object m_LogSync = new object();
      private StreamWriter m_MasterLog = null;

      private int m_FileSendTimeout = FILE_TIMEOUT; // 90 seconds
      private int m_HandshakeTimeout = HANDSHAKE_TIMEOUT; // 5 seconds

		  private bool m_UseSSL = false;
		  private X509Certificate2 m_X509Certificate2 = null;

		  private int m_Port;

      private Socket m_Listener;
      private Thread m_NewSocketsThread;
      private Thread m_ResponseThread;

      private List<EndPoint> m_NewSockets = new List<EndPoint>();
      private object m_NewSocketsSync = new object();
      private AutoResetEvent m_NewSocketAddedEvent = new AutoResetEvent(false);
	    private AutoResetEvent m_NewSendDataEvent = new AutoResetEvent(false);

      private Dictionary<int, EndPoint> m_Clients = new Dictionary<int, EndPoint>();

      private Queue<Message> m_PendingWorkItems = new Queue<Message>();
      private object m_WorkItemsSync = new object();
      private AutoResetEvent m_WorkItemAddedEvent = new AutoResetEvent(false);

      private Dictionary<AsyncStateInfo, WaitingResponse> m_AsyncResponsesWaiting = new Dictionary<AsyncStateInfo, WaitingResponse>();

      private AutoResetEvent m_AsyncResponseAdded = new AutoResetEvent(false);
      private object m_AsyncResponseWaitSync = new object();

      private System.Threading.Timer m_TimeoutTimer = null;
      private object m_TimeoutSync = new object();
      private SortedDictionary<DateTime, List<AsyncStateInfo>> m_Timeouts = new SortedDictionary<DateTime, List<AsyncStateInfo>>();

      private System.Threading.Timer m_HandshakeTimer = null;
      private object m_HandshakeTimeoutSync = new object();
      private SortedDictionary<DateTime, List<HandshakeTimeoutDesc>> m_HandshakeTimeouts = new SortedDictionary<DateTime, List<HandshakeTimeoutDesc>>();
      public class HandshakeTimeoutDesc
      {
        public HandshakeDesc HandshakeDesc = null;
        public Socket Socket = null;
        public Stream Stream = null;
        public DateTime DueTime = DateTime.Now;
        public IPAddress IP = IPAddress.None;
      }

      private System.Threading.Timer m_FileTimeoutTimer = null;
      private object m_FileTimeoutSync = new object();
      private SortedDictionary<DateTime, List<int>> m_FileTimeouts = new SortedDictionary<DateTime, List<int>>();

      private object m_FileStateSync = new object();
      private object m_StateSync = new object();
      private object m_ReplySync = new object();

      private Dictionary<int, FileContext> m_FileStateObjects = new Dictionary<int, FileContext>();

      private Dictionary<MsgUnique, SlaveMsgContext> m_StateObjects = new Dictionary<MsgUnique, SlaveMsgContext>();
      private Queue<MsgReply> m_Replies = new Queue<MsgReply>();

      private System.Threading.Timer m_SlaveTimeoutTimer = null;
      private object m_SlaveTimeoutSync = new object();
      private SortedDictionary<DateTime, List<MsgUnique>> m_SlaveTimeouts = new SortedDictionary<DateTime, List<MsgUnique>>();
        
      private object m_ClientsSync = new object();

		  private object m_EventSyncRoot = new object();

		  private MessageHandling m_MessageHandling = MessageHandling.Synchronous;

		  private CompressionModes m_CompressionMode = CompressionModes.Auto;
      private CompressionType m_CompressionType;
      private int m_CompressionThreshold = COMPRESSION_THRESHOLD;

		  private ProcessMode m_ProcessMode = ProcessMode.ThreadPool;

      private object m_MsgInt = new object();

      private object m_SendDataSync = new object();
      private Dictionary<int, List<byte[]>> m_SendData = new Dictionary<int, List<byte[]>>(); // TransportID to list of byte arrays

	  private bool m_AsyncSend = true;

      // Public Members:
		  // Non-Event:
      public IProtocol Protocol
      {
        get { return m_Protocol; }
        set { m_Protocol = value; }
      }

      public void SetTransportProtocolOptions(int transportId, ProtocolOptions ProtocolOptions)
      {
        EndPoint ep = null;

        lock (m_ClientsSync)
        {
          if (m_Clients.ContainsKey(transportId))
          {
            ep = m_Clients[transportId];
          }
        }

        if (ep != null)
        {
          ep.SetOptions(ProtocolOptions);
        }
      }

      public ProtocolOptions GetTransportProtocolOptions(int transportId)
      {
        EndPoint ep = null;

        lock (m_ClientsSync)
        {
          if (m_Clients.ContainsKey(transportId))
          {
            ep = m_Clients[transportId];
          }
        }

        if (ep != null)
        {
          return ep.GetOptions();
        }

        return null;

      }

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

      public int SendBuffThreshold
      {
        get { return m_SendBuffThreshold; }
		    set
		    {
			    m_SendBuffThreshold = value;
		    }
      }

      public string Group
      {
        get { return m_Group; }
        set { m_Group = value; }
      }

      public int HandshakeTimeout
      {
        get { return m_HandshakeTimeout; }
        set
        {
          if (value < 0)
          {
			      throw new ArgumentException("Handshake timeout can't be negative");
          }
          m_HandshakeTimeout = value;
        }
      }

      public int FileSendTimeout
      {
        get { return m_FileSendTimeout; }
        set { m_FileSendTimeout = value; }
      }


		  // Events:
      public event ResponseReceivedHandler ResponseReceived;
      public event MessageReceivedHandler MessageReceived;
      public event MessageReceivedFailedHandler MessageReceivedFailed;
      public event BeginMessageReceivedHandler BeginMessageReceived;
      public event BeginMessageReceivedFailedHandler BeginMessageReceivedFailed;
      public event BeginFileProgressHandler BeginFileProgress;
      public event BeginFileStartHandler BeginFileStart;
      public event BeginFileEndHandler BeginFileEnd;
      public event ClientConnectedHandler ClientConnected;
      public event ClientDisconnectedHandler ClientDisconnected;
      public event SendBufferOverflowHandler SendBufferOverflow;
      public event BeforeHandshakeandler BeforeHandshake;
      public event AfterHandshakeHandler AfterHandshake;
      public event ClientRejectedHandler ClientRejected;
      public event InvalidMessageHandler InvalidMessage;
      
      public MessageHandling MessageHandling
      {
	    get
	    {
		  return m_MessageHandling;
	    }
		set
		{
			m_MessageHandling = value;
		}
      }

		  public static int NextMsgSeq()
		  {
			  return Interlocked.Increment(ref m_GlobalMsgSeq);
		  }

      public bool AsyncSend
      {
        get { return m_AsyncSend; }
        set { m_AsyncSend = value; }
      }

      public long NumTasksDone { get { return m_NumTasksDone; } }
      // End Non-Event:


      public int MinWorkers
      {
        get { return m_MinWorkers; }
        set { m_MinWorkers = value; }
      }

      public int MaxWorkers
      {
        get { return m_MaxWorkers; }
        set { m_MaxWorkers = value; }
      }

      public ProtocolOptions ProtocolOptions
      {
		get
		{
			return m_ProtocolOptions;
		}
		set
		{
			m_ProtocolOptions.Set(value);
		}
      }

      public long BytesSent { get { return m_BytesSent; } }
      public long BytesReceived { get { return m_BytesReceived; } }

      public int NumBusyWorkers { get { return m_NumBusyWorkers; } }
      public int NumWorkers { get { return m_NumWorkers; } }

	  public int NumClients { get { return m_Clients.Count; } }
      public int NumPendingItems { get { return m_PendingWorkItems.Count; } }

      public long NumMsgs { get { return m_NumMsgs; } }

	  public ProcessMode ProcessMode
	  {
		get
		{
			return m_ProcessMode;
		}
		set
		{
			m_ProcessMode = value;
		}
	}

	  public bool UseSSL
	  {
		get
		{
			return m_UseSSL;
		}
	}

	  public X509Certificate2 X509Certificate2
	  {
		get
		{
			return m_X509Certificate2;
		}
	}

		internal MasterServer()
		{
		    m_TimeoutTimer = new System.Threading.Timer(new TimerCallback(OnTimeout));
            m_HandshakeTimer = new System.Threading.Timer(new TimerCallback(OnHandshakeTimeout));
            m_SlaveTimeoutTimer = new System.Threading.Timer(new TimerCallback(OnSlaveTimeout));
            m_FileTimeoutTimer = new System.Threading.Timer(new TimerCallback(OnFileTimeout));
		}

        internal MasterServer(string group)
		: this()
		{
		    m_Group = group;
		}

		internal MasterServer(string group, MessageHandling messageHandling)
		: this()
		{
			m_Group = group;
			m_MessageHandling = messageHandling;
		}

		internal MasterServer(MessageHandling messageHandling)
		: this()
		{
			m_MessageHandling = messageHandling;
		}

		internal MasterServer(ProcessMode processMode)
		: this()
		{
			m_ProcessMode = processMode;
		}

		internal MasterServer(string group, ProcessMode processMode)
		: this(group)
		{
			m_ProcessMode = processMode;
		}

		internal MasterServer(string group, ProcessMode processMode, MessageHandling messageHandling)
		: this(group)
		{
			m_ProcessMode = processMode;
			m_MessageHandling = messageHandling;
		}

		internal MasterServer(ProcessMode processMode, MessageHandling messageHandling)
		: this()
		{
			m_ProcessMode = processMode;
			m_MessageHandling = messageHandling;
		}

        private int ReserveNextFreeTransportId()
        {
            int res = 1;
            int i = 0;

            lock (m_ClientsSync)
            {
                for (i = 1; i < Int32.MaxValue; i++)
                {
                    if (!m_Clients.ContainsKey(i))
                    {
                        res = i;
                        break;
                    }
                }
                m_Clients[res] = null;
            }

            return res;
        }

        private void Init()
        {
        }

        public void Start(int port)
        {
            Start(port, MIN_WORKERS, MAX_WORKERS);
        }

        public void Stop()
        {
            if (m_Listener != null)
            {
                lock (m_ClientsSync)
                {
                    m_Listener.Close();
                    foreach (EndPoint clnt in m_Clients.Values)
                    {
                        // A handshake in progress holds its reserved id with a null entry.
                        if (clnt != null)
                        {
                            clnt.Cleanup();
                        }
                    }
                    m_Clients.Clear();
                }
            }
        }

        public void Start(int port, int minWorkers, int maxWorkers)
        {
			m_UseSSL = false;

            m_MinWorkers = minWorkers;
            m_MaxWorkers = maxWorkers;

            if (!m_Started)
            {
                m_Started = true;

                for (int i = 0; i < m_MinWorkers; i++)
                {
                    Thread wrkrThrd = new Thread(Worker_Thread);
                    wrkrThrd.IsBackground = true;
                    wrkrThrd.Start();
                }

                m_NewSocketsThread = new Thread(Persistent_Thread);
                m_NewSocketsThread.IsBackground = true;
                m_NewSocketsThread.Start();

                m_ResponseThread = new Thread(Response_Thread);
                m_ResponseThread.IsBackground = true;
                m_ResponseThread.Start();
            }

            m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Listener.ExclusiveAddressUse = true;

            m_Listener.Bind(new IPEndPoint(IPAddress.Any, port));
            m_Listener.Listen(100);

            m_Listener.BeginAccept(BeginAcceptCallback, null);
        }

        public void StartSSL(int port, string serverCertificate)
		{
			StartSSL(port, MIN_WORKERS, MAX_WORKERS, serverCertificate);
		}

        public void StartSSL(int port, int minWorkers, int maxWorkers, string serverCertificatePath)
		{
			m_UseSSL = true;

            m_MinWorkers = minWorkers;
            m_MaxWorkers = maxWorkers;

			// Check for Valid Resources
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			try 
			{
				X509Certificate2 retCert = null;
				store.Open(OpenFlags.ReadOnly);

				X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
				while (enumerator.MoveNext()) 
				{
					X509Certificate2 actCert = enumerator.Current;
					if (actCert.SubjectName.Name.IndexOf("CN=" + serverCertificatePath) != -1)
					{
						retCert = actCert;
						break;
					}
				}
				store.Close();
				m_X509Certificate2 = retCert;
			} 
			catch(Exception ex) 
			{
				throw new Exception("Failed to load server certificate " + serverCertificatePath + " - " + ex.Message, ex);
			} 
			finally 
			{
				store.Close();
			}

			// Start operations
			for (int i = 0; i < minWorkers; i++)
			{
				Thread wrkrThrd = new Thread(Worker_Thread);
				wrkrThrd.IsBackground = true;
				wrkrThrd.Start();
			}

			m_NewSocketsThread = new Thread(Persistent_Thread);
      m_NewSocketsThread.IsBackground = true;
			m_NewSocketsThread.Start();

			m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			m_Listener.Bind(new IPEndPoint(IPAddress.Any, port));
			m_Listener.Listen(16);

			m_Listener.BeginAccept(BeginAcceptCallback, null);
		}

        private void Persistent_Thread(object state)
        {
			WaitHandle[] waitHandles = new WaitHandle[2] { m_NewSocketAddedEvent, m_NewSendDataEvent };

            while (true)
            {
				int signal = WaitHandle.WaitAny(waitHandles);

				if (signal == 0)
				{
					List<EndPoint> sockets = null;

					lock (m_NewSocketsSync)
					{
						sockets = new List<EndPoint>(m_NewSockets);
						m_NewSockets.Clear();						
					}

					foreach (EndPoint socket in sockets)
					{
						bool valid = false;
						try
						{
							if (socket.UseSSL)
							{
								socket.Stream.BeginRead(socket.ReceiveBuffer, 0, socket.ReceiveBuffer.Length, BeginReadCallback, socket);
							}
							else
							{
								socket.Socket.BeginReceive(socket.ReceiveBuffer, 0, socket.ReceiveBuffer.Length, SocketFlags.None, BeginReceiveCallback, socket);
							}
							valid = true;
						}
						catch (SocketException)
						{
							valid = false;
						}
						catch (Exception)
						{
							valid = false;
						}

						if (!valid)
						{
							Cleanup(socket.TransportID);
						}
					}
				}
				else if (signal == 1)
				{
					// Check if there is data to send first
					Dictionary<int, List<byte[]>> sendData = new Dictionary<int, List<byte[]>>();
					lock (m_SendDataSync)
					{
						sendData = new Dictionary<int, List<byte[]>>(m_SendData);
						m_SendData.Clear();
					}

          foreach (KeyValuePair<int, List<byte[]>> kv in sendData)
					{
						EndPoint ep = null;
						lock (m_ClientsSync)
						{
							if (m_Clients.ContainsKey(kv.Key))
							{
								ep = m_Clients[kv.Key];
							}
						}

						if (ep != null)
						{
							lock (ep.TransportSyncRoot)
							{

                bool valid = true;
                try
                {
                  if (kv.Value.Count > 0)
                  {
								  if (ep.SendCompleted)
								  {
									  ep.SendBuffer = kv.Value[0];
									  for (int bufferIndex = 1; bufferIndex < kv.Value.Count; bufferIndex++)
									  {
										  ep.SendBuffers.Add(kv.Value[bufferIndex]);
									  }
									  ep.SendCompleted = false;
                    if (m_UseSSL)
                    {
                      ep.ThrottledStream.BeginWrite(ep.SendBuffer, 0, ep.SendBuffer.Length, BeginWriteCallback, ep);
                    }
                    else
                    {
                      ep.ThrottledSocket.BeginSend(ep.SendBuffer, 0, ep.SendBuffer.Length, SocketFlags.None, BeginSendCallback, ep);
                    }
								  } // if it's not completed then BeginSend is in progress so wait for it to complete and then it will take care of the new data
								  else
								  {
									  ep.SendBuffers.AddRange(kv.Value);
								  }
                  }
                }
                catch (SocketException) 
                {
                  valid = false;
                }
                catch (Exception) 
                {
                  valid = false;
                }

                if (!valid)
                {
                  Cleanup(ep.TransportID);
                }

							}

						}
					}
				}
            }
        }

        private void BeginAcceptCallback(IAsyncResult state)
        {
            Socket client = null;
            try
            {
                try
                {
                    client = m_Listener.EndAccept(state);
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    m_Listener.BeginAccept(BeginAcceptCallback, null);
                }
                IPEndPoint endPoint = (IPEndPoint)client.RemoteEndPoint;

				// 1. Check if this client can be allowed to connect. Add the option of blocking for now
				if (BeforeHandshake != null)
				{
					if (!BeforeHandshake(endPoint.Address))
					{
						client.Close();
						return;
					}
				}

                client.SendBufferSize = SEND_BUFFER_SIZE;
                client.ReceiveBufferSize = RECV_BUFFER_SIZE;

                HandshakeDesc handshake = new HandshakeDesc();
				handshake.RemoteEndPoint = endPoint;
                handshake.ProtocolOptions = m_ProtocolOptions.Get();

                HandshakeTimeoutDesc timeoutDesc = new HandshakeTimeoutDesc();
                timeoutDesc.IP = endPoint.Address;
                timeoutDesc.HandshakeDesc = handshake;

				if (m_UseSSL)
				{
					handshake.UseSSL = true;
					SslStream stream = new DuplexSslStream(new NetworkStream(client, true));

                    try
                    {
                        stream.AuthenticateAsServer(m_X509Certificate2, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    }
                    catch (Exception)
                    {
                        stream.Close();
                        stream.Dispose();
                        if (ClientRejected != null)
                        {
                            ClientRejected(timeoutDesc.IP, RejectReason.SSLAuthenticationFailed);
                        }
                        return;
                    }

					handshake.Stream = stream;

                    try
                    {
                        handshake.Stream.BeginRead(handshake.HandshakeBytes, 0, handshake.HandshakeBytes.Length, EndHandshakeSSL, handshake);
                    }
                    catch (Exception)
                    {
                        handshake.Stream.Close();
                        if (ClientRejected != null)
                        {
                            ClientRejected(timeoutDesc.IP, RejectReason.Aborted);
                        }
                        return;
                    }

                    timeoutDesc.Stream = stream;
                }
                else
                {
				    handshake.UseSSL = false;
	                handshake.Socket = client;

                    try
                    {
                        client.BeginReceive(handshake.HandshakeBytes, 0, handshake.HandshakeBytes.Length, SocketFlags.None, EndHandshake, handshake);
                    }
                    catch (Exception)
                    {
                        client.Close();
                        if (ClientRejected != null)
                        {
                            ClientRejected(timeoutDesc.IP, RejectReason.Aborted);
                        }
                        return;
                    }

                    timeoutDesc.Socket = client;
                }

				// New Socket is connected and waiting for handshake. Setup timeout for this operation
                timeoutDesc.DueTime = DateTime.Now.AddMilliseconds(m_HandshakeTimeout);
                lock (m_HandshakeTimeoutSync)
                {
                    if (m_HandshakeTimeouts.ContainsKey(timeoutDesc.DueTime))
                    {
                        m_HandshakeTimeouts[timeoutDesc.DueTime].Add(timeoutDesc);
                    }
                    else
                    {
                        m_HandshakeTimeouts.Add(timeoutDesc.DueTime, new List<HandshakeTimeoutDesc>(new HandshakeTimeoutDesc[] { timeoutDesc }));
                    }

                    var enumer = m_HandshakeTimeouts.GetEnumerator();
                    if (enumer.MoveNext())
                    {
                        m_HandshakeTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                    }
                }
            }
            catch (Exception)
            {
                if (client != null)
                {
                    client.Close();
                }
            }
        }

        private void EndHandshake(IAsyncResult state)
        {
            HandshakeDesc obj = (HandshakeDesc)state.AsyncState;

            bool valid = true;
            int bytes = 0;
      
            // First communication with client:
            try
            {
                bytes = obj.Socket.EndReceive(state);

                if (bytes == 0)
                {
                    valid = false;
                }

                Interlocked.Add(ref m_BytesReceived, bytes);
            }
            catch (SocketException)
            {
                valid = false;
            }
            catch (Exception)
            {
                valid = false;
            }

			if (!valid)
			{
				if (obj != null)
				{
					if (obj.Socket != null)
					{
						obj.Socket.Close();
					}
				}
                if (ClientRejected != null)
                {
				    ClientRejected(obj.RemoteEndPoint.Address, RejectReason.Aborted);
                }
				return;
			}

			obj.HandshakeOffset += bytes;

            if (obj.HandshakeOffset < obj.HandshakeBytes.Length)
            {
                try
                {
                    obj.Socket.BeginReceive(obj.HandshakeBytes, obj.HandshakeOffset, obj.HandshakeBytes.Length - obj.HandshakeOffset, SocketFlags.None, EndHandshake, obj);
                }
                catch (Exception)
                {
					if (obj != null)
					{
						if (obj.Socket != null)
						{
							obj.Socket.Close();
						}
					}
                    if (ClientRejected != null)
                    {
					    ClientRejected(obj.RemoteEndPoint.Address, RejectReason.Aborted);
                    }
					return;
                }
            }
			else
			{
				if (!CompleteHandshake(obj, obj.HandshakeBytes))
				{
					obj.Socket.Close();
					obj.Socket = null;
				}
			}

        }

		private void EndHandshakeSSL(IAsyncResult state)
        {
            HandshakeDesc obj = (HandshakeDesc)state.AsyncState;
            bool valid = true;
            int bytes = 0;
            // First communication with client:
            try
            {
				bytes = obj.Stream.EndRead(state);

				if (bytes == 0)
				{
					valid = false;
				}

                Interlocked.Add(ref m_BytesReceived, bytes);
            }
            catch (Exception)
            {
                valid = false;
            }

			if (!valid)
			{
				obj.Stream.Close();
                if (ClientRejected != null)
                {
				    ClientRejected(obj.RemoteEndPoint.Address, RejectReason.Aborted);
                }
				return;
			}

			obj.HandshakeOffset += bytes;

            if (obj.HandshakeOffset < obj.HandshakeBytes.Length)
            {
                try
                {
                    obj.Stream.BeginRead(obj.HandshakeBytes, obj.HandshakeOffset, obj.HandshakeBytes.Length - obj.HandshakeOffset, EndHandshakeSSL, obj);
                }
                catch (Exception)
                {
					if (obj != null)
					{
						if (obj.Stream != null)
						{
							obj.Stream.Close();
						}
					}
                    if (ClientRejected != null)
                    {
					    ClientRejected(obj.RemoteEndPoint.Address, RejectReason.Aborted);
                    }
					return;
                }
            }
			else
			{
				if (!CompleteHandshake(obj, obj.HandshakeBytes))
				{
					obj.Stream.Close();
					obj.Stream.Dispose();
					obj.Stream = null;
				}
			}
        }

        private bool CompleteHandshake(HandshakeDesc handshake, byte[] bytes)
        {
			byte[] magic = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
			magic[3] = (byte)((m_MagicNumber1 >> 24) & 0xff);
			magic[2] = (byte)((m_MagicNumber1 >> 16) & 0xff);
			magic[1] = (byte)((m_MagicNumber1 >> 8) & 0xff);
			magic[0] = (byte)(m_MagicNumber1 & 0xff);
			magic[7] = (byte)((m_MagicNumber2 >> 24) & 0xff);
			magic[6] = (byte)((m_MagicNumber2 >> 16) & 0xff);
			magic[5] = (byte)((m_MagicNumber2 >> 8) & 0xff);
			magic[4] = (byte)(m_MagicNumber2 & 0xff);

			uint transportID = 0;

			bool valid = true;
			if ((bytes[0] != magic[0]) || (bytes[1] != magic[1]) || (bytes[2] != magic[2]) || (bytes[3] != magic[3]) || (bytes[4] != magic[4]) || (bytes[5] != magic[5]) || (bytes[6] != magic[6]) || (bytes[7] != magic[7]))
			{
				if (handshake.UseSSL)
				{
					handshake.Stream.Close();
				}
				else
				{
					handshake.Socket.Close();
				}
				handshake.Valid = false;
                if (ClientRejected != null)
                {
				    ClientRejected(handshake.RemoteEndPoint.Address, RejectReason.InvalidMagicNumber);
                }
				return false;
			}

			NodeID nodeId;
			try
			{
				// extract transportID
				transportID = SocketHelper.BytesToUInt32(bytes, 8);

				// Free ID
				nodeId.Result = 0;
				nodeId.FreeUniqueID = 0;
				nodeId.TransportID = 0;

				// Extract Group
				string group = Encoding.ASCII.GetString(bytes, 12, 32);
				string agentGroup = group.TrimEnd(new char[] { '\0' });
				if (agentGroup != m_Group)
				{
					valid = false;
					// The id the peer sent was never reserved here, so the refusal must not free it.
					transportID = 0;
					nodeId.Result = (uint)ErrorCode.ERR_WRONGGROUP;
					handshake.Valid = false;
                    if (ClientRejected != null)
                    {
					    ClientRejected(handshake.RemoteEndPoint.Address, RejectReason.InvalidGroup);
                    }
				}

				if (valid)
				{
					transportID = (uint)ReserveNextFreeTransportId();

					nodeId.TransportID = (int)transportID;
					nodeId.FreeUniqueID = transportID;
					nodeId.Result = (uint)ErrorCode.ERR_OK;
				}

				// Communicate with client
				if (valid)
				{
					bool sendOK = true;
					try
					{
						if (handshake.UseSSL)
						{
							byte[] nodeIdBytes = nodeId.ToBytes();
							handshake.Stream.Write(nodeIdBytes, 0, nodeIdBytes.Length);
							handshake.Stream.Flush();
						}
						else
						{
							if (!SocketHelper.SendAll(handshake.Socket, nodeId.ToBytes()))
							{
								sendOK = false;
							}
							else
							{
								sendOK = true;
							}
						}
					}
					catch (SocketException)
					{
						sendOK = false;
					}
					catch (Exception)
					{
						sendOK = false;
					}

					if (!sendOK)
					{
						valid = false;
					}
				} // if(valid)
			}
			catch (SocketException)
			{
				valid = false;
			}
			catch (Exception)
			{
				valid = false;
			}

			if (valid)
			{
				handshake.Valid = false;
				if((AfterHandshake != null) && (!AfterHandshake((int)transportID, handshake.RemoteEndPoint.Address)))
				{
					valid = false;
				}
			}

			if (valid)
			{
		        if (handshake.UseSSL)
		        {
					handshake.Stream.ReadTimeout = -1;
					handshake.Stream.WriteTimeout = -1;
		        }
		        else
		        {
                    handshake.Socket.ReceiveTimeout = -1;
                    handshake.Socket.SendTimeout = -1;
                }

                EndPoint client = null;
				// The throttle is taken from the master as the slave connects.
				if (handshake.UseSSL)
				{
					client = new EndPoint(handshake.Stream, (int)transportID, handshake.RemoteEndPoint.Address, handshake.ProtocolOptions);
					client.ThrottledStream.ThrottleEnabled = m_ThrotteEnabled;
					client.ThrottledStream.SendBytesPerSecond = m_SendBytesPerSecond;
				}
				else
				{
					client = new EndPoint(handshake.Socket, (int)transportID, handshake.RemoteEndPoint.Address, handshake.ProtocolOptions);
					client.ThrottledSocket.ThrottleEnabled = m_ThrotteEnabled;
					client.ThrottledSocket.SendBytesPerSecond = m_SendBytesPerSecond;
				}

                lock (m_ClientsSync)
                {
                    m_Clients[(int)transportID] = client;
                }

				if (ClientConnected != null)
				{
					ClientConnected((int)transportID, handshake.RemoteEndPoint.Address);
				}

				lock (m_NewSocketsSync)
				{
					m_NewSockets.Add(client);
				}

				m_NewSocketAddedEvent.Set();

				return true;
			}
			else
			{
                lock (m_ClientsSync)
                {
                    m_Clients.Remove((int)transportID);
                }
            
				return false;
			}
        }

        private void BeginSendCallback(IAsyncResult state)
        {
			EndPoint client = (EndPoint)state.AsyncState;

			bool valid = true;
			int bytes = 0;

			try
			{
				lock(client.TransportSyncRoot)
				{
					bytes = client.ThrottledSocket.EndSend(state);

					if (bytes < client.SendBuffer.Length || client.SendBuffers.Count > 0)
					{
						int bufferLength = 0;
						int offset = 0;

						if (bytes < client.SendBuffer.Length)
						{
							bufferLength += client.SendBuffer.Length - bytes;
						}

                        if (client.SendBuffers.Count > 0)
                        {
                            foreach (byte[] buffer in client.SendBuffers)
                            {
                                bufferLength += buffer.Length;
                            }
                        }

                        byte[] sendBuff = new byte[bufferLength];

                        if (bytes < client.SendBuffer.Length)
						{
							int count = client.SendBuffer.Length - bytes;
							Buffer.BlockCopy(client.SendBuffer, bytes, sendBuff, 0, count);
							offset += count;
						}

                        if (client.SendBuffers.Count > 0)
                        {
                            foreach (byte[] buffer in client.SendBuffers)
                            {
    							Buffer.BlockCopy(buffer, 0, sendBuff, offset, buffer.Length);
                                offset += buffer.Length;
                            }
                            client.ClearSendBuffers();
                        }

						client.SendBuffer = sendBuff;
						client.SendCompleted = false;
						client.ThrottledSocket.BeginSend(client.SendBuffer, 0, client.SendBuffer.Length, SocketFlags.None, BeginSendCallback, client);
					}
					else
					{
						client.SendBuffer = null;
						client.SendCompleted = true;
					}
				}
			}
			catch (SocketException)
			{
                valid = false;
			}
			catch (Exception)
			{
                valid = false;
			}

			if (!valid)
			{
				Cleanup(client.TransportID);
			}
        }

        private void BeginWriteCallback(IAsyncResult state)
        {
			EndPoint client = (EndPoint)state.AsyncState;

			bool valid = true;

			try
			{
				lock(client.TransportSyncRoot)
				{
					client.ThrottledStream.EndWrite(state);

					if (client.SendBuffers.Count > 0)
					{
						int bufferLength = 0;
						int offset = 0;

						foreach (byte[] buffer in client.SendBuffers)
						{
							bufferLength += buffer.Length;
						}

						byte[] sendBuff = new byte[bufferLength];

						foreach (byte[] buffer in client.SendBuffers)
						{
							Buffer.BlockCopy(buffer, 0, sendBuff, offset, buffer.Length);
							offset += buffer.Length;
						}
						client.ClearSendBuffers();
						client.SendBuffer = sendBuff;
						client.SendCompleted = false;

						client.ThrottledStream.BeginWrite(client.SendBuffer, 0, client.SendBuffer.Length, BeginWriteCallback, client);
					}
					else
					{
						client.SendBuffer = null;
						client.SendCompleted = true;
					}
				}
			}
			catch (System.IO.IOException)
			{
                valid = false;
			}
			catch (Exception)
			{
                valid = false;
			}

			if (!valid)
			{
				Cleanup(client.TransportID);
			}
        }

        private void BeginReceiveCallback(IAsyncResult state)
        {
			EndPoint client = (EndPoint)state.AsyncState;

			bool valid = true;
			int bytes = 0;
			try
			{
				bytes = client.Socket.EndReceive(state);

				if (bytes == 0)
				{
					valid = false;
				}
				Interlocked.Add(ref m_BytesReceived, bytes);
			}
			catch (SocketException)
			{
				valid = false;
			}
			catch (Exception)
			{
				valid = false;
			}

			if (!valid)
			{
		        Cleanup(client.TransportID);
				return;
			}

			List<Message> items = new List<Message>();
			int processedBytes = 0;
			int neededBytes = 0;

            client.ReceiveBufferSize += bytes;

			MsgHeader header = null;
			InvalidMessageParts invalidParts = InvalidMessageParts.None;

			if (!m_Protocol.ExtractMessages((ushort)client.TransportID,
											client.ReceiveBuffer,
											client.ReceiveBufferSize,
											items,
											client.GetOptions(),
											ref neededBytes,
											ref header,
											ref processedBytes,
											ref invalidParts))
			{
				Cleanup(client.TransportID);
                if (InvalidMessage != null)
                {
					InvalidMessage(client.IP, invalidParts);
                }
                return;
	        }

            int remain = client.ReceiveBufferSize - processedBytes;
            if (processedBytes > 0)
            {
                byte[] temp = new byte[remain];
                Buffer.BlockCopy(client.ReceiveBuffer, processedBytes, temp, 0, remain);
                Buffer.BlockCopy(temp, 0, client.ReceiveBuffer, 0, temp.Length);
                client.ReceiveBufferSize = remain;
            }

            if (remain >= client.ReceiveBuffer.Length)
            {
                int size = client.ReceiveBuffer.Length * 2;
                byte[] newBuffer = new byte[size];
                Buffer.BlockCopy(client.ReceiveBuffer, 0, newBuffer, 0, client.ReceiveBufferSize);
                client.ReceiveBuffer = newBuffer;
            }
            else if (remain == 0 && client.ReceiveBuffer.Length != SEND_BUFFER_SIZE)
            {
                client.ReceiveBuffer = null;
                client.ReceiveBuffer = new byte[SEND_BUFFER_SIZE];
            }

            if (items.Count > 0)
            {
                lock (m_WorkItemsSync)
                {
                    foreach (Message item in items)
                    {
                        m_PendingWorkItems.Enqueue(item);
                        Interlocked.Increment(ref m_NumMsgs);
                    }
                }
                m_WorkItemAddedEvent.Set();
            }

            bool start = false;
            try
            {
                lock (client.TransportSyncRoot)
                {
                    client.Socket.BeginReceive(client.ReceiveBuffer, client.ReceiveBufferSize, client.ReceiveBuffer.Length - client.ReceiveBufferSize, SocketFlags.None, BeginReceiveCallback, client);
                }
                start = true;
            }
            catch (SocketException)
            {
				start = false;
            }
			catch (Exception)
			{
				start = false;
			}

			if (!start)
			{
		        Cleanup(client.TransportID);
			}
        }

        private void BeginReadCallback(IAsyncResult state)
        {
			EndPoint client = (EndPoint)state.AsyncState;

			bool valid = true;
			int bytes = 0;
			try
			{
				bytes = client.Stream.EndRead(state);

				if (bytes == 0)
				{
					valid = false;
				}
				Interlocked.Add(ref m_BytesReceived, bytes);
			}
			catch (System.IO.IOException)
			{
				valid = false;
			}
			catch (Exception)
			{
				valid = false;
			}

			if (!valid)
			{
		        Cleanup(client.TransportID);
				return;
			}                                            

			List<Message> items = new List<Message>();
			int processedBytes = 0;

            client.ReceiveBufferSize += bytes;

			int neededBytes = 0;
			MsgHeader header = null;

			InvalidMessageParts invalidParts = InvalidMessageParts.None;
			if (!m_Protocol.ExtractMessages((ushort)client.TransportID,
											client.ReceiveBuffer,
											client.ReceiveBufferSize,
											items,
											client.GetOptions(),
											ref neededBytes,
											ref header,
											ref processedBytes,
											ref invalidParts))
			{
		        Cleanup(client.TransportID);
                if (InvalidMessage != null)
                {
					InvalidMessage(client.IP, invalidParts);
                }
                return;

	        }

            int remain = client.ReceiveBufferSize - processedBytes;
            if (processedBytes > 0)
            {
                byte[] temp = new byte[remain];
                Buffer.BlockCopy(client.ReceiveBuffer, processedBytes, temp, 0, remain);
                Buffer.BlockCopy(temp, 0, client.ReceiveBuffer, 0, temp.Length);
                client.ReceiveBufferSize = remain;
            }

            if (remain >= client.ReceiveBuffer.Length)
            {
                int size = client.ReceiveBuffer.Length * 2;
                byte[] newBuffer = new byte[size];
                Buffer.BlockCopy(client.ReceiveBuffer, 0, newBuffer, 0, client.ReceiveBufferSize);
                client.ReceiveBuffer = newBuffer;
            }
            else if (remain == 0 && client.ReceiveBuffer.Length != SEND_BUFFER_SIZE)
            {
                client.ReceiveBuffer = null;
                client.ReceiveBuffer = new byte[SEND_BUFFER_SIZE];
            }

            bool start = false;
            try
            {
                client.Stream.BeginRead(client.ReceiveBuffer, client.ReceiveBufferSize, client.ReceiveBuffer.Length - client.ReceiveBufferSize, BeginReadCallback, client);
                start = true;
            }
            catch (System.IO.IOException)
            {
				start = false;
            }
			catch (Exception)
			{
				start = false;
			}

			if (!start)
			{
		        Cleanup(client.TransportID);
			}

            if (items.Count > 0)
            {
                lock (m_WorkItemsSync)
                {
                    foreach (Message item in items)
                    {
                        m_PendingWorkItems.Enqueue(item);
                        Interlocked.Increment(ref m_NumMsgs);
                    }
                }
                m_WorkItemAddedEvent.Set();
            }
        }

        private void Response_Thread(object param)
        {
        }

        private void Worker_Thread(object state)
        {
            Interlocked.Increment(ref m_NumWorkers);
            while (true)
            {
                if (m_WorkItemAddedEvent.WaitOne(Timeout.Infinite, true))
                {
                    Interlocked.Increment(ref m_NumBusyWorkers);

                    bool more = false;
                    List<Message> items = new List<Message>(m_PendingWorkItems.Count);

                    int count;
                    lock (m_WorkItemsSync)
                    {
                        count = m_PendingWorkItems.Count;

                        while (m_PendingWorkItems.Count > 0)
                        {
                            Message msg = m_PendingWorkItems.Dequeue();

                            if (msg.DueTime > DateTime.Now)
                            {
                                items.Add(msg);
                                if (items.Count >= count)
                                {
                                    break;
                                }
                            }
                        }

                        more = m_PendingWorkItems.Count > 0;
                    }
                    if (more)
                    {
                        m_WorkItemAddedEvent.Set();
                    }

                        foreach (Message item in items)
                        {
                            ProcessMessage(item);
                        }
                    Interlocked.Decrement(ref m_NumBusyWorkers);
                }
            }
        }

        private void ProcessMessage(Message msg)
        {
			switch (msg.Type)
			{
				case (byte)MsgType.NODEMSG_DATA_REQUEST:
					{
                        byte[] reply = null;
                        MessageReceivedHandler syncHandler = null;
                        BeginMessageReceivedHandler asyncHandler = null;
	                    MessageHandling msgHandling = m_MessageHandling;
	                    switch (msgHandling)
	                    {
						    case MessageHandling.Synchronous:
							    syncHandler = MessageReceived;
							    break;
						    case MessageHandling.Asynchronous:
							    asyncHandler = BeginMessageReceived;
							    break;
					    }

                        if (syncHandler != null)
                        {
		                    switch (m_ProcessMode)
		                    {
							    case ProcessMode.ThreadPool:
								    {
                                        int userMsg = (int)msg.ID.UserMsg;
                                        int replyMsg = 0;
                                        try
                                        {
                                            reply = MessageReceived(msg.ID.Unique.TransportID, userMsg, ref replyMsg, msg.Data);
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                if (MessageReceivedFailed != null)
                                                {
                                                    MessageReceivedFailed(msg.ID.Unique.TransportID, userMsg, ref replyMsg, msg.Data);
                                                }
                                            }
                                            catch
                                            {
                                                reply = null;
                                            }
                                        }
                                        SendResponse(msg.ID.Unique.TransportID, msg.ID.Unique.MsgSeq, replyMsg, reply);
                                        Interlocked.Increment(ref m_NumTasksDone);
								    }
								    break;
							    case ProcessMode.AsyncCallback:
								    {
									    AsyncProcessStruct procStruct = new AsyncProcessStruct();
									    procStruct.Handler = MessageReceived;
									    procStruct.TransportId = msg.ID.Unique.TransportID;
									    procStruct.UserMsg = (int)msg.ID.UserMsg;
									    procStruct.MsgSeq = (int)msg.ID.Unique.MsgSeq;
									    procStruct.Data = msg.Data;
									    Thread processThread = new Thread(AsyncProcess_Thread);
									    processThread.IsBackground = true;
									    processThread.Start(procStruct);
								    }
								    break;
						    }
                        }
                        else if (asyncHandler != null)
                        {
                            AsyncStateCompleteCallback onComplete = null;
							
                            // Take care of timeout
                            AsyncState asyncState = new AsyncState(this, msg.ID);
                            asyncState.AsyncStateInfo.DueTime = msg.DueTime;
                            WaitingResponse waiting = new WaitingResponse();
                            waiting.ID = msg.ID;
                            waiting.DueTime = msg.DueTime;
                            lock (m_AsyncResponseWaitSync)
                            {
                                m_AsyncResponsesWaiting.Add(asyncState.AsyncStateInfo, waiting);
                            }

                            lock (m_TimeoutSync)
                            {
                                if (m_Timeouts.ContainsKey(waiting.DueTime))
                                {
                                    m_Timeouts[waiting.DueTime].Add(asyncState.AsyncStateInfo);
                                }
                                else
                                {
                                    m_Timeouts.Add(waiting.DueTime, new List<AsyncStateInfo>(new AsyncStateInfo[] { asyncState.AsyncStateInfo }));
                                    var enumer = m_Timeouts.GetEnumerator();
                                    if (enumer.MoveNext())
                                    {
                                        m_TimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                    }
                                    else
                                    {
                                        m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    }
                                }
                            }

                            try
                            {
                                Interlocked.Increment(ref m_NumTasksDone);
                                asyncState.Complete = onComplete ?? new AsyncStateCompleteCallback((r, d) => {
                                    EndMessageReceived(asyncState, r, d); });
                                asyncHandler(asyncState, msg.ID.Unique.TransportID, (int)msg.ID.UserMsg, msg.Data);
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    if (BeginMessageReceivedFailed != null)
                                    {
                                        BeginMessageReceivedFailed(asyncState, msg.ID.Unique.TransportID, (int)msg.ID.UserMsg, msg.Data);
                                    }
                                }
                                catch
                                {
                                    EndMessageReceived(asyncState, Int32.MinValue, new byte[0]);
                                }
                            }
                        }
					}
					break;
				case (byte)MsgType.NODEMSG_DATA_RESPONSE:
					{
                        MsgID msgID = new MsgID();
                        msgID.Unique.MsgSeq = msg.ID.Unique.MsgSeq;
                        msgID.Unique.TransportID = msg.ID.Unique.TransportID;
                        msgID.UserMsg = msg.ID.UserMsg;

                        MsgReply result = new MsgReply();
                        result.msgID = msgID;
                        result.Data = msg.Data;

                        SlaveMsgContext context = null;
                        lock (m_StateSync)
                        {
                            if (m_StateObjects.ContainsKey(msgID.Unique))
                            {
                                context = m_StateObjects[msgID.Unique];
                                m_StateObjects.Remove(msgID.Unique);
                            }
                        }

				        if (context != null)
				        {
                            lock (m_SlaveTimeoutSync)
                            {
                                if (m_SlaveTimeouts.ContainsKey(context.DueTime))
                                {
                                    // Other requests due at the same tick keep their entries.
                                    m_SlaveTimeouts[context.DueTime].Remove(msgID.Unique);
                                    if (m_SlaveTimeouts[context.DueTime].Count == 0)
                                    {
						                m_SlaveTimeouts.Remove(context.DueTime);
                                    }

						            DateTime now = DateTime.Now;
						            var enumer = m_SlaveTimeouts.GetEnumerator();
						            if (enumer.MoveNext())
						            {
                                        m_SlaveTimeoutTimer.Change(Math.Max(0, (int)(enumer.Current.Key - now).TotalMilliseconds), System.Threading.Timeout.Infinite);
						            }
						            else
						            {
                                        m_SlaveTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
						            }
                                }
                            }

					        if (context.AsyncCallback != null)
					        {
                                context.AsyncCallback(context.Sender, context.TransportId, (int)msg.ID.UserMsg, msg.Data, ErrorCode.ERR_OK);
					        }
					        else if (ResponseReceived != null)
					        {
                                ResponseReceived(context.Sender, context.TransportId, (int)result.msgID.UserMsg, result.Data, ErrorCode.ERR_OK);
					        }
				        }
					}
					break;
				case (byte)MsgType.NODEMSG_FILE_BEGIN_REQUEST:
					{
						// FILE_START
						BeginFileStartHandler handler = BeginFileStart;
						if (handler != null)
						{
                            AsyncState asyncState = new AsyncState(this, msg.ID);

                            WaitingResponse waiting = new WaitingResponse();
                            waiting.ID = msg.ID;
                            waiting.DueTime = msg.DueTime;
                            lock (m_AsyncResponseWaitSync)
                            {
                                m_AsyncResponsesWaiting.Add(asyncState.AsyncStateInfo, waiting);
                            }

                            lock (m_TimeoutSync)
                            {
                                if (m_Timeouts.ContainsKey(waiting.DueTime))
                                {
                                    m_Timeouts[waiting.DueTime].Add(asyncState.AsyncStateInfo);
                                }
                                else
                                {
                                    m_Timeouts.Add(waiting.DueTime, new List<AsyncStateInfo>(new AsyncStateInfo[] { asyncState.AsyncStateInfo }));
                                    var enumer = m_Timeouts.GetEnumerator();
                                    if (enumer.MoveNext())
                                    {
                                        m_TimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                    }
                                    else
                                    {
                                        m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    }
                                }
                            }

                            try
                            {
							    Interlocked.Increment(ref m_NumTasksDone);

							    int fileID = Interlocked.Increment(ref m_GlobalFileSeq);
							    asyncState.FileID = fileID;

                                lock (m_FileStateSync)
                                {
                                    FileContext fileContext = new FileContext
                                    {
                                        FileID = fileID,
                                        Sender = this,
                                        TransportID = msg.ID.Unique.TransportID,
                                        DueTime = DateTime.Now.AddMilliseconds(m_FileSendTimeout),
                                    };

                                    if (m_FileStateObjects.ContainsKey(fileID))
                                    {
                                        m_FileStateObjects[fileID] = fileContext;
                                    }
                                    else
                                    {
                                        m_FileStateObjects.Add(fileID, fileContext);
                                    }
                                }

                                lock(m_FileTimeoutSync)
                                {
                                    if (m_FileTimeouts.ContainsKey(waiting.DueTime))
                                    {
                                        m_FileTimeouts[waiting.DueTime].Add(fileID);
                                    }
                                    else
                                    {
                                        m_FileTimeouts.Add(waiting.DueTime, new List<int>(new int[] { fileID }));

                                        var enumer = m_FileTimeouts.GetEnumerator();
                                        if (enumer.MoveNext())
                                        {
                                            m_FileTimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                        }
                                        else
                                        {
                                            m_FileTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                        }
                                    }
                                }

							    handler(asyncState, msg.ID.Unique.TransportID, (int)msg.ID.UserMsg, fileID, msg.Data, ErrorCode.ERR_OK);
                            }
                            catch (Exception)
                            {
                            }
						}
					}
					break;
				case (byte)MsgType.NODEMSG_FILE_PROGRESS_REQUEST:
					{
						// FILE_PROGRESS
						BeginFileProgressHandler handler = BeginFileProgress;
						if (handler != null)
						{
                            AsyncState asyncState = new AsyncState(this, msg.ID);

                            WaitingResponse waiting = new WaitingResponse();
                            waiting.ID = msg.ID;
                            waiting.DueTime = msg.DueTime;
                            lock (m_AsyncResponseWaitSync)
                            {
                                m_AsyncResponsesWaiting.Add(asyncState.AsyncStateInfo, waiting);
                            }

                            lock (m_TimeoutSync)
                            {
                                if (m_Timeouts.ContainsKey(waiting.DueTime))
                                {
                                    m_Timeouts[waiting.DueTime].Add(asyncState.AsyncStateInfo);
                                }
                                else
                                {
                                    m_Timeouts.Add(waiting.DueTime, new List<AsyncStateInfo>(new AsyncStateInfo[] { asyncState.AsyncStateInfo }));
                                    var enumer = m_Timeouts.GetEnumerator();
                                    if (enumer.MoveNext())
                                    {
                                        m_TimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                    }
                                    else
                                    {
                                        m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    }
                                }
                            }

                            try
                            {
							    Interlocked.Increment(ref m_NumTasksDone);

							    int fileID = BitConverter.ToInt32(msg.Data, 0);
							    asyncState.FileID = fileID;

							    int offset = BitConverter.ToInt32(msg.Data, 4);
							    int totalBytes = BitConverter.ToInt32(msg.Data, 8);
							    byte[] fileData = new byte[msg.Data.Length - 12];
							    Array.Copy(msg.Data, 12, fileData, 0, fileData.Length);

                                lock(m_FileTimeoutSync)
                                {
                                    if (m_FileTimeouts.ContainsKey(waiting.DueTime))
                                    {
                                        m_FileTimeouts[waiting.DueTime].Add(fileID);
                                    }
                                    else
                                    {
                                        m_FileTimeouts.Add(waiting.DueTime, new List<int>(new int[] { fileID }));

                                        var enumer = m_FileTimeouts.GetEnumerator();
                                        if (enumer.MoveNext())
                                        {
                                            m_FileTimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                        }
                                        else
                                        {
                                            m_FileTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                        }
                                    }
                                }

                                FileContext fileContext = null;

                                lock(m_FileStateSync)
                                {
                                    if (m_FileStateObjects.ContainsKey(fileID))
                                    {
                                        fileContext = m_FileStateObjects[fileID];
                                        fileContext.DueTime = DateTime.Now.AddMilliseconds(m_FileSendTimeout);
                                    }
                                }

                                if(fileContext != null)
                                {
							        handler(asyncState, msg.ID.Unique.TransportID, fileID, offset, totalBytes, fileData, ErrorCode.ERR_OK);
                                }
                            }
                            catch (Exception)
                            {
                            }

						}
					}
					break;
				case (byte)MsgType.NODEMSG_FILE_END_REQUEST:
					{
						// FILE_END
						BeginFileEndHandler handler = BeginFileEnd;
						if (handler != null)
						{
                            AsyncState asyncState = new AsyncState(this, msg.ID);

                            WaitingResponse waiting = new WaitingResponse();
                            waiting.ID = msg.ID;
                            waiting.DueTime = msg.DueTime;
                            lock (m_AsyncResponseWaitSync)
                            {
                                m_AsyncResponsesWaiting.Add(asyncState.AsyncStateInfo, waiting);
                            }

                            lock (m_TimeoutSync)
                            {
                                if (m_Timeouts.ContainsKey(waiting.DueTime))
                                {
                                    m_Timeouts[waiting.DueTime].Add(asyncState.AsyncStateInfo);
                                }
                                else
                                {
                                    m_Timeouts.Add(waiting.DueTime, new List<AsyncStateInfo>(new AsyncStateInfo[] { asyncState.AsyncStateInfo }));
                                    var enumer = m_Timeouts.GetEnumerator();
                                    if (enumer.MoveNext())
                                    {
                                        m_TimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                                    }
                                    else
                                    {
                                        m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    }
                                }
                            }

                            try
                            {
							    Interlocked.Increment(ref m_NumTasksDone);

							    int fileID = BitConverter.ToInt32(msg.Data, 0);
							    asyncState.FileID = fileID;
							    // The transfer is over, so its file timeout must not fire any more.
							    lock (m_FileStateSync)
							    {
							        m_FileStateObjects.Remove(fileID);
							    }
							    byte[] fileData = new byte[msg.Data.Length - 4];
							    Array.Copy(msg.Data, 4, fileData, 0, fileData.Length);

							    handler(asyncState, msg.ID.Unique.TransportID, fileID, fileData, ErrorCode.ERR_OK);
                            }
                            catch (Exception)
                            {
                            }
						}
					}
					break;
			}
		}

        private void OnHandshakeTimeout(object obj)
        {
            List<HandshakeTimeoutDesc> list = new List<HandshakeTimeoutDesc>();
            
            // Unreference all timeout states that have expired
            lock (m_HandshakeTimeoutSync)
            {
                if (m_HandshakeTimeouts.Count > 0)
                {
                    List<DateTime> remove = new List<DateTime>();
                    foreach (var kv in m_HandshakeTimeouts)
                    {
                        if (kv.Key < DateTime.Now)
                        {
                            list.AddRange(kv.Value);
                            remove.Add(kv.Key);
                        }
                    }

                    {
                        foreach (DateTime date in remove)
                        {
                            m_HandshakeTimeouts.Remove(date);
                        }
                    }
                }
            }

            {
                foreach (HandshakeTimeoutDesc desc in list)
                {
                    if (desc.HandshakeDesc.Valid)
                    {
                        if (desc.Socket != null)
                        {
                            desc.Socket.Close();
                        }
                        if (desc.Stream != null)
                        {
                            desc.Stream.Close();
                        }
                        if (ClientRejected != null)
                        {
                            ClientRejected(desc.IP, RejectReason.Timeout);
                        }
                    }
                }
            }

            // Send hint to time thread to wait for next item
            {
                lock (m_HandshakeTimeoutSync)
                {
                    if (m_HandshakeTimeouts.Count > 0)
                    {
                        var enumer = m_HandshakeTimeouts.GetEnumerator();
                        if (enumer.MoveNext())
                        {
                            m_HandshakeTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                        }
                        else
                        {
                            m_HandshakeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }
                    else
                    {
                        m_HandshakeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }
        }

        private void OnTimeout(object obj)
        {
            List<AsyncStateInfo> list = new List<AsyncStateInfo>();
            
            // Unreference all timeout states that have expired
            lock (m_TimeoutSync)
            {
                List<DateTime> remove = new List<DateTime>();
                foreach (var kv in m_Timeouts)
                {
                    if (kv.Key > DateTime.Now)
                    {
                        break;
                    }

                    remove.Add(kv.Key);

                    foreach (AsyncStateInfo item in kv.Value)
                    {
                        list.Add(item);
                    }
                }

                if (remove.Count > 0)
                {
                    foreach (DateTime date in remove)
                    {
                        m_Timeouts.Remove(date);
                    }
                }

                if (m_Timeouts.Count > 0)
                {
                    var enumer = m_Timeouts.GetEnumerator();
                    if (enumer.MoveNext())
                    {
                        m_TimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                    }
                    else
                    {
                        m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                else
                {
                    m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

            }

            if (list.Count > 0)
            {
                lock(m_AsyncResponseWaitSync)
                {
                    foreach (AsyncStateInfo asyncStateInfo in list)
                    {
                        m_AsyncResponsesWaiting.Remove(asyncStateInfo);
                    }
                }
            }
        }

        private void OnFileTimeout(object obj)
        {
            List<int> list = new List<int>();
            
            // Unreference all timeout states that have expired
            lock (m_FileTimeoutSync)
            {
                List<DateTime> remove = new List<DateTime>();
                foreach (var kv in m_FileTimeouts)
                {
                    if (kv.Key > DateTime.Now)
                    {
                        break;
                    }

                    remove.Add(kv.Key);

                    foreach (int item in kv.Value)
                    {
                        list.Add(item);
                    }
                }

                if (remove.Count > 0)
                {
                    foreach (DateTime date in remove)
                    {
                        m_FileTimeouts.Remove(date);
                    }
                }

                if (m_FileTimeouts.Count > 0)
                {
                    var enumer = m_FileTimeouts.GetEnumerator();
                    if (enumer.MoveNext())
                    {
                        m_FileTimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                    }
                    else
                    {
                        m_FileTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                else
                {
                    m_FileTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            if (list.Count > 0)
            {
                foreach (int fileId in list)
                {
                    FileContext fileContext = null;

                    lock(m_FileStateSync)
                    {
                        if (m_FileStateObjects.ContainsKey(fileId))
                        {
                            if (m_FileStateObjects[fileId].DueTime <= DateTime.Now)
                            {
                                fileContext = m_FileStateObjects[fileId];
                                m_FileStateObjects.Remove(fileId);
                            }
                        }
                    }

                    if (fileContext != null)
                    {
                        if (BeginFileProgress != null)
                        {
                            BeginFileProgress(null, fileContext.TransportID, fileContext.FileID, 0, 0, null, ErrorCode.ERR_TIMEOUT);
                        }
                    }
                }
            }
        }

        private void OnSlaveTimeout(object obj)
        {
            List<MsgUnique> list = new List<MsgUnique>();
            
            // Unreference all timeout states that have expired
            lock (m_SlaveTimeoutSync)
            {
                List<DateTime> remove = new List<DateTime>();
                foreach (var kv in m_SlaveTimeouts)
                {
                    if (kv.Key > DateTime.Now)
                    {
                        break;
                    }

                    remove.Add(kv.Key);

                    foreach (MsgUnique item in kv.Value)
                    {
                        list.Add(item);
                    }
                }

                if (remove.Count > 0)
                {
                    foreach (DateTime date in remove)
                    {
                        m_SlaveTimeouts.Remove(date);
                    }
                }

                if (m_SlaveTimeouts.Count > 0)
                {
                    var enumer = m_SlaveTimeouts.GetEnumerator();
                    if (enumer.MoveNext())
                    {
                        m_SlaveTimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                    }
                    else
                    {
                        m_SlaveTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                else
                {
                    m_SlaveTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            // In case of handler timeout   
            {
                // Handle timeout event for all expired msgs
                if (list.Count > 0)
                {
                    List<SlaveMsgContext> contexts = null;
                    lock (m_StateSync)
                    {
                        SlaveMsgContext context = null;
                        contexts = new List<SlaveMsgContext>();

                        foreach (MsgUnique msgUnique in list)
                        {
                            if (m_StateObjects.ContainsKey(msgUnique))
                            {
    							context = m_StateObjects[msgUnique];
                                m_StateObjects.Remove(msgUnique);
                                if (context.AsyncCallback != null)
                                {
                                    contexts.Add(context);
                                }
    						}
                        }
                    }

                    if (contexts != null && contexts.Count > 0)
                    {
						foreach (SlaveMsgContext context in contexts)
						{
							context.AsyncCallback(context.Sender, context.TransportId, (int)context.UserMsg, null, ErrorCode.ERR_TIMEOUT);
						}
                    }
                }


            }
        }

        private void AsyncProcess_Thread(object state)
        {
	  	    AsyncProcessStruct pStruct = (AsyncProcessStruct)state;
			byte[] reply = null;
			int userMsg = pStruct.UserMsg;
			int replyMsg = 0;
			try
			{
				reply = pStruct.Handler(pStruct.TransportId, userMsg, ref replyMsg, pStruct.Data);
			}
			catch
			{
				try
				{
					if (MessageReceivedFailed != null)
					{
						MessageReceivedFailed(pStruct.TransportId, userMsg, ref replyMsg, pStruct.Data);
					}
				}
				catch
				{
					reply = null;
				}
			}
            SendResponse(pStruct.TransportId, (uint)pStruct.MsgSeq, replyMsg, reply);
            Interlocked.Increment(ref m_NumTasksDone);
        }

        public ErrorCode EndMessageReceived(AsyncState state, byte[] data)
        {
            return EndMessageReceived(state, 0, data);
        }

        public ErrorCode EndMessageReceived(AsyncState state, int replyUserMsg, byte[] data)
        {
            MsgID msgId = new MsgID();
            bool canceled = false;

            lock (m_AsyncResponseWaitSync)
            {
                if (m_AsyncResponsesWaiting.ContainsKey(state.AsyncStateInfo))
                {
                    WaitingResponse info = m_AsyncResponsesWaiting[state.AsyncStateInfo];
                    if (info.DueTime > DateTime.Now)
                    {
                        msgId = info.ID;
                        msgId.UserMsg = (uint)replyUserMsg;
                        m_AsyncResponsesWaiting.Remove(state.AsyncStateInfo);

                        canceled = true;
                    }
                }
            }

            lock (m_TimeoutSync)
            {
                if (m_Timeouts.ContainsKey(state.AsyncStateInfo.DueTime))
                {
                    m_Timeouts[state.AsyncStateInfo.DueTime].Remove(state.AsyncStateInfo);
                    if (m_Timeouts[state.AsyncStateInfo.DueTime].Count == 0)
                    {
                        m_Timeouts.Remove(state.AsyncStateInfo.DueTime);
                        var enumer = m_Timeouts.GetEnumerator();
                        if (enumer.MoveNext())
                        {
                            m_TimeoutTimer.Change(System.Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                        }
                        else
                        {
                            m_TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }
                }
            }

            if (!canceled)
            {
                return ErrorCode.ERR_OK;
            }

            return SendResponse(msgId.Unique.TransportID, msgId.Unique.MsgSeq, replyUserMsg, data);
        }

        public void EndFileProgress(AsyncState state, int offset, int totalSize, byte[] data)
        {
            MsgID msgId = new MsgID();
            bool canceled = false;

            lock (m_AsyncResponseWaitSync)
            {
                if (m_AsyncResponsesWaiting.ContainsKey(state.AsyncStateInfo))
                {
                    WaitingResponse info = m_AsyncResponsesWaiting[state.AsyncStateInfo];
                    if (info.DueTime > DateTime.Now)
                    {
                        msgId = info.ID;
                        msgId.UserMsg = 0;
                        m_AsyncResponsesWaiting.Remove(state.AsyncStateInfo);
                        canceled = true;
                    }
                }
            }
            if (canceled)
            {
                byte[] buffer = new byte[data.Length + 12];

                byte[] bytes = BitConverter.GetBytes(state.FileID);
                Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
                bytes = BitConverter.GetBytes(offset);
                Buffer.BlockCopy(bytes, 0, buffer, 4, bytes.Length);
                bytes = BitConverter.GetBytes(totalSize);
                Buffer.BlockCopy(bytes, 0, buffer, 8, bytes.Length);
                Buffer.BlockCopy(data, 0, buffer, 12, data.Length);

                SendResponse(msgId.Unique.TransportID, msgId.Unique.MsgSeq, 0, buffer);
            }
        }

        public void EndFileStart(AsyncState state, int offset, int totalSize, byte[] data)
        {
            MsgID msgId = new MsgID();
            bool canceled = false;

            lock (m_AsyncResponseWaitSync)
            {
                if (m_AsyncResponsesWaiting.ContainsKey(state.AsyncStateInfo))
                {
                    WaitingResponse info = m_AsyncResponsesWaiting[state.AsyncStateInfo];
                    if (info.DueTime > DateTime.Now)
                    {
                        msgId = info.ID;
                        msgId.UserMsg = 0;
                        m_AsyncResponsesWaiting.Remove(state.AsyncStateInfo);
                        canceled = true;
                    }
                }
            }

            if (canceled)
            {
                byte[] buffer = new byte[data.Length + 12];

                byte[] bytes = BitConverter.GetBytes(state.FileID);
                Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
                bytes = BitConverter.GetBytes(offset);
                Buffer.BlockCopy(bytes, 0, buffer, 4, bytes.Length);
                bytes = BitConverter.GetBytes(totalSize);
                Buffer.BlockCopy(bytes, 0, buffer, 8, bytes.Length);
                Buffer.BlockCopy(data, 0, buffer, 12, data.Length);

                SendResponse(msgId.Unique.TransportID, msgId.Unique.MsgSeq, 0, buffer);
            }
        }

        public void EndFileEnd(AsyncState state, byte[] data)
        {
            MsgID msgId = new MsgID();
            bool canceled = false;

            lock (m_AsyncResponseWaitSync)
            {
                if (m_AsyncResponsesWaiting.ContainsKey(state.AsyncStateInfo))
                {
                    WaitingResponse info = m_AsyncResponsesWaiting[state.AsyncStateInfo];
                    if (info.DueTime > DateTime.Now)
                    {
                        msgId = info.ID;
                        msgId.UserMsg = 0;
                        m_AsyncResponsesWaiting.Remove(state.AsyncStateInfo);
                        canceled = true;
                    }
                }
            }

            if (canceled)
            {
                byte[] buffer = new byte[data.Length + 4];

                byte[] bytes = BitConverter.GetBytes(state.FileID);
                Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
                Buffer.BlockCopy(data, 0, buffer, 4, data.Length);

                SendResponse(msgId.Unique.TransportID, msgId.Unique.MsgSeq, 0, buffer);
            }
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, ref ErrorCode result)
        {
            return SendMsg(transportId, msg, data, 0, ref result);
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, ref int replyMsg, ref ErrorCode result)
        {
            replyMsg = 0;
            return SendMsg(transportId, msg, data, 0, ref replyMsg, ref result);
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref ErrorCode result)
        {
            int replyMsg = 0;
            return SendMsg(transportId, msg, data, timeout, ref replyMsg, ref result);
        }

        public byte[] SendMsg(int transportId, int msg, byte[] data, int timeout, ref int replyMsg, ref ErrorCode result)
        {
            EndPoint c = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    c = m_Clients[transportId];
                }
            }

            if (c == null)
            {
                result = ErrorCode.ERR_INVALIDARG;
                return null;
            }

            MsgSynchronizer syncObject = new MsgSynchronizer();
            syncObject.CompletionEvent = new ManualResetEvent(false);
            
            replyMsg = 0;
            byte[] tmpData = null;

            MsgID msgId = new MsgID();

            try
            {
                ErrorCode sendResult = SendMsgAsync(syncObject, transportId, msg, data, timeout, Callback_ResponseAsyncHandler, ref msgId);

                if (sendResult != ErrorCode.ERR_OK)
                {
                    result = sendResult;
                }
                else
                {
                    if (syncObject.CompletionEvent.WaitOne(Timeout.Infinite, true))
                    {
                        result = syncObject.Result;
                        tmpData = syncObject.Data;
                        replyMsg = syncObject.ReplyMsg;
                    }
                }
            }
            catch (Exception)
            {
                result = ErrorCode.ERR_SYSTEMERROR;
                tmpData = null;
            }
            finally
            {
                lock (syncObject.SyncRoot)
                {
                    if (syncObject.CompletionEvent != null)
                    {
                        syncObject.CompletionEvent.Close();
                    }
                    syncObject.CompletionEvent = null;
                }
            }
            return tmpData;
        }

        private void Callback_ResponseAsyncHandler(object receiver, int transportId, int msg, byte[] data, ErrorCode result)
        {
            MsgSynchronizer s = (MsgSynchronizer)receiver;
            s.Data = data;
            s.Result = result;
            s.ReplyMsg = msg;
            lock (s.SyncRoot)
            {
                if (s.CompletionEvent != null)
                {
                    s.CompletionEvent.Set();
                }
            }
        }
        
        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, transportId, msg, data, MSG_TIMEOUT, null, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, transportId, msg, data, Math.Min(timeout, MSG_MAX_TIMEOUT), null, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, ResponseReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, transportId, msg, data, MSG_TIMEOUT, asyncCallback, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, int transportId, int msg, byte[] data, int timeout, ResponseReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            return SendMsgAsync(sender, MsgType.NODEMSG_DATA_REQUEST, transportId, msg, data, timeout, asyncCallback, ref pmsgID);
        }

        public ErrorCode SendMsgAsync(object sender, MsgType msgType, int transportId, int msg, byte[] data, int timeout, ResponseReceivedHandler asyncCallback, ref MsgID pmsgID)
        {
            EndPoint client = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    client = m_Clients[transportId];
                }
            }

            if (client == null)
            {
                return ErrorCode.ERR_INVALIDARG;
            }

			timeout = Math.Min(timeout, MSG_MAX_TIMEOUT);
            
            if (timeout <= 0)
            {
                timeout = MSG_MAX_TIMEOUT;
            }

            uint msgSeq = (uint)NextMsgSeq();

			byte[] buf = m_Protocol.ComposeMessage((byte)msgType, msg, data, client.GetOptions(), timeout, (ushort)transportId, msgSeq);

            MsgID msgId = new MsgID();
            msgId.UserMsg = (uint)msg;
            msgId.Unique.MsgSeq = msgSeq;
            msgId.Unique.TransportID = (ushort)transportId;

            pmsgID = msgId;

            SlaveMsgContext context = new SlaveMsgContext();
            context.Sender = sender;
            context.Owner = this;
            context.UserMsg = (uint)msg;
            context.TransportId = transportId;
            if (timeout > 0)
            {
                context.DueTime = DateTime.Now.AddMilliseconds(timeout - 14);
            }
            else
            {
                context.DueTime = DateTime.Now.AddMilliseconds(MSG_MAX_TIMEOUT);
            }
            context.AsyncCallback = asyncCallback;

            lock (m_StateSync)
            {
                m_StateObjects.Add(msgId.Unique, context);
            }

            lock(m_SlaveTimeoutSync)
            {
                if (m_SlaveTimeouts.ContainsKey(context.DueTime))
                {
                    m_SlaveTimeouts[context.DueTime].Add(msgId.Unique);
                }
                else
                {
                    m_SlaveTimeouts.Add(context.DueTime, new List<MsgUnique>(new MsgUnique[] { msgId.Unique }));
                }

                var enumer = m_SlaveTimeouts.GetEnumerator();
                if (enumer.MoveNext())
                {
                    m_SlaveTimeoutTimer.Change(Math.Max(14, (int)(enumer.Current.Key - DateTime.Now).TotalMilliseconds), System.Threading.Timeout.Infinite);
                }
                else
                {
                    m_SlaveTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            try
            {
                if (m_AsyncSend)
                {
                    lock (client.TransportSyncRoot)
                    {
                        if (client.SendCompleted)
                        {
                            client.SendBuffer = buf;
                            client.SendCompleted = false;
                            if (m_UseSSL)
                            {
                                client.ThrottledStream.BeginWrite(client.SendBuffer, 0, client.SendBuffer.Length, BeginWriteCallback, client);
                            }
                            else
                            {
                                client.ThrottledSocket.BeginSend(client.SendBuffer, 0, client.SendBuffer.Length, SocketFlags.None, BeginSendCallback, client);
                            }
                        }
                        else
                        {
							int oldSize = 0;

							foreach (byte[] buffer in client.SendBuffers)
							{
								oldSize += buffer.Length;
							}

							if ((oldSize + buf.Length) > m_SendBuffThreshold)
							{
								return OnSendBufferOverflow(transportId);
							}

							client.SendBuffers.Add(buf);
						}
                    }
                }
                else
                {
                    lock (client.TransportSyncRoot)
                    {
                        if (m_UseSSL)
                        {
                            client.Stream.Write(buf, 0, buf.Length);
                            client.Stream.Flush();
                        }
                        else
                        {
                            SocketHelper.SendAll(client.Socket, buf);
                        }
                    }
                }

                Interlocked.Add(ref m_BytesSent, buf.Length);
            }
            catch (SocketException)
            {
                Cleanup(transportId);
                return ErrorCode.ERR_NOTCONNECTED;
            }
			catch(System.IO.IOException)
			{
                Cleanup(transportId);
                return ErrorCode.ERR_NOTCONNECTED;
			}
            catch (Exception)
            {
                Cleanup(transportId);
                return ErrorCode.ERR_NOTCONNECTED;
            }
            return ErrorCode.ERR_OK;
        }

        private ErrorCode SendToTransport(int transportId, byte[] bytes)
        {
			EndPoint c = null;
			lock (m_ClientsSync)
			{
    			if (m_Clients.ContainsKey(transportId))
				{
					c = m_Clients[transportId];
				}
			}

			if (c == null)
			{
				return ErrorCode.ERR_INVALIDARG;
			}

            lock (c.TransportSyncRoot)
            {
                bool valid = true;

                try
                {
                    if (c.SendCompleted)
                    {
                        c.SendBuffer = bytes;
                        c.SendCompleted = false;
                        if (m_UseSSL)
                        {
                            c.ThrottledStream.BeginWrite(c.SendBuffer, 0, c.SendBuffer.Length, BeginWriteCallback, c);
                        }
                        else
                        {
                            c.ThrottledSocket.BeginSend(c.SendBuffer, 0, c.SendBuffer.Length, SocketFlags.None, BeginSendCallback, c);
                        }
                    }
                    else
                    {
						int sendSize = 0;

						foreach (byte[] buffer in c.SendBuffers)
						{
							sendSize += buffer.Length;
						}

						if ((sendSize + bytes.Length) > m_SendBuffThreshold)
						{
							return OnSendBufferOverflow(transportId);
						}

                        c.SendBuffers.Add(bytes);
                    }
                }
                catch (SocketException)
                {
                    valid = false;
                }
                catch (Exception)
                {
                    valid = false;
                }

                if (!valid)
                {
                    Cleanup(c.TransportID);
                    return ErrorCode.ERR_NOTCONNECTED;
                }
            }

            return ErrorCode.ERR_OK;
        }

        /// <summary>
        /// Raises SendBufferOverflow; a handler that sets disconnectClient has the slave dropped.
        /// </summary>
        private ErrorCode OnSendBufferOverflow(int transportId)
        {
            bool disconnectClient = false;
            if (SendBufferOverflow != null)
            {
                SendBufferOverflow(transportId, ref disconnectClient);
            }

            if (disconnectClient)
            {
                Cleanup(transportId);
            }

            return ErrorCode.ERR_NOBUFFERSPACE;
        }

        public int[] Transports
        {
            get
            {
                lock (m_ClientsSync)
                {
                    int[] result = new int[m_Clients.Keys.Count];
                    m_Clients.Keys.CopyTo(result, 0);
                    return result;
                }
            }
        }

        public bool MayBlock(int transportId)
        {
            EndPoint c = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    c = m_Clients[transportId];
                }
            }
            if (c != null)
            {
                lock (c.TransportSyncRoot)
                {
                    return !c.SendCompleted;
                }
            }
            else
            {
                return false;
            }
        }

        public bool ContainsClient(int transportId)
        {
            EndPoint c = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    c = m_Clients[transportId];
                }
            }
            return c != null;
        }

        private ErrorCode SendResponse(int transportId, uint msgSeq, int replyMsg, byte[] data)
        {
            MsgID msgId = new MsgID();
            msgId.Unique.TransportID = (ushort)transportId;
            msgId.UserMsg = (uint)replyMsg;
            msgId.Unique.MsgSeq = msgSeq;

            EndPoint c = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    c = m_Clients[transportId];
                }
            }

            if (c == null)
            {
                return ErrorCode.ERR_INVALIDARG;
            }

            return PostMsg(msgId, data, MsgType.NODEMSG_DATA_RESPONSE, c.GetOptions());
        }

        public ErrorCode BroadcastMsg(int userMsg, byte[] data)
        {
            int[] keys = null;
            lock (m_ClientsSync)
            {
                keys = new int[m_Clients.Count];
                m_Clients.Keys.CopyTo(keys, 0);
            }

            if (keys != null && keys.Length > 0)
            {
                foreach (int transportId in keys)
                {
                    PostMsg(transportId, userMsg, data, MsgType.NODEMSG_DATA_MESSAGE);
                }
            }
            return ErrorCode.ERR_OK;
        }

        public ErrorCode PostMsg(int transportId, int userMsg, byte[] data)
        {
            return PostMsg(transportId, userMsg, data, MsgType.NODEMSG_DATA_MESSAGE);
        }

        public ErrorCode PostMsg(int transportId, int userMsg, byte[] data, MsgType msgType)
        {
            EndPoint clnt = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    clnt = m_Clients[transportId];
                }
            }

            if (clnt == null)
            {
                return ErrorCode.ERR_INVALIDARG;
            }

            MsgID msgId = new MsgID();

            msgId.UserMsg = (uint)userMsg;
            msgId.Unique.MsgSeq = (uint)NextMsgSeq();
            msgId.Unique.TransportID = (ushort)transportId;

            return PostMsg(msgId, data, msgType, clnt.GetOptions());
        }

        private ErrorCode PostMsg(MsgID msgId, byte[] data, MsgType msgType, ProtocolOptions options)
        {
			byte[] r = m_Protocol.ComposeMessage((byte)msgType, (int)msgId.UserMsg, data, options, 0, msgId.Unique.TransportID, msgId.Unique.MsgSeq);

            bool valid = false;

            try
            {
                if (m_AsyncSend)
                {
                    return SendToTransport(msgId.Unique.TransportID, r);
                }
                else
                {
                    EndPoint client = null;

                    lock(m_ClientsSync)
                    {
                        if (m_Clients.ContainsKey(msgId.Unique.TransportID))
                        {
                            client = m_Clients[msgId.Unique.TransportID];
                        }
                    }

                    if (client != null)
                    {
                        lock (client.TransportSyncRoot)
                        {
		                    if (!m_UseSSL)
						    {
            	                SocketHelper.SendAll(client.Socket, r);
		                    }
		                    else
		                    {
			                    client.Stream.Write(r, 0, r.Length);
			                    client.Stream.Flush();
		                    }
        	            }
                    }
                }

                Interlocked.Add(ref m_BytesSent, r.Length);
                valid = true;
            }
            catch (System.IO.IOException)
            {
                valid = false;
            }
            catch (SocketException)
            {
                valid = false;
            }
            catch (Exception)
            {
                valid = false;
            }

            if (!valid)
            {
                Cleanup(msgId.Unique.TransportID);
                return ErrorCode.ERR_NOTCONNECTED;
            }

            return ErrorCode.ERR_OK;
        }

        public void Disconnect(int transportId)
        {
            EndPoint client = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    client = m_Clients[transportId];
                }
            }
            if (client != null)
            {
                client.Disconnect();
            }
        }

        private void Cleanup(int transportId)
        {
            bool needRemove = false;

            EndPoint client = null;
            lock (m_ClientsSync)
            {
                if (m_Clients.ContainsKey(transportId))
                {
                    client = m_Clients[transportId];

                    if (client != null)
                    {
                        needRemove = true;
                    }
                }
            }

			if (client != null)
			{
				client.Cleanup();
			}

            lock (m_WorkItemsSync)
            {
                Queue<Message> newQueue = new Queue<Message>();

                int count = 0;
                while (m_PendingWorkItems.Count > 0)
                {
                    Message msg = m_PendingWorkItems.Dequeue();
                    if (msg.ID.Unique.TransportID != transportId)
                    {
                        newQueue.Enqueue(msg);
                    }
                    else
                    {
                        count++;
                    }
                }
                m_PendingWorkItems = newQueue;
            }

            lock (m_StateSync)
            {
                // Remove states waiting for response
                List<MsgUnique> removes = new List<MsgUnique>();
                foreach (KeyValuePair<MsgUnique, SlaveMsgContext> kv in m_StateObjects)
                {
                    if (kv.Key.TransportID == transportId)
                    {
                        removes.Add(kv.Key);
                    }
                }

                foreach (MsgUnique key in removes)
                {
                    SlaveMsgContext context = null;
                    if (m_StateObjects.ContainsKey(key))
                    {
						context = m_StateObjects[key];
						if (context.AsyncCallback != null)
						{
							try
							{
	                            context.AsyncCallback(context.Sender, context.TransportId, (int)context.UserMsg, null, ErrorCode.ERR_NOTCONNECTED);
							}
							catch
							{
							}
						}
					}
                    m_StateObjects.Remove(key);
                }
            }

            if (needRemove)
            {
                if (ClientDisconnected != null)
                {
                    try
                    {
                        ClientDisconnected(transportId);
                    }
                    catch
                    {
                    }
                }
            }

            lock (m_ClientsSync)
            {
                m_Clients.Remove(transportId);
            }
        }

		public bool ThrotteEnabled
		{
			get { return m_ThrotteEnabled; }
			set { m_ThrotteEnabled = value; }
		}

		public int SendBytesPerSecond
		{
			get { return m_SendBytesPerSecond; }
			set { m_SendBytesPerSecond = value; }
		}

      public class AsyncProcessStruct
      {
        public int TransportId;
        public int UserMsg;
        public int MsgSeq;
        public byte[] Data;
        public MessageReceivedHandler Handler;
      }

      public class AsyncState
      {
        private AsyncStateInfo m_AsyncStateInfo;
        private object m_UserObject;
        private int m_FileID;
        public AsyncStateCompleteCallback Complete;

        public AsyncStateInfo AsyncStateInfo
        {
          get { return m_AsyncStateInfo; }
        }

        public object UserObject
        {
          get { return m_UserObject; }
          set { m_UserObject = value; }
        }

        public int FileID
        {
          get { return m_FileID; }
          set { m_FileID = value; }
        }

        internal AsyncState(MasterServer owner, MsgID msgId)
        {
          m_AsyncStateInfo = new AsyncStateInfo(owner, msgId);
        }
      }

      public class AsyncStateInfo
      {
        private MasterServer m_Owner;
        internal MsgID m_MsgId;
        private DateTime m_DueTime = DateTime.MinValue;

        internal AsyncStateInfo(MasterServer owner, MsgID msgId)
        {
          m_Owner = owner;
          m_MsgId = new MsgID();
          m_MsgId.Unique.MsgSeq = msgId.Unique.MsgSeq;
          m_MsgId.Unique.TransportID = msgId.Unique.TransportID;
          m_MsgId.UserMsg = msgId.UserMsg;
        }

        public DateTime DueTime
        {
          get { return m_DueTime; }
          set { m_DueTime = value; }
        }

        public MsgID MsgId
        {
          get { return m_MsgId; }
          set { m_MsgId = value; }
        }

        public override string ToString()
        {
          return string.Format("T={0}, S={1}, M={2}", m_MsgId.Unique.TransportID, m_MsgId.Unique.MsgSeq, m_MsgId.UserMsg);
        }
      }

      public class SlaveMsgContext
      {
        public object Sender;
        public DateTime DueTime;
        public ManualResetEvent CompletionEvent;
        public ResponseReceivedHandler AsyncCallback;
        public object Owner;
        public uint UserMsg;
        public int TransportId;
      }

      public delegate bool AfterHandshakeHandler(int transportId, IPAddress clientIP);
      public delegate void AsyncStateCompleteCallback(int replyUserMsg, byte[] data);
      public delegate bool BeforeHandshakeandler(IPAddress clientIP);
      public delegate void BeginFileEndHandler(AsyncState state, int transportId, int fileId, byte[] data, ErrorCode result);
      public delegate void BeginFileProgressHandler(AsyncState state, int transportId, int fileId, int offset, int dataSize, byte[] data, ErrorCode result);
      public delegate void BeginFileStartHandler(AsyncState state, int transportId, int userMsg, int fileId, byte[] data, ErrorCode result);
      public delegate void BeginMessageReceivedFailedHandler(AsyncState state, int transportId, int userMsg, byte[] data);
      public delegate void BeginMessageReceivedHandler(AsyncState state, int transportId, int userMsg, byte[] data);
      public delegate void ClientConnectedHandler(int transportId, IPAddress clientIP);
      public delegate void ClientDisconnectedHandler(int transportId);
      public delegate void ClientRejectedHandler(IPAddress clientIP, RejectReason reason);
      public delegate void InvalidMessageHandler(IPAddress clientIP, InvalidMessageParts invalidMessageParts);
      public delegate void MessageReceivedFailedHandler(int transportId, int userMsg, ref int replyMsg, byte[] data);
      public delegate byte[] MessageReceivedHandler(int transportId, int userMsg, ref int replyMsg, byte[] data);
      public delegate void ResponseReceivedHandler(object state, int transportId, int msg, byte[] data, ErrorCode result);
      public delegate void SendBufferOverflowHandler(int transportId, ref bool disconnectClient);
    }
}
