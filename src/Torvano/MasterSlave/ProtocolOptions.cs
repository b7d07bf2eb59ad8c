using System;
using Slave.Structs;

namespace Torvano.MasterSlave
{
    public class ProtocolOptions
    {
        private Object m_SyncRoot = new Object();
        /// <summary>
        /// Returns a new instance holding a snapshot of the four option fields, read under the lock
        /// so the copy never mixes values from a concurrent Set.
        /// </summary>
        public ProtocolOptions Get()
        {
            ProtocolOptions retVal = new ProtocolOptions();

            lock (m_SyncRoot)
            {
                retVal.UseCRC = this.UseCRC;
                retVal.CompressionType = this.CompressionType;
                retVal.CompressionMode = this.CompressionMode;
                retVal.CompressionThreshold = this.CompressionThreshold;
            }

            return retVal;
        }

        /// <summary>
        /// Copies all four fields from options under the same lock used by Get, so readers see
        /// either the old or the new set as a whole.
        /// </summary>
        public void Set(ProtocolOptions options)
        {
            lock (m_SyncRoot)
            {
                this.UseCRC = options.UseCRC;
                this.CompressionType = options.CompressionType;
                this.CompressionMode = options.CompressionMode;
                this.CompressionThreshold = options.CompressionThreshold;
            }

        }



        public bool UseCRC;
        public CompressionType CompressionType;

        /// <summary>
        /// Defaults apply to every new instance, including the copy Get builds before filling it.
        /// </summary>
        public CompressionModes CompressionMode = CompressionModes.Auto;
        public int CompressionThreshold = 1024;

    }
}
