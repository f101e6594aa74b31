/*
 * Contract for mapping trade data, either a whole result into a table or one element of a
 * subscription into a flat row.
 */
using IDataAccessLayer.Trade;
using System;

namespace SOLRIMEX.ServiceLayer.Trade
{
    public interface ITradeMapper
    {
        MappedTradeData MapResult(TradeDataResult tradeDataResult);
        object[] MapResult(Guid subscriptionId, TradeDataElement element);
    }
}
