/*
 * Registers, updates and cancels spot subscriptions. Subscribe records mapping details and the
 * entity in the request collection before any data is requested, so results arriving for the
 * subscription can be mapped. It then posts a status message and, unless the requested range is
 * already covered, starts a thread that asks the data requester for the series. Cancelling removes
 * the entry at once and unsubscribes on another thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLRIMEX.ServiceLayer.Spot;

public class SpotRequestHandler : ISpotRequestHandler
{
    private readonly JalnoTix.Interfaces.IJalnoTix _jalnoTix;
    private readonly JalnoTix.Interfaces.ITortatiaTracer _tortatiaTracer;
    private readonly IDataDispatcher _dataDispatcher;
    private readonly IRequestCollection _requestCollection;
    private readonly IDataAccessLayer.IRequestTortatiaData _tortatiaDataRequester;

    public SpotRequestHandler(JalnoTix.Interfaces.IJalnoTix jalnoTix, JalnoTix.Interfaces.ITortatiaTracer tortatiaTracer, IDataDispatcher dataDispatcher, IRequestCollection requestCollection, IDataAccessLayer.IRequestTortatiaData tortatiaDataRequester)
    {
        _jalnoTix = jalnoTix;
        _tortatiaTracer = tortatiaTracer;
        _dataDispatcher = dataDispatcher;
        _requestCollection = requestCollection;
        _tortatiaDataRequester = tortatiaDataRequester;
    }

    /// <summary>
    ///     Receives a new spot request and subscribes to it against tortatia if it needs to
    /// </summary>
    /// <param name="spotEntity"></param>
    public void Subscribe(SpotEntity spotEntity)
    {
        _jalnoTix.Debug($"{spotEntity.SubscriptionGuid}: setting mapping details in request collection");
        // The spot name is registered as the single symbol, and the requested fields supply the
        // column positions that the mapper reads.
        _requestCollection.SetMappingDetails(
            spotEntity.SubscriptionGuid,
            new MappingDetails(
                    new List<string> { spotEntity.SpotName },
                    spotEntity.Fields
                )
            );

        _jalnoTix.Debug($"{spotEntity.SubscriptionGuid}: adding spot subscription to request collection");
        _requestCollection.AddOrUpdateSpotSubscription(spotEntity.SubscriptionGuid, spotEntity);

        _jalnoTix.Debug($"{spotEntity.SubscriptionGuid}: setting formula text to Requesting data");
        _dataDispatcher.MessageForRequest(spotEntity.SubscriptionGuid, "Requesting data");

        _jalnoTix.Debug($"{spotEntity.SubscriptionGuid}: checking if series is complete");
        // An already complete series posts Series complete and starts no thread.
        if (!IsSpotSeriesCompleted(spotEntity))
        {
            GetSubscriptionThread(spotEntity).Start();
        }
        else
        {
            _dataDispatcher.MessageForRequest(spotEntity.SubscriptionGuid, "Series complete");
        }
    }

    private Thread GetSubscriptionThread(SpotEntity spotEntity)
    {
        // IsBackground is not set, so this is a foreground thread and a running request keeps the
        // process alive until SubscribeSpot returns.
        return new Thread(() =>
        {
            _tortatiaTracer.EnterThread("subscribeToSpotDataThread");

            _jalnoTix.Debug($"{spotEntity.SubscriptionGuid}: running subscription thread");

            // The start date is LastReceivedDate when it is set and DateFrom otherwise; the other
            // parameters are the same in both calls.
            if (spotEntity.LastReceivedDate != null)
            {
                _tortatiaDataRequester.SubscribeSpot(spotEntity.SubscriptionGuid, spotEntity.SpotName, spotEntity.Fields, spotEntity.LastReceivedDate.Value, spotEntity.DateTo, spotEntity.Denomination, spotEntity.SortType);
            }
            else
            {
                _tortatiaDataRequester.SubscribeSpot(spotEntity.SubscriptionGuid, spotEntity.SpotName, spotEntity.Fields, spotEntity.DateFrom, spotEntity.DateTo, spotEntity.Denomination, spotEntity.SortType);
            }

            _tortatiaTracer.LeaveThread("subscribeToSpotDataThread");
        })
        { Name = "subscribeToSpotDataThread" };
    }

    private bool IsSpotSeriesCompleted(SpotEntity spotRequestParameters)
    {
        // The series is complete only when DateTo is set and LastReceivedDate is on or after it,
        // and a null LastReceivedDate makes the lifted comparison false. For example, a set DateTo
        // with LastReceivedDate equal to it gives true, while a null DateTo gives false whatever
        // was received.
        return spotRequestParameters.DateTo != null && (spotRequestParameters.LastReceivedDate >= spotRequestParameters.DateTo);
    }

    public void CancelSpotSubscription(Guid subscriptionGuid)
    {
        // The entry is removed before the unsubscribe starts, and the method returns without
        // waiting for the unsubscribe to finish.
        _requestCollection.RemoveSpotSubscription(subscriptionGuid);

        // Do the unsub under a separate thread because ReceiveCallback hangs when ClientHub is disposed before ReceiveCallback is completed
        new Thread(() =>
        {
            _tortatiaTracer.EnterThread("unsubscribeToPushSpotDataThread");

            _jalnoTix.Info("Unsubribing Spot push data");

            _tortatiaDataRequester.UnsubscribeSpot(subscriptionGuid);

            _tortatiaTracer.LeaveThread("unsubscribeToPushSpotDataThread");
        }) { Name = "unsubscribeToPushSpotDataThread" }.Start();        
    }

    public void UpdateSpotSubscription(SpotEntity spotRequestParameters)
    {
        // Removes the old entry and runs the full Subscribe path again with the new parameters,
        // including the completion check.
        _requestCollection.RemoveSpotSubscription(spotRequestParameters.SubscriptionGuid);
        Subscribe(spotRequestParameters);
    }
}
