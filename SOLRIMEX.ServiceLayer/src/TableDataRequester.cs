/*
 * Routes table data requests from the IRequestTableData interface to one of five request handlers
 * injected through the constructor. Subscribe chooses the handler from the runtime type of the
 * entity, while CancelSubscription chooses it from a case-insensitive type name string; both paths
 * end in the matching typed public method, which logs through _jalnoTix and then delegates. Funda
 * and forecast requests share the single funda handler. The class holds no state of its own beyond
 * the readonly handler references, so calls may come in any order.
 */
using System ;
using System.Linq.Expressions ;
using JalnoTix.Interfaces ;
using SOLRIMEX.ServiceLayer.Annotations ;
using SOLRIMEX.ServiceLayer.Ohlc ;
using SOLRIMEX.ServiceLayer.Quote ;
using SOLRIMEX.ServiceLayer.Spot ;

namespace SOLRIMEX.ServiceLayer
{
    /// <summary>
    /// Marked as used implicitly, matching its summary note about container resolution; the
    /// constructor takes every dependency.
    /// </summary>
    [UsedImplicitly]
    public class TableDataRequester : IRequestTableData
    {
        /// <summary>
        /// Type checks run in order and the first match wins, so an entity deriving from more than
        /// one of the listed types goes to the earliest branch.
        /// </summary>
        public void Subscribe(DataEntity dataEntity)
        {
            if (dataEntity is SpotEntity)
            {
                SubscribeSpotData((SpotEntity)dataEntity);
            }
            else if (dataEntity is OhlcEntity)
            {
                SubscribeOhlcData((OhlcEntity)dataEntity);
            }
            else if (dataEntity is QuoteEntity)
            {
                SubscribeQuoteData((QuoteEntity)dataEntity);
            }
            else if (dataEntity is Funda.FundaEntity)
            {
                SubscribeFundaData((Funda.FundaEntity)dataEntity);
            }
            else if (dataEntity is Forecast.ForecastEntity)
            {
                SubscribeForecastData((Forecast.ForecastEntity)dataEntity);
            }
            else if (dataEntity is Trade.TradeEntity)
            {
                SubscribeTradeData((Trade.TradeEntity)dataEntity);
            }
            else
            {
                // Unknown types, including a null entity for which every is test is false, are
                // only logged as a warning and nothing is thrown.
                _jalnoTix.Warning("ServiceLayer:  Subscribe() Cannot subscribe to unknown data entity");
            }
        }

        /// <summary>
        /// Compares the lowercased name, so "Quote" and "QUOTE" both match; a null entityType
        /// throws on ToLower, and an unrecognised name falls through every branch with no log.
        /// </summary>
        public void CancelSubscription(string entityType, Guid subscriptionGuid)
        {
            if (entityType.ToLower() == "spot")
            {
                CancelSpotSubscription(subscriptionGuid);
            }
            else if (entityType.ToLower() == "ohlc")
            {
                CancelOHLCSubscription(subscriptionGuid);
               
            }
            else if (entityType.ToLower() == "quote")
            {
                CancelQuoteSubscription(subscriptionGuid);
               
            }
            else if (entityType.ToLower() == "funda")
            {
                CancelFundaSubscription(subscriptionGuid);
               
            }
            else if (entityType.ToLower() == "forecast")
            {
                CancelForecastSubscription(subscriptionGuid);
               
            }
            else if (entityType.ToLower()=="trade")
            {
                CancelTradeSubscription(subscriptionGuid);
            }
        }

        /// <summary>
        /// Unlike the other subscribe methods, the quote path unpacks the entity and passes its
        /// guid, symbols and fields separately to the handler.
        /// </summary>
        public void SubscribeQuoteData(QuoteEntity quoteRequestParameters)
        {
            var subscriptionGuid = quoteRequestParameters.SubscriptionGuid;
            var symbol = quoteRequestParameters.Symbols;
            var fields = quoteRequestParameters.Fields;
            _jalnoTix.Info(String.Format("TableDataRequester.SubscribeQuoteDataWhenAuthenticated(quoteRequestParameters for SubscriptionGuid: {0})",
                quoteRequestParameters.SubscriptionGuid.ToString()));
            _quoteRequestHandler.SubscribeQuoteData(subscriptionGuid, symbol, fields);
        }

