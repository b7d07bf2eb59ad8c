using System.Threading;
using Slave.Structs;
using Torvano.MasterSlave.Statistics;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    /// <summary>
    /// The counters are process-wide: the tests that use wrappers share this collection, so they
    /// never run beside each other.
    /// </summary>
    [Collection("Statistics")]
    public class StatisticsTests
    {
        [Fact]
        public void WrappersAddUpPayloadBytesAndReset()
        {
            ManualResetEvent eventReceived = new ManualResetEvent(false);
            bool slaveFailed = false;
            using (Loopback net = new Loopback(MasterSlaveFactory.CreateMasterWithStatistics(), MasterSlaveFactory.CreateSlaveWithStatistics()))
            {
                IMasterServer master = net.Master;
                ISlaveClient slave = net.Slave;
                master.MessageReceived += (int transportId, int userMsg, ref int answer, byte[] data) => new byte[20];
                // A handler that answers with no data must not make the slave's wrapper fail.
                slave.MessageReceived += (int userMsg, ref int answer, byte[] data) => null;
                slave.MessageReceivedFailed += (int userMsg, ref int answer, byte[] data) => slaveFailed = true;
                slave.EventReceived += (userMsg, data) => eventReceived.Set();
                Assert.True(net.Connect());
                MasterSlaveFactory.GetGlobalCounter().Reset();

                ErrorCode result = ErrorCode.ERR_NOTHANDLED;
                Assert.Equal(20, slave.SendMsg(1, new byte[10], 5000, ref result).Length);
                Assert.Empty(master.SendMsg(slave.TransportID, 2, new byte[30], 5000, ref result));
                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(ErrorCode.ERR_OK, master.PostMsg(slave.TransportID, 3, new byte[5]));
                Assert.True(eventReceived.WaitOne(5000));

                Assert.False(slaveFailed);
                IStatisticsCounter masterCounter = MasterSlaveFactory.GetMasterCounter();
                IStatisticsCounter slaveCounter = MasterSlaveFactory.GetSlaveCounter();
                Assert.Equal(55, masterCounter.BytesSent);
                Assert.Equal(10, masterCounter.BytesReceived);
                Assert.Equal(10, slaveCounter.BytesSent);
                Assert.Equal(55, slaveCounter.BytesReceived);
                Assert.Equal(65, MasterSlaveFactory.GetGlobalCounter().BytesSent);
                Assert.Equal(65, MasterSlaveFactory.GetGlobalCounter().BytesReceived);

                MasterSlaveFactory.GetGlobalCounter().Reset();
                Assert.Equal(0, masterCounter.BytesSent + slaveCounter.BytesReceived);
            }
        }

        [Fact]
        public void AsynchronousReplyCountsAsSent()
        {
            IMasterServer master = MasterSlaveFactory.CreateMasterWithStatistics(MasterSlaveFactory.DEFAULT_GROUP, MessageHandling.Asynchronous);
            using (Loopback net = new Loopback(master))
            {
                master.BeginMessageReceived += (state, transportId, userMsg, data) => master.EndMessageReceived(state, new byte[20]);
                Assert.True(net.Connect());
                MasterSlaveFactory.GetGlobalCounter().Reset();

                ErrorCode result = ErrorCode.ERR_NOTHANDLED;
                Assert.Equal(20, net.Slave.SendMsg(1, new byte[10], 5000, ref result).Length);

                Assert.Equal(20, MasterSlaveFactory.GetMasterCounter().BytesSent);
                Assert.Equal(10, MasterSlaveFactory.GetMasterCounter().BytesReceived);
            }
        }

        /// <summary>
        /// A file chunk the master hands out counts as sent; a transfer whose start is never
        /// answered reaches the handler as a file timeout (it comes with no data).
        /// </summary>
        [Fact]
        public void FileTransferThroughTheWrapper()
        {
            IMasterServer master = MasterSlaveFactory.CreateMasterWithStatistics();
            byte[] chunk = new byte[1000];
            bool answer = true;
            ManualResetEvent timedOut = new ManualResetEvent(false);
            using (Loopback net = new Loopback(master))
            {
                master.FileSendTimeout = 100;
                master.BeginFileStart += (state, transportId, userMsg, fileId, data, result) =>
                {
                    if (answer)
                    {
                        master.EndFileStart(state, 0, 2 * chunk.Length, chunk);
                    }
                };
                master.BeginFileProgress += (state, transportId, fileId, offset, totalSize, data, result) =>
                {
                    if (state != null)
                    {
                        master.EndFileProgress(state, offset, 2 * chunk.Length, chunk);
                    }
                    else if (result == ErrorCode.ERR_TIMEOUT)
                    {
                        timedOut.Set();
                    }
                };
                master.BeginFileEnd += (state, transportId, fileId, data, result) => master.EndFileEnd(state, new byte[0]);
                Assert.True(net.Connect());
                MasterSlaveFactory.GetGlobalCounter().Reset();

                Assert.Equal(ErrorCode.ERR_OK, net.Slave.GetFile(null, 1, new byte[0], 5000, (state, data, fileId, offset, totalSize, result) => { }));
                Assert.True(MasterSlaveFactory.GetMasterCounter().BytesSent >= chunk.Length + 8);
                Assert.True(MasterSlaveFactory.GetMasterCounter().BytesReceived < chunk.Length);

                answer = false;
                Assert.Equal(ErrorCode.ERR_TIMEOUT, net.Slave.GetFile(null, 1, new byte[0], 300, (state, data, fileId, offset, totalSize, result) => { }));
                Assert.True(timedOut.WaitOne(Loopback.Wait));
            }
        }
    }
}
