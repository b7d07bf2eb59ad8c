using System;
using System.Text;
using System.Threading;
using Slave.Structs;
using Xunit;

namespace Torvano.MasterSlave.Tests
{
    public class RequestTests
    {
        static readonly byte[] Ping = Encoding.ASCII.GetBytes("ping");
        static readonly byte[] Pong = Encoding.ASCII.GetBytes("pong");

        /// <summary>Master handler that answers message m with Pong and reply number m + 1.</summary>
        static byte[] MasterPong(int transportId, int userMsg, ref int replyMsg, byte[] data)
        {
            replyMsg = userMsg + 1;
            return Pong;
        }

        static void AssertSlaveGetsPong(ISlaveClient slave)
        {
            ErrorCode result = ErrorCode.ERR_SYSTEMERROR;
            int replyMsg = 0;
            byte[] reply = slave.SendMsg(10, Ping, 5000, ref replyMsg, ref result);
            Assert.Equal(ErrorCode.ERR_OK, result);
            Assert.Equal(11, replyMsg);
            Assert.Equal(Pong, reply);
        }

        [Fact]
        public void SlaveAsks_MasterAnswers()
        {
            TaskPool pool = new TaskPool();
            using (Loopback lb = new Loopback(null, MasterSlaveFactory.CreateSlave(MasterSlaveFactory.DEFAULT_GROUP, pool)))
            {
                byte[] seen = null;
                lb.Master.MessageReceived += (int id, int msg, ref int replyMsg, byte[] data) =>
                {
                    seen = data;
                    return MasterPong(id, msg, ref replyMsg, data);
                };
                Assert.True(lb.Connect());

                AssertSlaveGetsPong(lb.Slave);
                Assert.Equal(Ping, seen);

                ManualResetEvent done = new ManualResetEvent(false);
                object state = null;
                int asyncReply = 0;
                byte[] asyncData = null;
                ErrorCode asyncResult = ErrorCode.ERR_SYSTEMERROR;
                MsgID id2 = new MsgID();
                object sender = new object();
                Assert.Equal(ErrorCode.ERR_OK, lb.Slave.SendMsgAsync(sender, 20, Ping, (s, m, d, r) =>
                {
                    state = s; asyncReply = m; asyncData = d; asyncResult = r;
                    done.Set();
                }, ref id2));

                Assert.True(done.WaitOne(Loopback.Wait));
                Assert.Same(sender, state);
                Assert.Equal(21, asyncReply);
                Assert.Equal(Pong, asyncData);
                Assert.Equal(ErrorCode.ERR_OK, asyncResult);

                // Without a callback the reply is raised on the TaskPool's MessageReceived.
                done.Reset();
                pool.MessageReceived += (s, m, d, r) =>
                {
                    state = s; asyncReply = m;
                    done.Set();
                };
                Assert.Equal(ErrorCode.ERR_OK, lb.Slave.SendMsgAsync(pool, 30, Ping, ref id2));
                Assert.True(done.WaitOne(Loopback.Wait));
                Assert.Same(pool, state);
                Assert.Equal(31, asyncReply);
            }
        }

        [Fact]
        public void MasterAsks_SlaveAnswers()
        {
            using (Loopback lb = new Loopback())
            {
                lb.Slave.MessageReceived += (int msg, ref int answerMsg, byte[] data) =>
                {
                    answerMsg = msg + 1;
                    return Pong;
                };
                Assert.True(lb.Connect());
                int tid = lb.Slave.TransportID;

                ErrorCode result = ErrorCode.ERR_SYSTEMERROR;
                int replyMsg = 0;
                byte[] reply = lb.Master.SendMsg(tid, 30, Ping, 5000, ref replyMsg, ref result);
                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(31, replyMsg);
                Assert.Equal(Pong, reply);

                ManualResetEvent done = new ManualResetEvent(false);
                object state = null;
                int replyTid = 0, asyncReply = 0;
                byte[] asyncData = null;
                ErrorCode asyncResult = ErrorCode.ERR_SYSTEMERROR;
                lb.Master.ResponseReceived += (s, t, m, d, r) =>
                {
                    state = s; replyTid = t; asyncReply = m; asyncData = d; asyncResult = r;
                    done.Set();
                };
                object sender = new object();
                MsgID id2 = new MsgID();
                Assert.Equal(ErrorCode.ERR_OK, lb.Master.SendMsgAsync(sender, tid, 40, Ping, ref id2));

                Assert.True(done.WaitOne(Loopback.Wait));
                Assert.Same(sender, state);
                Assert.Equal(tid, replyTid);
                Assert.Equal(41, asyncReply);
                Assert.Equal(Pong, asyncData);
                Assert.Equal(ErrorCode.ERR_OK, asyncResult);
            }
        }

