/*
 * Keeps only the newest items up to a limit. Each Enqueue adds to a concurrent queue, then, under
 * a lock on the instance, drops the oldest items while the count is above the limit.
 */
namespace SOLRIMEX.ServiceLayer.Trade
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public class FixedSizedQueue<T>
    {
        ConcurrentQueue<T> _q = new ConcurrentQueue<T>();

        private int _limit;

        public FixedSizedQueue(int limit)
        {
            _limit = limit;
        }

        public void Enqueue(T obj)
        {
            _q.Enqueue(obj);
            lock (this)
            {
                T overflow;
                while (_q.Count > _limit && _q.TryDequeue(out overflow));
            }
        }

        public List<T> ToList()
        {
            return _q.ToList();
        }

        /// <summary>
        /// A new limit takes effect at the next Enqueue. Lowering it trims nothing until then.
        /// </summary>
        public void UpdateLimitIfChanged(int limit)
        {
            if (!int.Equals(this._limit, limit))
            {
                this._limit = limit;
            }
        }
    }
}
