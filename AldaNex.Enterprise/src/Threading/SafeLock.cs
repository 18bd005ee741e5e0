using log4net;
using System;
using System.Diagnostics;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    /// <summary>
    /// Lock Wrapper that aborts when time spent on the lock is too long
    /// </summary>
    public class SafeLock : IDisposable
    {

        private static readonly ILog _logger = LogManager.GetLogger(typeof(SafeLock));
        /// <summary>
        /// Whethere locl was successfull -- if not we will not unlock anything on dispose.
        /// </summary>
        private bool _isLocked;
        private object _target;

        public SafeLock(object target) : this(target, TimeSpan.FromMinutes(1))
        {
        }

        /// <summary>
        /// On timeout, logs Fatal with the stack and returns without the lock. The caller's code
        /// then runs unprotected, and Dispose exits nothing.
        /// </summary>
        public SafeLock(object target, TimeSpan timeout)
        {
            _target = target;
            if (!Monitor.TryEnter(target, timeout))
            {
                var stackwarn = new StackTrace();
                // Frame 2 names the caller when the lock was taken through the one-minute
                // constructor.
                _logger.FatalFormat("A deadlock occurred in {0}.{1}{2}", stackwarn.GetFrame(2).GetMethod().Name, Environment.NewLine, stackwarn.ToString());
                _isLocked = false;
                return;
            }
            _isLocked = true;
        }

        public void Dispose()
        {
            // Monitor.Exit must run on the same thread that entered.
            if (_isLocked)
                Monitor.Exit(_target);
        }
    }
}
