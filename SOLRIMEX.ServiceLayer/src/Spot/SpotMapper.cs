/*
 * Turns a batch of spot records into table rows and returns the subscription's whole cached table.
 * Unlike the OHLC mapper it has no fixed field list: each mapped field name is looked up among the
 * record's own field values, case-insensitively, and placed at its position. Rows are stored in
 * the entity's SpotCache by date and read back sorted.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Spot;

public class SpotMapper : ISpotMapper
{
    private readonly IRequestCollection _requestCollection;
    private readonly JalnoTix.Interfaces.IJalnoTix _jalnoTix;

    public SpotMapper(IRequestCollection requestCollection, JalnoTix.Interfaces.IJalnoTix jalnoTix)
    {
        _requestCollection = requestCollection;
        _jalnoTix = jalnoTix;
    }

    public MappedSpotData MapResult(IDataAccessLayer.Spot.SpotDataResult spotDataResult)
    {
        var mappingDetails = _requestCollection.GetRequestMappingDetails(spotDataResult.SubscriptionId);
        if (mappingDetails == null)
        {
            _jalnoTix.Warning($"Fields and Symbols not set for requestid={spotDataResult.SubscriptionId}. Could be because request has been deleted");
            return null;
        }

        var spotEntity = _requestCollection.GetSpotRequest(spotDataResult.SubscriptionId);

        for (var i = 0; i < spotDataResult.Spots.Count; i++)
        {
            var element = spotDataResult.Spots[i];

            var values = new object[GetIndexOfLastField(mappingDetails) + 1];
            values[mappingDetails.FieldPositions["date"]] = element.Date.ToString(CultureInfo.InvariantCulture);

            foreach (var field in mappingDetails.FieldPositions)
            {
                try
                {
                    // SingleOrDefault throws when two values share the name. That exception, like
                    // a missing position for the field name, is logged and leaves the slot null
                    // while the other fields carry on.
                    var fieldValue = element.FieldValues.SingleOrDefault(spotIntervalValue => spotIntervalValue.Field.ToLower() == field.Key.ToLower());
                    // A field the record does not carry leaves its slot null.
                    if (fieldValue != null)
                    {
                        values[mappingDetails.FieldPositions[fieldValue.Field.ToLower()]] = fieldValue.Value;
                    }
                }
                catch (Exception e)
                {
                    _jalnoTix.Exception($"Exception in SpotMapper.MapResult for spot: {spotDataResult.SpotName}", e);
                }
            }

            spotEntity.Cache.AddOrUpdate(element.Date, values);
        }

        // Only the exact string ascending sorts oldest first; anything else sorts newest first.
        if (spotEntity.SortType == "ascending")
        {
            return new MappedSpotData(spotDataResult.SubscriptionId, spotEntity.Cache.GetAscending());
        }
        else
        {
            return new MappedSpotData(spotDataResult.SubscriptionId, spotEntity.Cache.GetDescending());
        }
    }

    private int GetIndexOfLastField(MappingDetails mappingDetails)
    {
        return mappingDetails.FieldPositions.Values.Max(i => i);
    }
}
