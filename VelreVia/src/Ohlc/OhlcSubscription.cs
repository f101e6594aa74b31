/*
 * An OHLC-specific subscription. It passes the request, cell, range and date-scope arguments to
 * the Subscription base and exposes the OhlcEntity it was given through the overridden Entity
 * property.
 */
using VelreVia.Excel;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Ohlc;

namespace VelreVia.Ohlc
{
    public class OhlcSubscription : Subscription
    {
        private OhlcEntity _ohlcEntity;
        public OhlcSubscription(int requestId, System.Guid subscriptionGuid, CellPointer formulaCellPointer,
            CellPointer currentInsertCellPointer, OhlcEntity ohlcEntity, RangePointer fullValueRange, bool valuesOutOfFromToDateScope)
            : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid,
                valuesOutOfFromToDateScope)
        {
            _ohlcEntity = ohlcEntity;
        }

        /// <summary>
        /// Returns the entity supplied to the constructor, which is its only assignment here.
        /// </summary>
        public override DataEntity Entity { get { return _ohlcEntity; }}
    }
}
