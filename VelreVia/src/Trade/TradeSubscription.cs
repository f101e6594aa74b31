/*
 * Wraps a TradeEntity as a subscription and serves its cached trades as the value block, in the
 * entity's sort order.
 */
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Trade;
using VelreVia.Excel;
using System;

namespace VelreVia.Trade
{
    public class TradeSubscription : Subscription
    {
        private TradeEntity _tradeEntity;

        public TradeSubscription(int requestId, Guid subscriptionGuid, CellPointer formulaCellPointer, CellPointer currentInsertCellPointer, TradeEntity tradeEntity, RangePointer fullValueRange, bool valuesOutOfFromToDateScope) : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid, valuesOutOfFromToDateScope)
        {
            _tradeEntity = tradeEntity;
        }

        public override DataEntity Entity => _tradeEntity;

        /// <summary>
        /// Returns null when the cache is empty. 'descending' in any letter case gives descending
        /// order, and any other sort value gives ascending.
        /// </summary>
        public override object[,] ValidValues()
        {
            if (!_tradeEntity.Cache.HasValues())
                return null;

            if (_tradeEntity.SortType.ToLower() == "descending")
                return _tradeEntity.Cache.GetDescending();

            return _tradeEntity.Cache.GetAscending();
        }
    }
}
