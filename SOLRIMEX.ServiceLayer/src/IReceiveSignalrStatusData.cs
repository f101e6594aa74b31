/*
 * Contract for a receiver of the SignalR queue count.
 */
namespace SOLRIMEX.ServiceLayer
{
    public interface IReceiveSignalrStatusData
    {
        void NewSignalrQueueCountStatus(int queueCount);
    }
}
