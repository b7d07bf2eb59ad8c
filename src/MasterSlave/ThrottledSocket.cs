#region Using directives
using System;
using System.Net.Sockets;
using System.Threading;

using Slave.Structs;
#endregion


namespace MasterSlave
{
	/// <summary>
	/// A Socket implementation supporting throttling.
	/// </summary>
	public class ThrottledSocket
	{
		#region Constants
		
		private const int THROTTLE_PULSE_INTERVAL = 1000;
		
		#endregion // Constants
		
		#region Data Members
		
		private Socket m_Socket;
		private DateTime m_LastSendTime = DateTime.MinValue;
		private int m_SendBytesPerSecond = 1024 * 1024;
		private Timer m_ThrottleTimer;
		private ThrottleDescriptor m_Throttle = new ThrottleDescriptor();
		private DateTime m_LastPulseTime = DateTime.MinValue;
		private Exception m_LastException;
		private bool m_ThrottleEnabled = false;
		private int m_LastPulseBytes = 0;
		private object m_SockSync = new object();
		
		#endregion // Data Members
		
		#region Public Properties

		/// <summary>
		/// Indicates whether the send throttle is enabled.
		/// </summary>
		public bool ThrottleEnabled
		{
			get { return m_ThrottleEnabled; }
			set { m_ThrottleEnabled = value; }
		}

		/// <summary>
		/// Sets the total allowed bytes that can be sent in one second.
		/// </summary>
		public int SendBytesPerSecond
		{
			get
			{
				return m_SendBytesPerSecond;
			}
			set
			{
				// A zero limit would make every throttled send zero bytes.
				if (value <= 0)
				{
					throw new ArgumentException("Send bandwidth limit must be greater than 0");
				}
				
				m_SendBytesPerSecond = value;
			}
		}
		
		/// <summary>
		/// Returns the underlying socket.
		/// </summary>
		public Socket Socket
		{
			get { return m_Socket; }
		}

		#endregion // Public Properties
		
		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="socket">The underlying socket where data is sent or received.</param>
		public ThrottledSocket(Socket socket)
		{
			m_Socket = socket;
		}

		#endregion // Constructors

		#region Callbacks

		/// <summary>
		/// Starts a new pulse from the timer. Unlike the stream version, the chunk is sized by the
		/// time since the last pulse: 1500 ms at 1000 bytes per second allows 1501 bytes. The +1
		/// keeps this above zero whenever the limit is at least 1000.
		/// </summary>
		private void ThrottleCallback(object state)
		{
			TimeSpan interval = DateTime.Now - m_LastPulseTime;
			int ms = (int)(interval.TotalMilliseconds) + 1;
			int totalBytes = GetSizeFromMS(ms);
			m_LastPulseTime = DateTime.Now;
			m_LastSendTime = DateTime.Now;
			m_LastPulseBytes = 0;
			lock (m_SockSync)
			{
				if (m_Socket != null)
				{
			m_Socket.BeginSend(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset,
					Math.Min(totalBytes,
					   m_Throttle.BufferSize - m_Throttle.Offset),
						SocketFlags.None, new AsyncCallback(IntermediateSendCallback), state);
				}
			}
		}
		
		private int GetSizeFromMS(int ms)
		{
			return (int)(((double) ms / 1000) * m_SendBytesPerSecond);
		}

