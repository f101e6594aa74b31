/*
 * Filters trade results under a lock before handing them to the dispatcher along with the
 * subscription's request entity. Results for unknown subscriptions and batches older than the
 * subscription's last modified time are dropped silently, before any error check. Removal messages
 * are marked and sent through the same path.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Trade;

public class TradeReceiver : IDataAccessLayer.Trade.ITradeReceiver
{
    private readonly IDataDispatcher _dataDispatcher;
    private readonly IRequestCollection _requestCollection;
    private readonly object _tradeReceiverLock;

    public TradeReceiver(IDataDispatcher dataDispatcher, IRequestCollection requestCollection)
    {
        _dataDispatcher = dataDispatcher;
        _requestCollection = requestCollection;
        _tradeReceiverLock = new object();
    }

    public void TradeMessageReceived(IDataAccessLayer.Trade.TradeDataResult result)
    {
        lock (_tradeReceiverLock)
        {
            var requestParam = _requestCollection.GetTradeRequest(result.SubscriptionId);
            if (requestParam == null)
            {
                return;
            }

            // A batch is stale when its latest modification time is earlier than the entity's
            // LastModifiedTime; an equal time still passes.
            if (result.LatestModifiedTimeInElements < requestParam.LastModifiedTime)
            {
                return;
            }

            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, "Server error: " + result.ErrorMessage);
                return;
            }

            if (result.Elements == null || result.Elements.Count == 0)
            {
                _dataDispatcher.MessageForRequest(result.SubscriptionId, "Last update: " + DateTime.Now.ToString());
                return;
            }

            _dataDispatcher.NewTradeData(requestParam, result);
        }
    }

    public void SubscriptionStatus(Guid subscriptionGuid, string message)
    {
        _dataDispatcher.MessageForRequest(subscriptionGuid, message);
    }

    public void TradeRemovedMessageReceived(IDataAccessLayer.Trade.TradeDataResult tradeDataResult)
    {
        // Every element gets status R, which TradeMapper reads as a removal. Null Elements are
        // skipped here and are then handled as an empty batch.
        tradeDataResult.Elements?.ForEach(element => element.TradeStatus = "R");
        TradeMessageReceived(tradeDataResult);
    }

}
