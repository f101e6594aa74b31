/*
 * Routes each OHLC result for a subscription to the dispatcher, one result at a time under a lock.
 * An error becomes a status message and stops the handling, bars are dispatched, and an empty
 * batch only posts a timestamp. A warning or a completed series is reported last.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Ohlc;

public class OhlcReceiver : IDataAccessLayer.OHLC.IOhlcReceiver
{
    private readonly IDataDispatcher _dataDispatcher;
    private readonly IRequestCollection _requestCollection;
    private object _ohlcReceiverLock;

    public OhlcReceiver(IDataDispatcher dataDispatcher, IRequestCollection requestCollection)
    {
        _dataDispatcher = dataDispatcher;
        _requestCollection = requestCollection;
        _ohlcReceiverLock = new object();
    }

    public void OhlcMessageReceived(IDataAccessLayer.OHLC.OhlcDataResult result)
    {
        lock (_ohlcReceiverLock)
        {
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, "Server error: " + result.ErrorMessage);
                return;
            }

            // An empty batch does not return here, so the warning and series-complete checks still
            // follow.
            if (result.Elements == null || result.Elements.Count == 0)
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, "Last update: " + DateTime.Now.ToString());
            }
            else
            {
                _dataDispatcher.NewOhlcData(result);
            }

            // Returning on a warning skips the series-complete message for this result.
            if (!string.IsNullOrEmpty(result.Warning))
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, result.Warning);
                return;
            }

            if (_requestCollection.IsOhlcSeriesComplete(result.SubscriptionId))
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, "Series complete");
            }
        }
    }

    public void SubscriptionStatus(Guid subscriptionGuid, string message)
    {
        _dataDispatcher.MessageForRequest(subscriptionGuid, message);
    }
}