        public void SubscribeOhlcData(OhlcEntity tortatiaOhlcRequest)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.SubscribeOhlcData(OhlcRequestParameters for SubscriptionGuid: {0})",
                tortatiaOhlcRequest.SubscriptionGuid.ToString()));
            _ohlcRequestHandler.Subscribe(tortatiaOhlcRequest);
        }

        public void SubscribeTradeData(Trade.TradeEntity tortatiaTradeRequest)
        {
            _jalnoTix.Info("TableDataRequester.SubscribeTradeData with SubscriptionGuid: " + tortatiaTradeRequest.SubscriptionGuid);
            _tradeRequestHandler.Subscribe(tortatiaTradeRequest);
        }

        public void SubscribeSpotData(SpotEntity spotEntity)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.SubscribeSpotData(SpotRequestParameters for SubscriptionGuid: {0})",
                spotEntity.SubscriptionGuid.ToString()));
            _spotRequestHandler.Subscribe(spotEntity);

        }

        /// <summary>
        /// Private and, unlike the other typed subscribe methods, writes no log line before
        /// delegating.
        /// </summary>
        void SubscribeFundaData(Funda.FundaEntity dataEntity) {
            _fundaRequestHandler.Subscribe(dataEntity) ;
        }

        /// <summary>
        /// Forecast entities go to the funda handler rather than to a handler of their own; its
        /// cancellation below takes the same route.
        /// </summary>
        void SubscribeForecastData(Forecast.ForecastEntity dataEntity) {
            _fundaRequestHandler.Subscribe(dataEntity) ;
        }

        public void CancelQuoteSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelSubscription({0})", subscriptionGuid));
            _quoteRequestHandler.CancelQuoteSubscription(subscriptionGuid);
        }

        public void CancelOHLCSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelOhlcSubscription({0})", subscriptionGuid));
            _ohlcRequestHandler.CancelOhlcSubscription(subscriptionGuid);
        }
        public void CancelTradeSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelTradeSubscription({0})", subscriptionGuid));
            _tradeRequestHandler.CancelTradeSubscription(subscriptionGuid);
        }

        public void CancelSpotSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelSpotSubscription({0})", subscriptionGuid));
            _spotRequestHandler.CancelSpotSubscription(subscriptionGuid);
        }

        public void CancelFundaSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelFundaSubscription({0})", subscriptionGuid));
            _fundaRequestHandler.CancelFundaSubscription(subscriptionGuid);
        }

        public void CancelForecastSubscription(Guid subscriptionGuid)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.CancelForecastSubscription({0})", subscriptionGuid));
            // The funda handler exposes a separate cancel method for forecasts, so the guid is
            // routed by kind even though both kinds share one handler.
            _fundaRequestHandler.CancelForecastSubscription(subscriptionGuid);
        }

        /// <summary>
        /// Only spot subscriptions have an update path; changing any other kind has to go through
        /// cancel and subscribe again.
        /// </summary>
        public void UpdateSpotSubscription(SpotEntity spotRequestParameters)
        {
            _jalnoTix.Info(String.Format("TableDataRequester.UpdateSpotSubscription(SpotRequestParameters for SubscriptionGuid: {0})",
                spotRequestParameters.SubscriptionGuid.ToString()));
            _spotRequestHandler.UpdateSpotSubscription(spotRequestParameters);

        }

        /// <summary>
        /// Assigned once in the constructor and never replaced, so each handler instance serves
        /// every call for its data kind for the lifetime of this requester.
        /// </summary>
        private readonly IQuoteRequestHandler _quoteRequestHandler;
        private readonly IOhlcRequestHandler _ohlcRequestHandler;
        private readonly ISpotRequestHandler _spotRequestHandler;
        private readonly Funda.IFundaRequestHandler _fundaRequestHandler;
        private readonly Trade.ITradeRequestHandler _tradeRequestHandler;
        private readonly IJalnoTix _jalnoTix;

        /// <summary>
        /// Stores the arguments without null checks, so a missing handler only surfaces as an
        /// exception on the first call routed to it.
        /// </summary>
        public TableDataRequester(IQuoteRequestHandler quoteRequestHandler, IOhlcRequestHandler ohlcRequestHandler, ISpotRequestHandler spotRequestHandler
            , Funda.IFundaRequestHandler fundaRequestHandler, Trade.ITradeRequestHandler tradeRequestHandler,IJalnoTix jalnoTix)
        {
            _quoteRequestHandler = quoteRequestHandler;
            _ohlcRequestHandler = ohlcRequestHandler;
            _spotRequestHandler = spotRequestHandler;
            _fundaRequestHandler = fundaRequestHandler;
            _tradeRequestHandler = tradeRequestHandler;
            _jalnoTix = jalnoTix;
        }
    }
}
