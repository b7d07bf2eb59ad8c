
/*
 * Holds the state for an asynchronous slave message. AsyncSlaveState pairs a caller-settable user
 * object with an AsyncSlaveStateInfo, which records the owning SlaveClient and the message's
 * transport, sequence and user-message identifiers. AsyncCallbackDesc groups a received message's
 * fields with the handler that will process it.
 */
namespace Torvano.Slave
{
    public class AsyncSlaveState
    {
        AsyncSlaveStateInfo m_AsyncStateInfo;
        public AsyncSlaveStateInfo AsyncStateInfo
        {
            get { return this.m_AsyncStateInfo; }
        }
  
        object m_UserObject;
        public object UserObject
        {
            get { return this.m_UserObject; }
            set { this.m_UserObject = value; }
        }

        /// <summary>
        /// Internal, so only this assembly creates states, and the info is fixed at construction.
        /// </summary>
        internal AsyncSlaveState(SlaveClient owner, global::Slave.Structs.MsgID msgId)
        {
            this.m_AsyncStateInfo = new AsyncSlaveStateInfo(owner, msgId);
        }


    }

    public class AsyncSlaveStateInfo
    {
        SlaveClient m_Owner;
        internal global::Slave.Structs.MsgID m_MsgId;
        internal AsyncSlaveStateInfo(SlaveClient owner, global::Slave.Structs.MsgID msgId)
        {
            this.m_Owner = owner;
            // Builds a fresh MsgID and copies the three identifiers into it, rather than keeping
            // the argument.
            this.m_MsgId = new global::Slave.Structs.MsgID();
            this.m_MsgId.Unique.MsgSeq = msgId.Unique.MsgSeq;
            this.m_MsgId.Unique.TransportID = msgId.Unique.TransportID;
            this.m_MsgId.UserMsg = msgId.UserMsg;
        }

        public override string ToString()
        {
            // For example, transport 2, sequence 15 and user message 7 give "T=2, S=15, M=7".
            return string.Format("T={0}, S={1}, M={2}", m_MsgId.Unique.TransportID, m_MsgId.Unique.MsgSeq, m_MsgId.UserMsg);
        }
    }
    public class AsyncCallbackDesc
    {
        public int TransportID;
        public object Sender;
        public int UserMsg;
        public byte[] Data;
        public global::Slave.Structs.ErrorCode Result;
        public Torvano.MasterSlave.TaskPool.MessageReceivedHandler Callback;
    }
}
