/*
 * Maps trade records to table rows. The batch overload builds a row per trade from the
 * subscription's field positions. It then uses each trade's status to add or update the row in the
 * entity's trade cache or to remove the trade from it, and returns the whole cache sorted in the
 * entity's order. The single-element overload builds one row the same way without touching any
 * cache.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Trade;

public class TradeMapper : ITradeMapper
{
    private readonly IRequestCollection _requestCollection;
    private readonly JalnoTix.Interfaces.IJalnoTix _jalnoTix;

    public TradeMapper(IRequestCollection requestCollection, JalnoTix.Interfaces.IJalnoTix jalnoTix)
    {
        _requestCollection = requestCollection;
        _jalnoTix = jalnoTix;
    }

    /// <summary>
    /// Returns null when no mapping details exist for the subscription, for example after the
    /// request is deleted.
    /// </summary>
    public MappedTradeData MapResult(IDataAccessLayer.Trade.TradeDataResult tradeDataResult)
    {
        var mappingDetails = _requestCollection.GetRequestMappingDetails(tradeDataResult.SubscriptionId);
        if (mappingDetails == null)
        {
            _jalnoTix.Warning($"Fields and Symbols not set for requestid={tradeDataResult.SubscriptionId}. Could be because request has been deleted");
            return null;
        }

        var tradeEntity = _requestCollection.GetTradeRequest(tradeDataResult.SubscriptionId);

        for (var i = 0; i < tradeDataResult.Elements.Count; i++)
        {
            var element = tradeDataResult.Elements[i];

            // Row length is the largest field position plus one. For example, tradingtime 0, price
            // 1 and tradeid 3 give four slots, with slot 2 null. Unlike the OHLC mapper no date
            // slot is pre-filled, so no date position is required.
            var values = new object[GetIndexOfLastField(mappingDetails) + 1];
            
            foreach (var field in mappingDetails.FieldPositions)
            {
                switch (field.Key.ToLower())
                {
                    case "tradingtime":
                        // Times are stored as invariant-culture strings, so these cells hold text
                        // rather than DateTime values.
                        values[mappingDetails.FieldPositions["tradingtime"]] = element.TradingTime.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "price":
                        values[mappingDetails.FieldPositions["price"]] = element.Price;
                        break;
                    case "volume":
                        values[mappingDetails.FieldPositions["volume"]] = element.Volume;
                        break;
                    case "contractname":
                        values[mappingDetails.FieldPositions["contractname"]] = element.ContractName;
                        break;
                    case "tradeid":
                        values[mappingDetails.FieldPositions["tradeid"]] = element.TradeId;
                        break;
                    case "latestmodified":
                        values[mappingDetails.FieldPositions["latestmodified"]] = element.ModifiedTime.ToString(CultureInfo.InvariantCulture);
                        break;
                    case "tradetype":
                        values[mappingDetails.FieldPositions["tradetype"]] = element.TradeType;
                        break;
                    default:
                        break;
                }

                
            }

            // Status is compared case-insensitively. A status of a adds or replaces the row under
            // its trade id and trading time, r removes the trade by id, and any other status
            // discards the row just built. TradeReceiver sets R on every element of a removal
            // message, so those elements land in the removal branch.
            if (element.TradeStatus.ToLower() == "a")
            {
                tradeEntity.Cache.AddOrUpdate(element.TradeId, element.TradingTime, values);
            } else if (element.TradeStatus.ToLower() == "r")
            {
                tradeEntity.Cache.Remove(element.TradeId);
            }
        }

        // The returned table holds every trade cached for the subscription, not only this batch.
        // Only the exact string ascending gives ascending order.
        if (tradeEntity.SortType == "ascending")
        {
            return new MappedTradeData(tradeDataResult.SubscriptionId, tradeEntity.Cache.GetAscending());
        }
        else
        {
            return new MappedTradeData(tradeDataResult.SubscriptionId, tradeEntity.Cache.GetDescending());
        }
    }

    /// <summary>
    /// Maps one trade with the same field rules as the batch overload and returns the row alone, or
    /// null when mapping details are missing. Trade status is ignored here.
    /// </summary>
    public object[] MapResult(Guid subscriptionId, IDataAccessLayer.Trade.TradeDataElement element)
    {
        var mappingDetails = _requestCollection.GetRequestMappingDetails(subscriptionId);
        if (mappingDetails == null)
        {
            _jalnoTix.Warning($"Fields and Symbols not set for requestid={subscriptionId}. Could be because request has been deleted");
            return null;
        }

        var values = new object[GetIndexOfLastField(mappingDetails) + 1];

        foreach (var field in mappingDetails.FieldPositions)
        {
            switch (field.Key.ToLower())
            {
                case "tradingtime":
                    values[mappingDetails.FieldPositions["tradingtime"]] = element.TradingTime.ToString(CultureInfo.InvariantCulture);
                    break;
                case "price":
                    values[mappingDetails.FieldPositions["price"]] = element.Price;
                    break;
                case "volume":
                    values[mappingDetails.FieldPositions["volume"]] = element.Volume;
                    break;
                case "contractname":
                    values[mappingDetails.FieldPositions["contractname"]] = element.ContractName;
                    break;
                case "tradeid":
                    values[mappingDetails.FieldPositions["tradeid"]] = element.TradeId;
                    break;
                case "latestmodified":
                    values[mappingDetails.FieldPositions["latestmodified"]] = element.ModifiedTime.ToString(CultureInfo.InvariantCulture);
                    break;
                case "tradetype":
                    values[mappingDetails.FieldPositions["tradetype"]] = element.TradeType;
                    break;
                default:
                    break;
            }
        }

        return values;
    }

    private int GetIndexOfLastField(MappingDetails mappingDetails)
    {
        // Max throws InvalidOperationException if the mapping has no field positions.
        return mappingDetails.FieldPositions.Values.Max(i => i);
    }
}
