/*
 * Holds the parameters of one spot subscription together with the SpotCache that its mapped rows
 * accumulate in.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Spot;

public class SpotEntity : DataEntity
{
    public string SpotName { get; set; }
    public List<string> Fields { get; set; }
    public DateTime DateFrom { get; set; }
    /// <summary>
    /// A null DateTo leaves the series open, so the request handler never treats it as complete.
    /// </summary>
    public DateTime? DateTo { get; set; }
    /// <summary>
    /// When set, the request handler starts the request from this date instead of DateFrom.
    /// </summary>
    public DateTime? LastReceivedDate { get; set; }
    public string SortType { get; set; }
    public string Denomination { get; set; }
    public SpotCache Cache { get; set; }

    public SpotEntity(Guid subscriptionGuid, string spotName, List<string> spotFields, DateTime fromDate, DateTime? toDate, DateTime? lastReceivedDate, string sortType, string denomination, SpotCache spotCache) : base(subscriptionGuid)
    {
        SpotName = spotName;
        Fields = spotFields;
        DateFrom = fromDate;
        DateTo = toDate;
        LastReceivedDate = lastReceivedDate;
        SortType = sortType;
        Denomination = denomination;
        Cache = spotCache;
    }
}
