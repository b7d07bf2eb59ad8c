namespace Torvano.MasterSlave.Statistics
{
    /// <summary>
    /// Keeps separate master and slave byte counts and reports their sums as the totals.
    /// </summary>
    internal class CompositeStatisticsCounter : IStatisticsCounter
    {
        private readonly StatisticsCounter m_MasterStatisticsCounter = new StatisticsCounter();
        private readonly StatisticsCounter m_SlaveStatisticsCounter = new StatisticsCounter();

        /// <summary>
        /// The two counters are reset one after another, so a reader in between can see one cleared
        /// and one not.
        /// </summary>
        public void Reset()
        {
            m_SlaveStatisticsCounter.Reset();
            m_MasterStatisticsCounter.Reset();
        }

        public long BytesSent
        {
            get { return m_MasterStatisticsCounter.BytesSent + m_SlaveStatisticsCounter.BytesSent; }
        }

        public long BytesReceived
        {
            get { return m_MasterStatisticsCounter.BytesReceived + m_SlaveStatisticsCounter.BytesReceived; }
        }

        public StatisticsCounter MasterStatisticsCounter
        {
            get { return m_MasterStatisticsCounter; }
        }

        public StatisticsCounter SlaveStatisticsCounter
        {
            get { return m_SlaveStatisticsCounter; }
        }
    }
}
