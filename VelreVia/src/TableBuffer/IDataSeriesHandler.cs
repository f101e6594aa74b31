/*
 * Declares buffering of a two-dimensional data block for each series subscription type: trade,
 * spot, Funda and Ohlc.
 */
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Spot;
using VelreVia.Trade;

namespace VelreVia.TableBuffer
{
    public interface IDataSeriesHandler
    {
        void AddTradeBuffer(TradeSubscription tradeSubscription, object[,] data);
        void AddSpotBuffer(SpotSubscription spotSubscription, object[,] data);
        void AddFundaBuffer(FundaSubscription fundaSubscription, object[,] data);
        void AddOhlcBuffer(OhlcSubscription subscription, object[,] data);
    }
}