        [Fact]
        public void MasterPostAndBroadcast_ReachEventReceived()
        {
            using (Loopback lb = new Loopback())
            {
                AutoResetEvent got = new AutoResetEvent(false);
                int lastMsg = 0;
                byte[] lastData = null;
                lb.Slave.EventReceived += (msg, data) => { lastMsg = msg; lastData = data; got.Set(); };
                Assert.True(lb.Connect());

                Assert.Equal(ErrorCode.ERR_OK, lb.Master.PostMsg(lb.Slave.TransportID, 50, Ping));
                Assert.True(got.WaitOne(Loopback.Wait));
                Assert.Equal(50, lastMsg);
                Assert.Equal(Ping, lastData);

                Assert.Equal(ErrorCode.ERR_OK, lb.Master.BroadcastMsg(51, Pong));
                Assert.True(got.WaitOne(Loopback.Wait));
                Assert.Equal(51, lastMsg);
                Assert.Equal(Pong, lastData);
            }
        }

        [Fact]
        public void AsyncCallbackProcessMode_Answers()
        {
            using (Loopback lb = new Loopback(MasterSlaveFactory.CreateMaster(ProcessMode.AsyncCallback)))
            {
                lb.Master.MessageReceived += MasterPong;
                Assert.True(lb.Connect());

                AssertSlaveGetsPong(lb.Slave);
            }
        }

        [Fact]
        public void MasterWithoutAsyncSend_Answers()
        {
            using (Loopback lb = new Loopback())
            {
                lb.Master.AsyncSend = false;
                lb.Master.MessageReceived += MasterPong;
                Assert.True(lb.Connect());

                AssertSlaveGetsPong(lb.Slave);
            }
        }

        [Fact]
        public void NoAnswerInTime_GivesTimeout()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            using (Loopback lb = new Loopback())
            {
                try
                {
                    lb.Master.MessageReceived += (int id, int msg, ref int replyMsg, byte[] data) =>
                    {
                        release.WaitOne(Loopback.Wait);
                        return Pong;
                    };
                    Assert.True(lb.Connect());

                    ErrorCode result = ErrorCode.ERR_OK;
                    byte[] reply = lb.Slave.SendMsg(10, Ping, 300, ref result);

                    Assert.Equal(ErrorCode.ERR_TIMEOUT, result);
                    Assert.Null(reply);
                }
                finally
                {
                    release.Set();
                }
            }
        }

        /// <summary>
        /// Both sides with MessageHandling.Asynchronous: BeginMessageReceived answered later by
        /// EndMessageReceived, and a throwing handler raising BeginMessageReceivedFailed.
        /// </summary>
        [Fact]
        public void AsynchronousHandling_AnswersBothWays()
        {
            using (Loopback lb = new Loopback(MasterSlaveFactory.CreateMaster(MessageHandling.Asynchronous), MasterSlaveFactory.CreateSlave(MessageHandling.Asynchronous)))
            {
                ManualResetEvent failed = new ManualResetEvent(false);
                lb.Master.BeginMessageReceived += (state, id, msg, data) =>
                {
                    if (msg == 13)
                    {
                        throw new InvalidOperationException("handler fails");
                    }
                    ThreadPool.QueueUserWorkItem(o => lb.Master.EndMessageReceived(state, msg + 1, Pong));
                };
                lb.Master.BeginMessageReceivedFailed += (state, id, msg, data) => failed.Set();
                lb.Slave.BeginMessageReceived += (state, msg, data) =>
                {
                    ThreadPool.QueueUserWorkItem(o => lb.Slave.EndMessageReceived(state, msg + 1, Pong));
                };
                Assert.True(lb.Connect());

                AssertSlaveGetsPong(lb.Slave);

                ErrorCode result = ErrorCode.ERR_SYSTEMERROR;
                int replyMsg = 0;
                Assert.Equal(Pong, lb.Master.SendMsg(lb.Slave.TransportID, 30, Ping, 5000, ref replyMsg, ref result));
                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(31, replyMsg);

                MsgID msgId = new MsgID();
                Assert.Equal(ErrorCode.ERR_OK, lb.Slave.SendMsgAsync(null, 13, Ping, ref msgId));
                Assert.True(failed.WaitOne(Loopback.Wait));
            }
        }

        [Fact]
        public void ThrowingHandler_RaisesMessageReceivedFailed()
        {
            using (Loopback lb = new Loopback())
            {
                int failedMsg = 0;
                byte[] failedData = null;
                lb.Master.MessageReceived += (int id, int msg, ref int reply, byte[] data) =>
                {
                    throw new InvalidOperationException("handler fails");
                };
                lb.Master.MessageReceivedFailed += (int id, int msg, ref int reply, byte[] data) =>
                {
                    failedMsg = msg;
                    failedData = data;
                    reply = 99;
                };
                Assert.True(lb.Connect());

                ErrorCode result = ErrorCode.ERR_SYSTEMERROR;
                int replyMsg = 0;
                lb.Slave.SendMsg(10, Ping, 5000, ref replyMsg, ref result);

                Assert.Equal(ErrorCode.ERR_OK, result);
                Assert.Equal(99, replyMsg);
                Assert.Equal(10, failedMsg);
                Assert.Equal(Ping, failedData);
            }
        }
    }
}
