using System;
using System.Collections.Generic;
using System.Threading;
using Slave.Structs;
using MasterSlave;
using Torvano.Slave;


namespace Torvano.MasterSlave
{
	public class TaskPool
	{
		#region MessageReceived
		public event MessageReceivedHandler MessageReceived;
		/// <summary>
		/// Signature for listeners: caller state, message number, payload and result code.
		/// </summary>
		public delegate void MessageReceivedHandler(object state, int msg, byte[] data, ErrorCode result);
		#endregion

		private const int DEFAULT_THREADS = 4;

		private Queue<AsyncCallbackDesc> m_Items = new Queue<AsyncCallbackDesc>();
		private object m_ItemsSync = new object();
		private int m_NumThreads = 0;
		private bool m_Stopped = false;

		/// <summary>
		/// Starts worker threads until numThreads run; several slaves may share one pool, so a
		/// later call with fewer threads starts none.
		/// </summary>
		public void Start(int numThreads)
		{
			lock (m_ItemsSync)
			{
				m_Stopped = false;
				while (m_NumThreads < Math.Max(1, numThreads))
				{
					Thread wrkrThrd = new Thread(Worker_Thread);
					wrkrThrd.IsBackground = true;
					wrkrThrd.Start();
					m_NumThreads++;
				}
			}
		}

		public void Start()
		{
			Start(DEFAULT_THREADS);
		}

		/// <summary>
		/// Lets the workers end once the queue is empty.
		/// </summary>
		public void Stop()
		{
			lock (m_ItemsSync)
			{
				m_Stopped = true;
				Monitor.PulseAll(m_ItemsSync);
			}
		}

		public void Enqueue(AsyncCallbackDesc item)
		{
			lock (m_ItemsSync)
			{
				m_Items.Enqueue(item);
				Monitor.Pulse(m_ItemsSync);
			}
		}

		/// <summary>
		/// Runs each item's Callback with (Sender, UserMsg, Data, Result), or raises MessageReceived
		/// with them when the item has none.
		/// </summary>
		private void Worker_Thread()
		{
			while (true)
			{
				AsyncCallbackDesc item = null;
				lock (m_ItemsSync)
				{
					while (m_Items.Count == 0 && !m_Stopped)
					{
						Monitor.Wait(m_ItemsSync);
					}
					if (m_Items.Count == 0)
					{
						m_NumThreads--;
						return;
					}
					item = m_Items.Dequeue();
				}

				MessageReceivedHandler handler = item.Callback ?? MessageReceived;
				try
				{
					if (handler != null)
					{
						handler(item.Sender, item.UserMsg, item.Data, item.Result);
					}
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
