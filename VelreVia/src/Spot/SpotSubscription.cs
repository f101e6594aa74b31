/*
 * Wraps a SpotEntity as a Subscription's data entity, passing the request id, cell positions,
 * value range, guid and scope flag straight to the base class.
 */
using VelreVia.Excel;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Spot;

namespace VelreVia.Spot
{
    public class SpotSubscription : Subscription
    {
        /// <summary>
        /// Exposed unchanged through the Entity override.
        /// </summary>
        private readonly SpotEntity _spotEntity;

        public SpotSubscription(int requestId, System.Guid subscriptionGuid, CellPointer formulaCellPointer, 
            CellPointer currentInsertCellPointer, SpotEntity spotEntity, RangePointer fullValueRange, bool valuesOutOfFromToDateScope)
            : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid, valuesOutOfFromToDateScope)
        {
            _spotEntity = spotEntity;
        }

        public override DataEntity Entity
        {
            get
            {
                return _spotEntity;
            }
        }
    }
}
