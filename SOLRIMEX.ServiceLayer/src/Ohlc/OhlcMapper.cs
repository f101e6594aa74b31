/*
 * Turns a batch of OHLC bars for one subscription into table rows and returns that subscription's
 * whole cached table. For each bar it sizes a row from the largest field position in the
 * subscription's mapping details and writes each mapped field into its position. It then stores
 * the row in the subscription entity's OhlcCache under the bar date, replacing any row for the
 * same date. The cached rows are read back sorted by date in the direction the entity asks for.
 */
using System.Globalization;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Ohlc;

public class OhlcMapper : IOhlcMapper
{
    private readonly IRequestCollection _requestCollection;
    private readonly JalnoTix.Interfaces.IJalnoTix _jalnoTix;

    public OhlcMapper(IRequestCollection requestCollection, JalnoTix.Interfaces.IJalnoTix jalnoTix)
    {
        _requestCollection = requestCollection;
        _jalnoTix = jalnoTix;
    }

    public MappedOhlcData MapResult(IDataAccessLayer.OHLC.OhlcDataResult ohlcDataResult)
    {
        // Null means no mapping details are registered for this subscription, so the batch is
        // dropped and null is returned; callers must handle a null result.
        var mappingDetails = _requestCollection.GetRequestMappingDetails(ohlcDataResult.SubscriptionId);
        if (mappingDetails == null)
        {
            _jalnoTix.Warning($"Fields and Symbols not set for requestid={ohlcDataResult.SubscriptionId}. Could be because request has been deleted");
            return null;
        }

        var ohlcEntity = _requestCollection.GetOhlcRequest(ohlcDataResult.SubscriptionId);

        for (var i = 0; i < ohlcDataResult.Elements.Count; i++)
        {
            var element = ohlcDataResult.Elements[i];

            // Row length is the highest position plus one. For example, positions date 0, open 1
            // and volume 4 give five slots, with slots 2 and 3 left null; a field key not named in
            // the switch also leaves its slot null.
            var values = new object[GetIndexOfLastField(mappingDetails) + 1];
            // A date position is required here, and the date is stored as invariant-culture text
            // rather than as a DateTime.
            values[mappingDetails.FieldPositions["date"]] = element.Date.ToString(CultureInfo.InvariantCulture);

            foreach (var field in mappingDetails.FieldPositions)
            {
                switch (field.Key.ToLower())
                {
                    case "open":
                        values[mappingDetails.FieldPositions["open"]] = element.Open;
                        break;
                    case "high":
                        values[mappingDetails.FieldPositions["high"]] = element.High;
                        break;
                    case "date":
                        values[mappingDetails.FieldPositions["date"]] = element.Date.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "close":
                        values[mappingDetails.FieldPositions["close"]] = element.Close;
                        break;
                    case "low":
                        values[mappingDetails.FieldPositions["low"]] = element.Low;
                        break;
                    case "openinterest":
                        values[mappingDetails.FieldPositions["openinterest"]] = element.OpenInterest;
                        break;
                    case "relativefrontvalue":
                        values[mappingDetails.FieldPositions["relativefrontvalue"]] = element.RelativeFrontValue;
                        break;
                    case "settlement":
                        values[mappingDetails.FieldPositions["settlement"]] = element.Settlement;
                        break;
                    case "volume":
                        values[mappingDetails.FieldPositions["volume"]] = element.Volume;
                        break;
                    case "contractname":
                        values[mappingDetails.FieldPositions["contractname"]] = element.ContractName;
                        break;
                    default:
                        break;
                }
            }

            // The cache is keyed by bar date, so a bar repeated in a later batch overwrites its
            // earlier row.
            ohlcEntity.Cache.AddOrUpdate(element.Date, values);
        }

        // Only the exact lower-case string ascending gives oldest first; any other value,
        // including null, gives newest first. The cache builds a rectangular array and throws if
        // cached rows differ in length.
        if (ohlcEntity.SortType == "ascending")
        {
            return new MappedOhlcData(ohlcDataResult.SubscriptionId, ohlcEntity.Cache.GetAscending());
        }
        else
        {
            return new MappedOhlcData(ohlcDataResult.SubscriptionId, ohlcEntity.Cache.GetDescending());
        }
    }

    private int GetIndexOfLastField(MappingDetails mappingDetails)
    {
        return mappingDetails.FieldPositions.Values.Max(i => i);
    }
}
