/*
 * Maps sheet cells, given as CellPointer or as a path string, to the requests and subscriptions
 * they feed, each with a MonitorElementType role. Requests bind or drop their cells by id, and a
 * list of monitor elements yields the subscriptions it affects.
 */
using System.Collections.Generic;
using VelreVia.Excel;
using VelreVia.Requests;

namespace VelreVia
{
    /// <summary>
    /// Knows which request each monitored cell belongs to, and in which role.
    /// </summary>
    public interface IExcelMonitor
    {
        void AddValueElement(CellPointer cellPointer, int requestId);
        List<Subscription> GetAffectedRequestForCells(List<MonitorElement> monitorElements);
        void BindCellsToRequest(int requestId, List<MonitorElement> monitorElements);
        void RemoveAllCellsLinkedToARequestId(int requestId);
        void RemoveValueCellsForRequest(int requestId);
        bool IsCellMonitored(string cellPath);
        Subscription GetExistingSubscription(string cellPath);
        ExcelRequest GetExcelRequest(string cellPath);
        MonitorElementType GetMonitorElementType(string cellPath);
    }
}
