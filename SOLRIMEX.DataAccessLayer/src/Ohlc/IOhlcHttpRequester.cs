using System;
using System.Collections.Generic;
using IDataAccessLayer.OHLC;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Ohlc
{
    /// <exclude />
    public interface IOhlcHttpRequester
    {
        /// <exclude />
        OhlcDataResult GetOhlcData(Guid subscriptionGuid, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, string glueRelative);
    }
}
