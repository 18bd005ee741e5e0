using System;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    /// <summary>
    /// Signal is set when the count falls to zero and reset when it rises from zero. The lock keeps
    /// the count and the event state in step.
    /// </summary>
    public class SimpleReferenceCounterEvent : System.IDisposable
	{
		private int _count;
        private readonly ManualResetEvent _signal;
        private readonly object _lock;

        public EventWaitHandle Signal { get { return this._signal; } }

        /// <summary>
        /// Current Count (Only used for debugging purposes)
        /// </summary>
		public int Count
		{
			get { return Thread.VolatileRead(ref this._count); }
		}

		public SimpleReferenceCounterEvent()
		{
			//keep count of threads
			this._count = 0;
			//manual reset event to know if all 
			//threads have completed -- starts unsignaled
			this._signal = new ManualResetEvent(false);
			//lock to lock around signal setting and counter
			//decrementing
			this._lock = new object();

		}
       
		
		public void Decrement()
		{
            lock (_lock)
            {
                // A Decrement without a matching Increment takes the count below zero. The signal
                // is then not set until the count returns to zero.
                if (--_count == 0)
                    this._signal.Set();
            }
        }

		public void Increment()
		{
            lock (_lock)
            {
                // Post-increment, so the signal is reset only when the count goes from 0 to 1.
                if (_count++ == 0)
                    this._signal.Reset();
            }
		}

        /// <summary>
        /// Leaves the signal unset even though the count is now 0.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _count = 0;
                this._signal.Reset();
            }        
        }

        public void Dispose()
        {
            _signal.Dispose();
            return;
        }
	}
}
