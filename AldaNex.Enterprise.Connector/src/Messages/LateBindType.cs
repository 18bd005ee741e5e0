using System;
using System.Linq;

namespace AldaNex.Enterprise.Connector.Messages
{
    /// <summary>
    /// class to late bind a service to the actor
    /// </summary>
    /// <typeparam name="T">interface type we will be using</typeparam>
    public class LateBindType<T> where T : class
    {
        private T _object;
        public T Object 
        { 
            get
            {
                ThrowIfNull();
                return _object;
            }
            set
            {
                _object = value;
                // Releases callers blocked in ThrowIfNull once a value arrives.
                SetThreadSyncEvent();
            }
        }

        // ManualResetEventSlim, allow us to wait for the initial value 
        private System.Threading.ManualResetEventSlim mres = new System.Threading.ManualResetEventSlim(false);
        
        /// <summary>
        /// allow us to make a thread safe exchange for late-binding
        /// </summary>
        /// <param name="updated">T object to wrap</param>
        public void Exchange(T updated)
        {
            // Atomic swap so readers see either the old or the new object, never a torn reference;
            // also releases any waiting callers.
            System.Threading.Interlocked.Exchange(ref _object, updated);
            SetThreadSyncEvent();
        }

        
        /// <summary>
        /// throw if the item is not set
        /// </summary>
        public void ThrowIfNull()
        {
            if (_object == null)
            {
                // Waits at most five minutes for a first value; after the event is set it never
                // resets, so later null values throw at once.
                if (mres.Wait(TimeSpan.FromMinutes(5)) && _object != null)
                {
                    return;
                }
                throw new ApplicationException("Late bound object is null");
            }
        }

        /// <summary>
        /// allow a function to be called on the interface with a return value
        /// </summary>
        /// <typeparam name="R">return type of the caled function</typeparam>
        /// <param name="func">function to call</param>
        /// <returns>return type R from the function called on the interface object</returns>
        public R CallWithRet<R>(Func<T, R> func)
        {
            ThrowIfNull();
            // Reads the field again after the check, so a concurrent Exchange may hand func a
            // newer object than the one checked.
            return func(_object);
        }

        /// <summary>
        /// allow an action to be called on the interface
        /// </summary>
        /// <param name="action">action to call</param>
        public void Call(Action<T> action)
        {
            ThrowIfNull();
            action(_object);
        }

        private void SetThreadSyncEvent()
        {
            // The event is only ever set, never reset, so this check just skips a redundant Set.
            if (!mres.IsSet)
            {
                mres.Set();
            }
        }

        /// <summary>
        /// Finalizer disposes the wait handle since the class does not implement IDisposable.
        /// </summary>
        ~LateBindType()
        {
            if (mres != null)
            {
                mres.Dispose();
                mres = null;
            }
        }
    }
}
