using System;
using System.Collections.Generic;

namespace SOLRIMEX.DataAccessLayer.Trade
{
    /// <exclude />
    public interface ITradeHttpRequester
    {
        /// <exclude />
        IDataAccessLayer.Trade.TradeDataResult GetTradeData(Guid subscriptionId, string symbol, List<string> fields, dynamic fromDate, DateTime? toDate, string sortType, DateTime? lastModifiedTime);
    }
}
