using System;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    /// <summary>
    /// Extensions Methods for ReaderWriterLockSlim Objects for some
    /// exception handling and allow setting and enforcing timouts on the 
    /// mutex
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Read lock with the default timout, disposable using
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static IDisposable SafeReadLock(this ReaderWriterLockSlim target)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            // The returned object holds the read lock until it is disposed; without a timeout the
            // wait is one minute. On timeout nothing is thrown: a Fatal entry is logged and the
            // using body runs without the lock.
            return new SafeReaderLock(target);
        }

        public static IDisposable SafeReadLock(this ReaderWriterLockSlim target, TimeSpan timeout)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            return new SafeReaderLock(target, timeout);
        }

        /// <summary>
        /// Same as the read lock: a one-minute default wait, and on timeout the body runs without
        /// the lock.
        /// </summary>
        public static IDisposable SafeWriteLock(this ReaderWriterLockSlim target)
        {

            if (target == null)
                throw new ArgumentNullException("target");

            return new SafeWriterLock(target);
        }

        public static IDisposable SafeWriteLock(this ReaderWriterLockSlim target, TimeSpan timeout)
        {

            if (target == null)
                throw new ArgumentNullException("target");

            return new SafeWriterLock(target, timeout);
        }
    }
}
