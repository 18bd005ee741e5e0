using log4net;
using System;
using System.Diagnostics;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    /// <summary>
    /// Lock Wrapper that aborts when time spent on the lock is too long
    /// </summary>
    public class SafeWriterLock : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SafeWriterLock));

        /// <summary>
        /// Whethere locl was successfull -- if not we will not unlock anything on dispose.
        /// </summary>
        private bool _isLocked;
        private ReaderWriterLockSlim _target;

        public SafeWriterLock(ReaderWriterLockSlim target) : this(target, TimeSpan.FromMinutes(1))
        {
        }

        /// <summary>
        /// On timeout, logs Fatal and continues without the lock. _isLocked stays false, so Dispose
        /// skips ExitWriteLock, which would throw for a lock that is not held.
        /// </summary>
        public SafeWriterLock(ReaderWriterLockSlim target, TimeSpan timeout)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            _target = target;
            if (!target.TryEnterWriteLock(timeout))
            {
                var stackwarn = new StackTrace();
                _logger.FatalFormat("A deadlock occurred in {0}.{1}{2}", stackwarn.GetFrame(2).GetMethod().Name, Environment.NewLine, stackwarn.ToString());
                _isLocked = false;
                return;
            }
            _isLocked = true;
        }

        public void Dispose()
        {
            // Dispose on the thread that took the write lock, because ReaderWriterLockSlim tracks
            // the writer per thread.
            if (_isLocked)
                _target.ExitWriteLock();
        }
    }
}
