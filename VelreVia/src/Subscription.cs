using System;
using SOLRIMEX.ServiceLayer;
using VelreVia.Excel;

namespace VelreVia
{
    /// <summary>
    /// A request's current subscription on the server: its Guid, the formula cell, where the next
    /// values go and the range the values fill.
    /// </summary>
    public abstract class Subscription
    {
        public int RequestId { get; private set; }
        public Guid SubscriptionGuid { get; private set; }
        public CellPointer FormulaCellPointer { get; private set; }
        public CellPointer CurrentInsertPosition { get; private set; }
        public RangePointer FullValueRange { get; set; }
        public bool ValuesOutOfFromToDateScope { get; private set; }
        public bool Cancelled { get; private set; }

        protected Subscription(int requestId, CellPointer formulaCellPointer, CellPointer currentInsertCellPointer,
            RangePointer fullValueRange, Guid subscriptionGuid, bool valuesOutOfFromToDateScope)
        {
            RequestId = requestId;
            FormulaCellPointer = formulaCellPointer;
            CurrentInsertPosition = currentInsertCellPointer;
            FullValueRange = fullValueRange;
            SubscriptionGuid = subscriptionGuid;
            ValuesOutOfFromToDateScope = valuesOutOfFromToDateScope;
        }

        public abstract DataEntity Entity { get; }

        /// <summary>
        /// The values the subscription already holds, to write before any new data; null when it
        /// holds none.
        /// </summary>
        public virtual object[,] ValidValues()
        {
            return null;
        }

        public void Cancel()
        {
            Cancelled = true;
        }
    }
}
