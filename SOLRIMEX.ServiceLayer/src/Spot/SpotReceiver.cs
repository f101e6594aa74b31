/*
 * Routes spot results to the dispatcher under a lock, one at a time. Errors and empty batches only
 * post a status message and return, so the series-complete check runs only after real data has
 * been dispatched.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Spot;

public class SpotReceiver : IDataAccessLayer.Spot.ISpotReceiver
{
    private readonly IDataDispatcher _dataDispatcher;
    private readonly IRequestCollection _requestCollection;
    private object _spotReceiverLock;
    public SpotReceiver(IDataDispatcher dataDispatcher, IRequestCollection requestCollection)
    {
        _dataDispatcher = dataDispatcher;
        _requestCollection = requestCollection;
        _spotReceiverLock = new object();
    }

    public void SpotMessageReceived(IDataAccessLayer.Spot.SpotDataResult spotDataResult)
    {
        lock (_spotReceiverLock)
        {
            var subscriptionGuid = spotDataResult.SubscriptionId;

            if (!string.IsNullOrEmpty(spotDataResult.ErrorMessage))
            {
                // Error text is prefixed with Error: here, while the OHLC and trade receivers use
                // Server error:.
                _dataDispatcher.MessageForRequest(subscriptionGuid, "Error: " + spotDataResult.ErrorMessage);
                return;
            }

            if (spotDataResult.Spots == null || spotDataResult.Spots.Count == 0)
            {
                // The timestamp is local time formatted in the current culture.
                _dataDispatcher.MessageForRequest(subscriptionGuid, "Last update: " + DateTime.Now.ToString());
                return;
            }

            _dataDispatcher.NewSpotData(spotDataResult);

            if (_requestCollection.IsSpotSeriesComplete(subscriptionGuid))
            {
                _dataDispatcher.MessageForRequest(subscriptionGuid, "Series complete");
            }
        }
    }

    /// <summary>
    /// Forwards a status message for the subscription straight to the dispatcher without taking the
    /// lock.
    /// </summary>
    public void SubscriptionStatus(Guid subscriptionGuid, string message)
    {
        _dataDispatcher.MessageForRequest(subscriptionGuid, message);
    }
}
