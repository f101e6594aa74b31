/*
 * Carries one queued Excel operation: an element kind, a target pointer, a value and dimensions
 * held as untyped objects, a removal flag and an optional subscription id. Each constructor
 * creates a fresh TryHandleResult for tracking handling attempts.
 */
using System;

namespace VelreVia.Excel
{
    public class ExcelQueueElement
    {
        public readonly TryHandleResult TryHandleResult;
        public ExcelQueueElementType QueueElementType;
        public object Pointer;
        public object Value;
        public object NumberOfRows;
        public object NumberOfColumns;
        public bool Remove;
        public Guid? SubscriptionId;

        public ExcelQueueElement()
        {
            TryHandleResult = new TryHandleResult();
        }

        public ExcelQueueElement(Guid? subscriptionId)
        {
            TryHandleResult = new TryHandleResult();
            SubscriptionId = subscriptionId;
        }
    }
}
