using System;
using System.IO;
using System.Net.Security;
using System.Threading.Tasks;

namespace Torvano.Master
{
    /// <summary>
    /// An SslStream whose BeginRead does not hold back BeginWrite. Under Mono, SslStream leaves both
    /// to Stream, which runs one of them at a time, so the read the master keeps pending on every
    /// connection stalled each reply until the slave sent again. Reads run on a task of their own
    /// here; writes still go one at a time.
    /// </summary>
    public class DuplexSslStream : SslStream
    {
        public DuplexSslStream(Stream innerStream)
            : base(innerStream, false)
        {
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Task<int> task = Task.Factory.StartNew(s => Read(buffer, offset, count), state, TaskCreationOptions.LongRunning);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }
    }
}