		/// <summary>
		/// Handles the callback for an exceeded throttling.
		/// </summary>
		/// <param name="state"></param>
		private void IntermediateSendCallback(IAsyncResult state)
		{
			int sentBytes = 0;
			
			try
			{
				sentBytes = m_Throttle.Socket.EndSend(state);
				// If zero bytes are sent, the send counts as finished and the offset is reset, so
				// EndSend reports 0.
				if (sentBytes == 0)
				{
					m_LastException = null;
			    m_Throttle.Offset = 0;
					if (m_ThrottleTimer != null)
						m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);
					m_Throttle.Callback(state);	
				}
				else
				{
					m_Throttle.Offset += sentBytes;
					m_Throttle.LastDate = DateTime.Now;
					m_LastPulseBytes += sentBytes;
					if (m_Throttle.Offset >= m_Throttle.BufferSize)
					{
						if (m_ThrottleTimer != null)
							m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);
							m_LastException = null;
							// The caller's callback receives this chunk's IAsyncResult, with the
							// original state.
							m_Throttle.Callback(state);
					}
							else
					{
						Schedule();
					}
				}
			}
			catch (Exception exception)
			{
				if (m_ThrottleTimer != null)
					m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);
				m_LastException = exception;
				m_Throttle.Callback(state);
			}
		}

		#endregion // Callbacks
		
		#region Socket specific methods
		
		public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return m_Socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
		}
		
		public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, out SocketError errorCode, AsyncCallback callback, object state)
		{
			return m_Socket.BeginReceive(buffer, offset, size, socketFlags, out errorCode, callback, state);
		}

		public int EndReceive(IAsyncResult asyncResult)
		{
			return m_Socket.EndReceive(asyncResult);
		}
		
		public int EndReceive(IAsyncResult asyncResult, out SocketError errorCode)
		{
			return m_Socket.EndReceive(asyncResult, out errorCode);
		}

		/// <summary>
		/// With the throttle off this passes the call straight through. With it on, the flags the
		/// caller gave are not used; chunks always use SocketFlags.None.
		/// </summary>
		public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			if (m_ThrottleEnabled == false)
			{
				return m_Socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
			}
			else
			{
				m_Throttle.Socket = m_Socket;
				m_Throttle.Buffer = buffer;
				m_Throttle.BufferOffset = offset;
				m_Throttle.BufferSize = size;
				m_Throttle.BytesPerSecond = this.m_SendBytesPerSecond;
				m_Throttle.Callback = callback;
				m_Throttle.StartDate = DateTime.Now;
				m_Throttle.LastDate = m_Throttle.StartDate;
				m_Throttle.Offset = 0;
				m_Throttle.State = state;
				return Schedule();
			}
		}
		
		public IAsyncResult Schedule()
		{
			// Because the timer has some small timing errors over time
				// we need to check the elapsed time and cumulated total bytes

			// if we're past pulse interval boundary (probably throttle timer missed the pulse)
				if (m_LastPulseTime.AddMilliseconds(THROTTLE_PULSE_INTERVAL) < DateTime.Now)
			{
				// reset the all the 'last pulse' variables
				m_LastPulseBytes = 0;
						m_LastPulseTime = m_LastSendTime = DateTime.Now;

				// start another throttled write to the socket.
				return m_Socket.BeginSend(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset,
					Math.Min(m_SendBytesPerSecond,
					   m_Throttle.BufferSize - m_Throttle.Offset),
						SocketFlags.None, new AsyncCallback(IntermediateSendCallback), m_Throttle.State);
			}
					else
					{
						// if we've written more bytes in this pulse than our total bytes/second
						if (m_LastPulseBytes >= m_SendBytesPerSecond)
						{
							// let the timer callback restart the throttled send after pulse interval expires.
							if (m_ThrottleTimer != null)
								m_ThrottleTimer.Dispose();
							m_ThrottleTimer = new Timer(new TimerCallback(ThrottleCallback), m_Throttle.State, THROTTLE_PULSE_INTERVAL, Timeout.Infinite);	
						}
						else
						{
					// otherwise write out another segment, limited to what is left of this pulse's allowance
							m_LastSendTime = DateTime.Now;
					return m_Socket.BeginSend(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset,
						Math.Min(m_SendBytesPerSecond - m_LastPulseBytes,
								   m_Throttle.BufferSize - m_Throttle.Offset),
							SocketFlags.None, new AsyncCallback(IntermediateSendCallback), m_Throttle.State);
				}
			}
		   // Null means the send waits for the timer; completion comes only through the callback.
		   return null;
		}
		
		public int EndSend(IAsyncResult asyncResult)
		{
			if (m_ThrottleEnabled == false)
			{
				return m_Socket.EndSend(asyncResult);
			}
			else
			{
				if (m_LastException != null)
				{
					Exception exception = m_LastException;
					m_LastException = null;
					throw exception;	
				}
				// Offset equals the total bytes sent, or 0 after a zero-byte send.
				return m_Throttle.Offset;
			}			
		}

		
		public void Close()
		{
			lock (m_SockSync)
			{
				if (m_ThrottleTimer != null)
					m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);		
				if (m_Socket != null)
				{
					m_Socket.Close();
					// Clearing the field makes a later ThrottleCallback skip sending, because it
					// checks for null under the same lock.
					m_Socket = null;
				}
			}
		}
		
		public int ReceiveBufferSize
		{
			get { return m_Socket.ReceiveBufferSize; }
			set { m_Socket.ReceiveBufferSize = value; }
		}
		
		public int SendBufferSize
		{
			get { return m_Socket.SendBufferSize; }
			set { m_Socket.SendBufferSize = value; }
		}
		
		public int ReceiveTimeout
		{
			get { return m_Socket.ReceiveTimeout; }
			set { m_Socket.ReceiveTimeout = value; }
		}
		
		public int SendTimeout
		{
			get { return m_Socket.SendTimeout; }
			set { m_Socket.SendTimeout = value; }
		}
		#endregion // Socket specific methods
	}
}
