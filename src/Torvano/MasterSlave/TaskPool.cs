using Slave.Structs;
using MasterSlave;
using zlib;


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
		
	}
}
