/*
 * Forwards push-connection events from the data access layer to the data dispatcher. A hub
 * disconnect, a request error, a connection error and a reconnection each become one dispatcher
 * call, and the class keeps no state of its own.
 */
using IDataAccessLayer;

namespace SOLRIMEX.ServiceLayer
{
    public class PushDataReceiver : IReceivePushData
    {
        private readonly IDataDispatcher _dataDispatcher;

        public PushDataReceiver(IDataDispatcher dataDispatcher)
        {
            _dataDispatcher = dataDispatcher;
        }
        
        public void DisconnectedFromHub()
        {
            _dataDispatcher.PushDisconnected();
        }

        public void Error(SignalrRequestError error)
        {
            _dataDispatcher.Error(error);
        }

        public void Error(SignalrConnectionError error)
        {
            _dataDispatcher.Error(error);
        }

        public void Reconnected()
        {
            _dataDispatcher.ReconnectedToServer();
        }
    }
}
