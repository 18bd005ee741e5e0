using System.Collections.Generic;
using System.Linq;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Synchronous, thread-safe message dispatch. Each listener is held once, by reference, until
    /// it is removed.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly object _sync = new object();
        private readonly List<object> _listeners = new List<object>();

        public void AddListener(object listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (_sync)
            {
                if (!_listeners.Any(l => ReferenceEquals(l, listener)))
                {
                    _listeners.Add(listener);
                }
            }
        }

        public void RemoveListener(object listener)
        {
            lock (_sync)
            {
                _listeners.RemoveAll(l => ReferenceEquals(l, listener));
            }
        }

        /// <summary>
        /// The listeners are copied before dispatch, so a handler may add or remove listeners or send
        /// further messages. An exception from a handler reaches the sender, and the listeners after
        /// it do not get the message.
        /// </summary>
        public void SendMessage<T>(T message)
        {
            IEventListener<T>[] targets;
            lock (_sync)
            {
                targets = _listeners.OfType<IEventListener<T>>().ToArray();
            }

            foreach (var target in targets)
            {
                target.Handle(message);
            }
        }
    }
}
