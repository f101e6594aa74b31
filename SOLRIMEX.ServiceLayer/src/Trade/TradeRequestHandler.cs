/*
 * Registers, updates and cancels trade subscriptions in the same order as the spot handler.
 * Mapping details and the entity are stored in the request collection first, then a status message
 * is posted, then a thread asks the data requester for trades. Unlike the spot handler there is no
 * completion check, so every Subscribe starts a request thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLRIMEX.ServiceLayer.Trade;

public class TradeRequestHandler : ITradeRequestHandler
{
    private readonly JalnoTix.Interfaces.IJalnoTix _jalnoTix;
    private readonly JalnoTix.Interfaces.ITortatiaTracer _tortatiaTracer;
    private readonly IDataDispatcher _dataDispatcher;
    private readonly IRequestCollection _requestCollection;
    private readonly IDataAccessLayer.IRequestTortatiaData _tortatiaDataRequester;

    public TradeRequestHandler(JalnoTix.Interfaces.IJalnoTix jalnoTix, JalnoTix.Interfaces.ITortatiaTracer tortatiaTracer, IDataDispatcher dataDispatcher, IRequestCollection requestCollection, IDataAccessLayer.IRequestTortatiaData tortatiaDataRequester)
    {
        _jalnoTix = jalnoTix;
        _tortatiaTracer = tortatiaTracer;
        _dataDispatcher = dataDispatcher;
        _requestCollection = requestCollection;
        _tortatiaDataRequester = tortatiaDataRequester;
    }

    /// <summary>
    ///     Receives a new trade request and subscribes to it against tortatia
    /// </summary>
    /// <param name="tradeEntity"></param>
    public void Subscribe(TradeEntity tradeEntity)
    {
        // Mapping details must be in place before data is requested, because the trade mapper
        // returns null without them. The symbol is registered as the only symbol.
        _requestCollection.SetMappingDetails(
            tradeEntity.SubscriptionGuid,
            new MappingDetails(
                    new List<string> { tradeEntity.Symbol },
                    tradeEntity.Fields
                )
            );

        _requestCollection.AddOrUpdateTradeSubscription(tradeEntity.SubscriptionGuid, tradeEntity);

        _dataDispatcher.MessageForRequest(tradeEntity.SubscriptionGuid, "Requesting data");

        GetSubscriptionThread(tradeEntity).Start();
    }

    private Thread GetSubscriptionThread(TradeEntity tradeEntity)
    {
        return new Thread(() =>
        {
            _tortatiaTracer.EnterThread("subscribeToTradeDataThread");

            // From and LastModifiedTime are passed together; TradeReceiver also compares incoming
            // batches against the entity's LastModifiedTime.
            _tortatiaDataRequester.SubscribeTrade(tradeEntity.SubscriptionGuid, tradeEntity.Symbol, tradeEntity.Fields, tradeEntity.From, tradeEntity.LastModifiedTime, tradeEntity.DateTo, tradeEntity.SortType);

            _tortatiaTracer.LeaveThread("subscribeToTradeDataThread");
        })
        { Name = "subscribeToTradeDataThread" };
    }

    public void CancelTradeSubscription(Guid subscriptionGuid)
    {
        // The entry is removed before the unsubscribe thread starts, and the method returns
        // without waiting for it.
        _requestCollection.RemoveTradeSubscription(subscriptionGuid);

        // Do the unsub under a separate thread because ReceiveCallback hangs when ClientHub is disposed before ReceiveCallback is completed
        new Thread(() =>
        {
            _tortatiaTracer.EnterThread("unsubscribeToPushTradeDataThread");

            _jalnoTix.Info("Unsubribing Trade push data");

            _tortatiaDataRequester.UnsubscribeTrade(subscriptionGuid);
            
            _tortatiaTracer.LeaveThread("unsubscribeToPushTradeDataThread");
        })
        { Name = "unsubscribeToPushTradeDataThread" }.Start();
    }

    public void UpdateTradeSubscription(TradeEntity tradeRequestParameters)
    {
        // An update removes the old entry and repeats the full Subscribe, so a new request thread
        // is always started.
        _requestCollection.RemoveTradeSubscription(tradeRequestParameters.SubscriptionGuid);
        Subscribe(tradeRequestParameters);
    }
}
