using ExcelDna.Integration;

namespace VelreVia
{
    /// <summary>
    /// Keeps the observer of each request's formula cell, so status texts can be shown in that
    /// cell.
    /// </summary>
    public interface IObservableTextHandler
    {
        void Add(int requestId, IExcelObserver observer);
        void Delete(int requestId);
        void Set(int requestId, string text);
    }
}
