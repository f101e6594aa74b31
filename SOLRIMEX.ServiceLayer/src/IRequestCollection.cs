/*
 * Contract for the store of active subscriptions, keyed by request GUID for each data kind. It
 * offers add-or-update and remove calls per kind, lookups of the stored entities, and per-request
 * mapping details that tell mappers which column each field goes to.
 */
using IDataAccessLayer.Quote;
using System;
using System.Collections.Concurrent;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;

namespace SOLRIMEX.ServiceLayer
{
    public interface IRequestCollection
    {
        #region delete
        void RemoveTradeSubscription(Guid requestId);
        void RemoveFundaSubscription(Guid requestId);
        void RemoveForecastSubscription(Guid requestId);
        void RemoveOhlcSubscription(Guid requestId);
        void RemoveSpotSubscription(Guid requestId);
        void RemoveQuoteSubscription(Guid requestId);
        #endregion

        /// <summary>
        /// ForecastMapper reads these details back through GetRequestMappingDetails and indexes
        /// their "date" position.
        /// </summary>
        void SetMappingDetails(Guid requestId, MappingDetails mappingDetails);
        MappingDetails GetRequestMappingDetails(Guid requestId);
        void AddOrUpdateOhlcSubscription(Guid requestId, OhlcEntity ohlcRequestParameters);
        void AddOrUpdateTradeSubscription(Guid requestId, TradeEntity tradeRequestParameters);
        void AddOrUpdateSpotSubscription(Guid requestId, SpotEntity spotEntity);
        void AddOrUpdateFundaSubscription(Guid requestId, FundaEntity fundaEntity);
        void AddOrUpdateForecastSubscription(Guid requestId, ForecastEntity forecastEntity);

        /// <summary>
        /// Completeness is checked per request only for OHLC, spot, trade and funda series.
        /// </summary>
        bool IsOhlcSeriesComplete(Guid requestId);
        bool IsSpotSeriesComplete(Guid requestId);
        bool IstradeSeriesComplete(Guid requestId);
        bool IsFundaSeriesComplete(Guid subscriptionId);



        FundaEntity GetFundaEntity(Guid requestId);
        ForecastEntity GetForecastRequest(Guid requestId);

        TradeEntity GetTradeRequest(Guid requestId);
        SpotEntity GetSpotRequest(Guid requestId);

        OhlcEntity GetOhlcRequest(Guid requestId);


        /// <summary>
        /// Only trade and funda subscriptions can be listed for polling, each returned as a
        /// concurrent dictionary keyed by request ID.
        /// </summary>
        ConcurrentDictionary<Guid, TradeEntity> GetAllTradeSubscriptionsThatShouldBePolled();
        ConcurrentDictionary<Guid, FundaEntity> GetAllFundaSubscriptionsThatShouldBePolled();
    }
}
