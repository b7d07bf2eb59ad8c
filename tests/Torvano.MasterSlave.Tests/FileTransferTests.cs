using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Slave.Structs;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class FileTransferTests
    {
        private const int CHUNK = 32768;

        private static byte[] Part(byte[] file, int offset)
        {
            byte[] chunk = new byte[Math.Min(CHUNK, file.Length - offset)];
            Buffer.BlockCopy(file, offset, chunk, 0, chunk.Length);
            return chunk;
        }

        [Fact]
        public void SlaveGetsTheFileInChunks()
        {
            byte[] file = new byte[3 * CHUNK + CHUNK / 2];
            new Random(5).NextBytes(file);
            bool ended = false;
            ManualResetEvent timedOut = new ManualResetEvent(false);
            using (Loopback net = new Loopback())
            {
                IMasterServer master = net.Master;
                master.FileSendTimeout = 300;
                master.BeginFileStart += (state, transportId, userMsg, fileId, data, result) => master.EndFileStart(state, 0, file.Length, Part(file, 0));
                master.BeginFileProgress += (state, transportId, fileId, offset, totalSize, data, result) =>
                {
                    if (state != null)
                    {
                        master.EndFileProgress(state, offset, file.Length, Part(file, offset));
                    }
                    else if (result == ErrorCode.ERR_TIMEOUT)
                    {
                        timedOut.Set();
                    }
                };
                master.BeginFileEnd += (state, transportId, fileId, data, result) => { ended = true; master.EndFileEnd(state, new byte[0]); };
                Assert.True(net.Connect());

                MemoryStream received = new MemoryStream();
                List<int> offsets = new List<int>();
                ErrorCode fileResult = net.Slave.GetFile(null, 1, new byte[] { 1 }, 1000, (state, data, fileId, offset, totalSize, result) =>
                {
                    Assert.Equal(ErrorCode.ERR_OK, result);
                    Assert.Equal(file.Length, totalSize);
                    offsets.Add(offset);
                    received.Write(data, 0, data.Length);
                });

                Assert.Equal(ErrorCode.ERR_OK, fileResult);
                Assert.Equal(new[] { 0, CHUNK, 2 * CHUNK, 3 * CHUNK }, offsets);
                Assert.Equal(file, received.ToArray());
                Assert.True(ended);
                // A finished transfer raises no file timeout when the requests' due times pass.
                Assert.False(timedOut.WaitOne(1500));
            }
        }

        [Fact]
        public void GetFileTimesOutWithoutFileHandlers()
        {
            using (Loopback net = new Loopback())
            {
                Assert.True(net.Connect());

                ErrorCode reported = ErrorCode.ERR_OK;
                Stopwatch watch = Stopwatch.StartNew();
                ErrorCode fileResult = net.Slave.GetFile(null, 1, new byte[] { 1 }, 500, (state, data, fileId, offset, totalSize, result) => reported = result);

                Assert.Equal(ErrorCode.ERR_TIMEOUT, fileResult);
                Assert.Equal(ErrorCode.ERR_TIMEOUT, reported);
                Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
            }
        }
    }
}
