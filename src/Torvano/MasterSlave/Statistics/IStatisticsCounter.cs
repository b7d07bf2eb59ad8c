/*
 * Declares a resettable pair of sent and received byte totals.
 */
namespace Torvano.MasterSlave.Statistics
{
    public interface IStatisticsCounter
    {
        long BytesSent { get; }

        long BytesReceived { get; }

        void Reset();
    }
}
