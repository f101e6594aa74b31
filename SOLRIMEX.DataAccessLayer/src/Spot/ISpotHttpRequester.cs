using System;
using System.Collections.Generic;

namespace SOLRIMEX.DataAccessLayer.Spot
{
    /// <exclude />
    public interface ISpotHttpRequester
    {
        /// <exclude />
        IDataAccessLayer.Spot.SpotDataResult GetSpotData(Guid subscriptionGuid, string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string denomination, string sortType);
    }
}
