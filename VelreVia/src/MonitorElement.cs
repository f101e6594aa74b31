/*
 * Holds a cell pointer, a request id and an element type together; all three can be replaced later
 * through public setters.
 */
using VelreVia.Excel;

namespace VelreVia
{
    public class MonitorElement
    {
        public CellPointer CellPointer { get; set; }
        public int RequestId { get; set; }
        public MonitorElementType Type { get; set; }

        public MonitorElement(CellPointer cellPointer, int requestId, MonitorElementType type)
        {
            CellPointer = cellPointer;
            RequestId = requestId;
            Type = type;
        }
    }
}
