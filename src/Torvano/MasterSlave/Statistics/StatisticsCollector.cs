using Torvano.MasterSlave;

namespace Torvano.MasterSlave.Statistics
{
    /// <summary>
    /// Process-wide holder of the global counters, reached only through Instance().
    /// </summary>
    internal class StatisticsCollector
    {
        private static StatisticsCollector m_Instance;

        private readonly CompositeStatisticsCounter m_GlobalCounter = new CompositeStatisticsCounter();

        internal StatisticsCounter MasterCounter
        {
            get { return m_GlobalCounter.MasterStatisticsCounter; }
        }

        internal StatisticsCounter SlaveCounter
        {
            get { return m_GlobalCounter.SlaveStatisticsCounter; }
        }

        public IStatisticsCounter GlobalCounter
        {
            get { return m_GlobalCounter; }
        }

        private StatisticsCollector(){}

        /// <summary>
        /// Created lazily without a lock, so concurrent first calls may briefly build two instances
        /// and only one is kept.
        /// </summary>
        internal static StatisticsCollector Instance()
        {
            if (m_Instance == null)
            {
                m_Instance = new StatisticsCollector();
            }

            return m_Instance;
        }
    }
}
