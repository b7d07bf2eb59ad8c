namespace Torvano.MasterSlave.Statistics
{
    internal class StatisticsCounter : IStatisticsCounter
    {
        /// <summary>
        /// Uses plain read-modify-write with no lock, so updates from several threads at once can
        /// be lost.
        /// </summary>
        internal void AddSentBytes(long bytesCount)
        {
            m_BytesSent += bytesCount;
        }

        internal void AddReceivedBytes(long bytesCount)
        {
            m_BytesReceived += bytesCount;
        }

        /// <summary>
        /// Clears both totals back to zero.
        /// </summary>
        public void Reset()
        {
            m_BytesReceived = 0;
            m_BytesSent = 0;
        }

        public long BytesSent
        {
            get { return m_BytesSent; }
        }

        public long BytesReceived
        {
            get { return m_BytesReceived; }
        }

        private long m_BytesReceived;
        private long m_BytesSent;

    }
}
