/*
 * Contract for the side that receives mapped table data for each data kind, keyed by subscription,
 * plus disconnect, reconnect and message notifications. OHLC, spot and forecast deliveries also
 * carry a nullable last received date.
 */
using System;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;

namespace SOLRIMEX.ServiceLayer
{
    public interface IReceiveTableData
    {
        void NewQuoteData(MappedQuoteData tableDataParameterSet);
        void NewOhlcData(Guid subscriptionId, MappedOhlcData ohlcData, DateTime? lastReceiveDate);
        void NewTradeData(Guid subscriptionId, MappedTradeData tradeData);
        void NewSpotData(Guid subscriptionId, MappedSpotData mappedSpotData, DateTime? lastReceivedDate);
        void NewFundaData(Guid subscriptionId, MappedFundaData mappedFundaData);
        void NewForecastData(Guid subscriptionId, MappedForecastData mappedForecastData, DateTime? lastReceivedDate);
        void HandleDisconnect();
        /// <summary>
        /// Messages go either to one request by its GUID or to every request at once.
        /// </summary>
        void MessageForRequest(Guid subscriptionGuid, string message);
        void MessageForAllRequest(string message);
        void ReconnectedToServer();
        void RemoveForecastData(RemovedForecastData removedForecastData);
    }
}
