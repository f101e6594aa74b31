using System.Collections.Concurrent;
using ExcelDna.Integration;

namespace VelreVia
{
    /// <summary>
    /// Keeps the observer of each request's formula cell; a text set for a request shows as the
    /// value of its formula cell. Texts for requests that are gone, or were never known (id 0),
    /// are dropped.
    /// </summary>
    public class ObservableTextHandler : IObservableTextHandler
    {
        private readonly ConcurrentDictionary<int, IExcelObserver> _observers = new ConcurrentDictionary<int, IExcelObserver>();

        public void Add(int requestId, IExcelObserver observer)
        {
            _observers[requestId] = observer;
        }

        public void Delete(int requestId)
        {
            _observers.TryRemove(requestId, out _);
        }

        public void Set(int requestId, string text)
        {
            if (_observers.TryGetValue(requestId, out var observer))
            {
                observer.OnNext(text);
            }
        }
    }
}
