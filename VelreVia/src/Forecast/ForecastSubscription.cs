/*
 * Wraps a forecast entity as a subscription: the base class keeps the request id, cells, value
 * range, guid and date-scope flag, while Entity exposes the stored ForecastEntity as the
 * service-layer data entity.
 */
using System;
using VelreVia.Excel;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Forecast;

namespace VelreVia.Forecast
{
    public class ForecastSubscription : Subscription
    {
        readonly ForecastEntity _forecastEntity;

        public ForecastSubscription(int requestId, Guid subscriptionGuid,
            CellPointer formulaCellPointer, CellPointer currentInsertCellPointer, ForecastEntity forecastEntity, RangePointer fullValueRange, bool valuesOutOfFromToDateScope)
            : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid, valuesOutOfFromToDateScope)
        {
            _forecastEntity = forecastEntity;
        }

        public override SOLRIMEX.ServiceLayer.DataEntity Entity {
            get { return _forecastEntity; }
        }

    }
}
