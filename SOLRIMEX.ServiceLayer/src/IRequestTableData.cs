/*
 * Contract through which callers start and cancel subscriptions. A general Subscribe takes any
 * DataEntity, and the general cancel names the entity type as a string, alongside calls specific
 * to quotes and spot data.
 */
using IDataAccessLayer.Quote;
using System;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;

namespace SOLRIMEX.ServiceLayer
{
    public interface IRequestTableData
    {
        #region delete
        void SubscribeQuoteData(QuoteEntity quoteRequestParameters);
        void SubscribeSpotData(SpotEntity spotEntity);
        void CancelSpotSubscription(Guid subscriptionGuid);
        void UpdateSpotSubscription(SpotEntity spotRequestParameters);
        #endregion

        void Subscribe(DataEntity dataEntity);
        void CancelSubscription(string entityType, Guid subscriptionGuid);
    }
}
