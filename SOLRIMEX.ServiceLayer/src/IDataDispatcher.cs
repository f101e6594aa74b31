/*
 * Contract for the entry point that takes raw results of every data kind (OHLC, trade, spot,
 * funda, forecast and quote) together with connection events, errors, per-request messages and
 * queue counts. Trade and funda data arrive with the subscription entity they belong to, while the
 * other kinds carry only their result.
 */
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using IDataAccessLayer.Trade;
using System;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Trade;

namespace SOLRIMEX.ServiceLayer
{
    public interface IDataDispatcher
    {
        void PushDisconnected();
        void NewOhlcData(OhlcDataResult ohlcDataResult);
        void NewTradeData(SOLRIMEX.ServiceLayer.Trade.TradeEntity tradeEntity, TradeDataResult tradeDataResult);
        void NewSpotData(SpotDataResult spotDataResult);
        void NewFundaData(FundaEntity fundaEntity, FundaDataResult fundaDataResult);
        void NewForecastData(FundaDataResult forecastDataResult);
        void QuoteDataReceived(QuoteDataResult quoteDataResult);
        void MessageForRequest(Guid subscriptionGuid, string message);
        /// <summary>
        /// Error is overloaded on the error type: one takes a request error, the other a connection
        /// error.
        /// </summary>
        void Error(SignalrRequestError error);
        void Error(SignalrConnectionError error);
        void ReconnectedToServer();
        void RemoveForecast(ForecastRemoveResult forecastRemoveResult);
        void MessageForRequestOverView(int queueCount);
        void Pause();
        void Resume();
    }
}
