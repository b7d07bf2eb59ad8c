#region Using directives
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Slave.Structs;
#endregion


namespace MasterSlave
{
	/// <summary>
	/// A Stream implementation supporting throttling.
	/// </summary>
	public class ThrottledStream : IDisposable
	{
		#region Constants
		
		/// <summary>
		/// Length of one throttle pulse in milliseconds; the byte allowance is counted per pulse,
		/// so pulse and limit together give the rate.
		/// </summary>
		private const int THROTTLE_PULSE_INTERVAL = 1000;
		
		#endregion // Constants
		
		#region Data Members
		
		private Stream m_Stream;
		private DateTime m_LastSendTime = DateTime.MinValue;
		/// <summary>
		/// Default allowance per pulse: 1048576 bytes, so a 3 MB throttled write takes three
		/// pulses.
		/// </summary>
		private int m_SendBytesPerSecond = 1024 * 1024;
		private Timer m_ThrottleTimer;
		private ThrottleDescriptor m_Throttle = new ThrottleDescriptor();
		private DateTime m_LastPulseTime = DateTime.MinValue;
		private Exception m_LastException;
		private bool m_ThrottleEnabled = false;
		private int m_LastPulseBytes = 0;
		private object m_StreamSync = new object();
		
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
				// A zero limit would make each throttled chunk zero bytes long, so the write would
				// never advance.
				if (value <= 0)
				{
					throw new ArgumentException("Write bandwidth limit must be greater than 0");
				}
				
				m_SendBytesPerSecond = value;
			}
		}
		
		/// <summary>
		/// Returns the underlying stream.
		/// </summary>
		public Stream Stream
		{
			get { return m_Stream; }
		}

		#endregion // Public Properties
		
		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stream">The underlying stream where data is sent or received.</param>
		public ThrottledStream(Stream stream)
		{
			m_Stream = stream;
		}

		#endregion // Constructors

		#region Callbacks

		/// <summary>
		/// Timer entry point after a pulse filled its allowance: starts a fresh pulse and sends the
		/// next chunk. The pulse clock is reset before the write starts so that Schedule, called
		/// from the completion, counts this chunk against the new pulse.
		/// </summary>
		private void ThrottleCallback(object state)
		{
			TimeSpan interval = DateTime.Now - m_LastPulseTime;
			// totalBytes is not used here; the chunk is capped by the full per-second limit
			// instead.
			int ms = (int)(interval.TotalMilliseconds) + 1;
			int totalBytes = GetSizeFromMS(ms);
			m_LastPulseTime = DateTime.Now;
			m_LastSendTime = DateTime.Now;
			m_LastPulseBytes = 0;
			// The lock keeps this write from racing Close or Dispose on the same stream.
			lock (m_StreamSync)
			{
				if (m_Stream != null)
				{
					// Chunk is the smaller of one full allowance and what is left: limit 1000 with
					// 2500 bytes left sends 1000.
					int size = Math.Min(m_SendBytesPerSecond, m_Throttle.BufferSize - m_Throttle.Offset);
					m_Throttle.ScheduledSize = size;
					m_Stream.BeginWrite(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset, size, new AsyncCallback(IntermediateSendCallback), state);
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
			try
			{
				m_Throttle.Stream.EndWrite(state);
				m_Throttle.LastDate = DateTime.Now;
				// Stream writes have no partial count, so the whole scheduled size is taken as
				// written.
				m_Throttle.Offset += m_Throttle.ScheduledSize;
				m_LastPulseBytes += m_Throttle.ScheduledSize;
				if (m_Throttle.Offset >= m_Throttle.BufferSize)
				{
					if (m_ThrottleTimer != null)
						m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);
					m_LastException = null;
					// The caller receives the last chunk's IAsyncResult, not the one BeginWrite
					// returned.
					m_Throttle.Callback(state);
				}
				else
				{
					Schedule();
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
		
		#region Stream specific methods
		
		public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
		{
			return m_Stream.BeginRead(buffer, offset, size, callback, state);
		}

		public int EndRead(IAsyncResult asyncResult)
		{
			return m_Stream.EndRead(asyncResult);
		}

		public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
		{
			if (m_ThrottleEnabled == false)
			{
				return m_Stream.BeginWrite(buffer, offset, size, callback, state);
			}
			else
			{
				// Fills the shared descriptor. A second throttled write started before the first
				// completes overwrites this state.
				m_Throttle.Stream = m_Stream;
				m_Throttle.Buffer = buffer;
				m_Throttle.BufferOffset = offset;
				m_Throttle.BufferSize = size;
				m_Throttle.BytesPerSecond = this.m_SendBytesPerSecond;
				m_Throttle.Callback = callback;
				m_Throttle.StartDate = DateTime.Now;
				m_Throttle.LastDate = m_Throttle.StartDate;
				m_Throttle.Offset = 0;
				m_Throttle.State = state;
				// The result may be null when Schedule defers to the timer, so callers must use
				// the callback.
				return Schedule();
			}
		}

		public void Write(byte[] bytes, int offset, int length)
		{
			m_Stream.Write(bytes, offset, length);
		}

		public void Flush()
		{
			m_Stream.Flush();
		}

		/// <summary>
		/// Picks the next step: a fresh pulse if the current one has run out, a timer wait if the
		/// allowance is spent, or another chunk limited to what remains. Returns null only when it
		/// waits on the timer.
		/// </summary>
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

				// start another throttled write to the stream.
			  int size = Math.Min(m_SendBytesPerSecond, m_Throttle.BufferSize - m_Throttle.Offset);
			  m_Throttle.ScheduledSize = size;
				return m_Stream.BeginWrite(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset, size, new AsyncCallback(IntermediateSendCallback), m_Throttle.State);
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
					int size = Math.Min(m_SendBytesPerSecond - m_LastPulseBytes, m_Throttle.BufferSize - m_Throttle.Offset);
					m_Throttle.ScheduledSize = size;
					m_LastSendTime = DateTime.Now;
					return m_Stream.BeginWrite(m_Throttle.Buffer, m_Throttle.BufferOffset + m_Throttle.Offset, size, new AsyncCallback(IntermediateSendCallback), m_Throttle.State);
				}
			}
			return null;
		}

		public void EndWrite(IAsyncResult asyncResult)
		{
			if (m_ThrottleEnabled == false)
			{
				m_Stream.EndWrite(asyncResult);
			}
			else
			{
				// In throttled mode the write already finished before the callback; only a stored
				// failure is rethrown, once, and then cleared.
				if (m_LastException != null)
				{
					Exception exception = m_LastException;
					m_LastException = null;
					throw exception;	
				}
			}
		}

		
		public void Close()
		{
			lock (m_StreamSync)
			{
				if (m_ThrottleTimer != null)
					m_ThrottleTimer.Change(Timeout.Infinite, Timeout.Infinite);
				if (m_Stream != null)
				{
				  m_Stream.Close();
				  // Cleared as in ThrottledSocket: a pulse that a send finishing after Close has
				  // scheduled then skips the write instead of throwing on the timer thread.
				  m_Stream = null;
				}
			}
		}

		public int ReadTimeout
		{
			get { return m_Stream.ReadTimeout; }
			set { m_Stream.ReadTimeout = value; }
		}

		public int WriteTimeout
		{
			get { return m_Stream.WriteTimeout; }
			set { m_Stream.WriteTimeout = value; }
	   }

	   public void Dispose()
		{
		  lock (m_StreamSync)
			{
			  if (m_Stream != null)
			    m_Stream.Dispose();
			}
		}
		#endregion // Stream specific methods
	}
}
