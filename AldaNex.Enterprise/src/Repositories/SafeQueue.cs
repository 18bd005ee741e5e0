using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AldaNex.Enterprise.Repositories
{
    /// <summary>
    /// A thread-safe FIFO queue of bounded size. Each enqueue sets EnqueueEvent, which wakes one
    /// waiting consumer.
    /// </summary>
    public abstract class SafeQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly object _sync = new object();
        private readonly long _maxQueueSize;
        private readonly EventWaitHandle _enqueueEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        protected SafeQueue(long maxQueueSize)
        {
            _maxQueueSize = maxQueueSize;
        }

        public EventWaitHandle EnqueueEvent { get { return _enqueueEvent; } }

        /// <summary>Checks an item before it is queued; throws to reject it.</summary>
        protected virtual void OnBeforeEnqueue(T item)
        {
        }

        public void Enqueue(T item)
        {
            OnBeforeEnqueue(item);
            lock (_sync)
            {
                if (_queue.Count >= _maxQueueSize)
                    throw new InvalidOperationException(string.Format("The queue is full ({0} items).", _maxQueueSize));
                _queue.Enqueue(item);
            }
            _enqueueEvent.Set();
        }

        /// <summary>Returns the oldest item, or the default when the queue is empty.</summary>
        public T Dequeue()
        {
            lock (_sync)
            {
                return _queue.Count > 0 ? _queue.Dequeue() : default(T);
            }
        }

        /// <summary>
        /// Takes up to count items. While fewer are queued it checks again every retryWait, until
        /// maxWait has passed since the call.
        /// </summary>
        public List<T> Dequeue(int count, TimeSpan maxWait, TimeSpan retryWait)
        {
            var items = new List<T>(count);
            var deadline = DateTime.UtcNow + maxWait;
            while (true)
            {
                lock (_sync)
                {
                    while (items.Count < count && _queue.Count > 0)
                        items.Add(_queue.Dequeue());
                }
                if (items.Count >= count || DateTime.UtcNow + retryWait > deadline)
                    return items;
                Thread.Sleep(retryWait);
            }
        }

        public int Count()
        {
            lock (_sync)
            {
                return _queue.Count;
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _queue.Clear();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_sync)
            {
                return _queue.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
