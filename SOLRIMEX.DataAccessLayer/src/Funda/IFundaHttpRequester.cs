using System;
using System.Collections.Generic;

namespace SOLRIMEX.DataAccessLayer.Funda
{
    /// <exclude />
    public interface IFundaHttpRequester
    {
        /// <exclude />
        IDataAccessLayer.Funda.FundaDataResult GetFundamentalData(Guid subscriptionId, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType);
    }
}
