/*
 * Passes each queue count reported by the signalr consumer straight to the dispatcher, which
 * forwards it to the status receiver.
 */
using IDataAccessLayer;

namespace SOLRIMEX.ServiceLayer
{
    public class SignalrConsumerStatusReceiver : ISignalrConsumerStatusReceiver
    {
        private readonly IDataDispatcher _dataDispatcher;

        public SignalrConsumerStatusReceiver(IDataDispatcher dataDispatcher)
        {
            _dataDispatcher = dataDispatcher;
        }

        public void SignalrConsumerQueueCountStatusReceived(int queueCount)
        {
            _dataDispatcher.MessageForRequestOverView(queueCount);
        }
    }
}
