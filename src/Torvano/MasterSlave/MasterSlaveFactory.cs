using Torvano.Master;
using Torvano.Slave;
using Slave.Structs;
using Torvano.MasterSlave.Statistics;
using Torvano.MasterSlave;

namespace Torvano.MasterSlave
{
    /// <summary>
    /// Every factory method attaches the protocol returned by ProtocolFactory.GetProtocol(), so
    /// masters and slaves built here agree on framing.
    /// </summary>
    public static class MasterSlaveFactory
    {
        /// <summary>
        /// Group name the overloads without a group argument are expected to use; it must match on
        /// both sides, otherwise a slave is rejected with ERR_WRONGGROUP.
        /// </summary>
        public const string DEFAULT_GROUP = "g_DefaultGroup";
        public static IMasterServer CreateMaster()
        {
            return new MasterServer()
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster( string group )
        {
            return new MasterServer(group)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster( string group, ProcessMode processMode, MessageHandling messageHandling)
        {
            return new MasterServer(group, processMode, messageHandling)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster(string group, MessageHandling messageHandling)
        {
            return new MasterServer(group, messageHandling)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster(string group, ProcessMode processMode)
        {
            return new MasterServer(group, processMode)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster(ProcessMode processMode, MessageHandling messageHandling)
        {
            return new MasterServer(processMode, messageHandling)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster(MessageHandling messageHandling)
        {
            return new MasterServer(messageHandling)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static IMasterServer CreateMaster(ProcessMode processMode)
        {
            return new MasterServer(processMode)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static ISlaveClient CreateSlave()
        {
            return new Torvano.Slave.SlaveClient()
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static ISlaveClient CreateSlave( string group )
        {
            return new Torvano.Slave.SlaveClient(group)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        /// <summary>
        /// Passes a null task pool explicitly to pick the three-argument constructor.
        /// </summary>
        public static ISlaveClient CreateSlave(string group, MessageHandling messageHandling)
        {
            return new Torvano.Slave.SlaveClient(group, messageHandling, null)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static ISlaveClient CreateSlave(string group, MessageHandling messageHandling, TaskPool taskPool)
        {
            return new Torvano.Slave.SlaveClient(group, messageHandling, taskPool)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }
       
        public static ISlaveClient CreateSlave( string group, TaskPool taskPool )
        {
            return new Torvano.Slave.SlaveClient( group, taskPool )
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static ISlaveClient CreateSlave(MessageHandling messageHandling)
        {
            return new Torvano.Slave.SlaveClient(messageHandling, null)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }

        public static ISlaveClient CreateSlave(MessageHandling messageHandling, TaskPool taskPool)
        {
            return new Torvano.Slave.SlaveClient(messageHandling, taskPool)
            {
                Protocol = ProtocolFactory.GetProtocol()
            };
        }


        /// <summary>
        /// Wraps a normal master in a decorator that reports to the shared MasterCounter of the
        /// StatisticsCollector singleton. All such masters add to the same counter.
        /// </summary>
        public static IMasterServer CreateMasterWithStatistics( string group )
        {
            return new MasterServerStatisticsDecorator(
                new MasterServer(group)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().MasterCounter);
        }

        /// <summary>
        /// Creates master server with statistics collection.
        /// </summary>
        /// <param name="group">Group of servers.</param>
        /// <param name="processMode">Message process mode, either use thread pool or callbacks.</param>
        /// <param name="messageHandling">Message handling mode, either synchronously or asynchronously.</param>
        /// <returns></returns>
        public static IMasterServer CreateMasterWithStatistics( string group, ProcessMode processMode, MessageHandling messageHandling)
        {
            return new MasterServerStatisticsDecorator(
                new MasterServer(group, processMode, messageHandling)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().MasterCounter);
        }

        /// <summary>
        /// Creates master server with statistics collection.
        /// </summary>
        /// <param name="group">Group of servers.</param>
        /// <param name="messageHandling">Message handling mode, either synchronously or asynchronously.</param>
        /// <returns></returns>
        public static IMasterServer CreateMasterWithStatistics( string group, MessageHandling messageHandling )
        {
            return new MasterServerStatisticsDecorator(
                new MasterServer( group, messageHandling )
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().MasterCounter );
        }


        /// <summary>
        /// Creates master server with statistics collection.
        /// </summary>
        /// <returns></returns>
        public static IMasterServer CreateMasterWithStatistics()
        {
            return new MasterServerStatisticsDecorator(
                new MasterServer()
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().MasterCounter );
        }

        /// <summary>
        /// Creates slave client with statistics collection.
        /// </summary>
        /// <returns></returns>
        public static ISlaveClient CreateSlaveWithStatistics()
        {
            // All slaves built with statistics share the single SlaveCounter, so figures are
            // summed over every instance.
            return new SlaveClientStatisticsDecorator(
                new SlaveClient()
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().SlaveCounter );
        }

        public static ISlaveClient CreateSlaveWithStatistics(string group)
        {
            return new SlaveClientStatisticsDecorator(
                new SlaveClient(group)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().SlaveCounter);
        }

        public static ISlaveClient CreateSlaveWithStatistics(string group, TaskPool taskPool)
        {
            return new SlaveClientStatisticsDecorator(
                new SlaveClient(group, taskPool)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().SlaveCounter);
        }

        public static ISlaveClient CreateSlaveWithStatistics(string group, MessageHandling messageHandling)
        {
            return new SlaveClientStatisticsDecorator(
                new SlaveClient(group, messageHandling, null)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().SlaveCounter);
        }

        public static ISlaveClient CreateSlaveWithStatistics(string group, MessageHandling messageHandling, TaskPool taskPool)
        {
            return new SlaveClientStatisticsDecorator(
                new SlaveClient(group, messageHandling, taskPool)
                {
                    Protocol = ProtocolFactory.GetProtocol()
                },
                StatisticsCollector.Instance().SlaveCounter);
        }

        /// <summary>
        /// These counters come from a process-wide singleton; values accumulate across all
        /// decorated instances.
        /// </summary>
        public static IStatisticsCounter GetGlobalCounter()
        {
            return StatisticsCollector.Instance().GlobalCounter;
        }

        public static IStatisticsCounter GetMasterCounter()
        {
            return StatisticsCollector.Instance().MasterCounter;
        }

        public static IStatisticsCounter GetSlaveCounter()
        {
            return StatisticsCollector.Instance().SlaveCounter;
        }
    }
}
