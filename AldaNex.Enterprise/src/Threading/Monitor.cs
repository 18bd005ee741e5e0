using System;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    /// <summary>
    /// Use to make any object threadsafe  when you 
    /// do not have access to the object level functions
    /// </summary>
    public class Monitor<T> : IDisposable
    {
        /// <summary>
        /// Mode of the monitor
        /// </summary>
        public enum Mode { WRITE, READ, UPGRADE }
        private ReaderWriterLockSlim _lock;
        private Mode _mode;
        /// <summary>
        /// The delegate is called on each use, so every call sees the object's current value.
        /// </summary>
        private Func<T> InternalObject;

        /// <summary>
        /// Construction to take mutex and see if the callbacks are allowed on this instance of the sync object
        /// </summary>
        /// <param name="loc"></param>
        public Monitor(ReaderWriterLockSlim loc, Func<T> obj, Mode mode = Mode.READ)
        {
            _lock = loc;
            _mode = mode;
            InternalObject = obj;

            switch (_mode)
            {
                //Read Lock is non-exclusive and can be acquired by multiple threads
                //for read operations
                case Mode.READ:
                    _lock.EnterReadLock();
                    break;
                //Note that only one thread can hold an upgradeable read lock at any given point,
                //while other threads can simultaneously acquire read locks.
                case Mode.UPGRADE:
                    _lock.EnterUpgradeableReadLock();
                    break;
                //<summary>Holding a read lock means that no other thread can enter a write lock. Similarly, holding 
                //a write lock means that no other thread can enter a read lock.</summary>
                //There can not be a mixture of read and write locks.
                //It is not really a good idea to keep one of these locks for a long time!
                case Mode.WRITE:
                    _lock.EnterWriteLock();
                    break;
            }
        }

        public void Action(Action<T> act)
        {
            act(InternalObject());
        }

        /// <summary>
        /// The handler gets the object and the exception. Returning true swallows the exception;
        /// returning false rethrows it.
        /// </summary>
        public void Action(Action<T> act, Func<T, Exception, bool> exceptionHandler)
        {
            try
            {
                Action(act);
            }
            catch (Exception ex)
            {
                if (!exceptionHandler(InternalObject(), ex))
                    throw ex;
            }
        }

        public R Function<R>(Func<T, R> func)
        {
            return func(InternalObject());
        }

        /// <summary>
        /// When the handler swallows the exception, defaultValue is returned.
        /// </summary>
        public R Function<R>(Func<T, R> func, Func<T, Exception, bool> exceptionHandler, R defaultValue = default(R))
        {
            try
            {
                return Function<R>(func);
            }
            catch (Exception ex)
            {
                if (!exceptionHandler(InternalObject(), ex))
                    throw ex;
            }
            return defaultValue;
        }

        /// <summary>
        /// Release the Lock
        /// </summary>
        public void Dispose()
        {
            // Exits the same kind of lock that the constructor entered. Dispose only once: a
            // second call exits a lock no longer held, and ReaderWriterLockSlim throws.
            switch (_mode)
            {
                //Exit a non-exclusive lock
                case Mode.READ:
                    _lock.ExitReadLock();
                    break;
                //exit upgradable lock
                case Mode.UPGRADE:
                    _lock.ExitUpgradeableReadLock();
                    break;
                //exit exclusive lock
                case Mode.WRITE:
                    _lock.ExitWriteLock();
                    break;
            }
        }
    }

    /// <summary>
    /// Extension Methods for splitting the lock rules in writing thread safe code
    /// </summary>
    public static class MonitorExtensions
    {
        /// <summary>
        /// These wrappers tolerate a null monitor: the action is skipped and functions return
        /// default(R).
        /// </summary>
        public static void ActionSafe<T>(this Monitor<T> that, Action<T> act)
        {
            if (that != null)
                that.Action(act);
        }

        public static void ActionSafe<T>(this Monitor<T> that, Action<T> act, Func<T, Exception, bool> exceptionHandler)
        {
            if (that != null)
                that.Action(act, exceptionHandler);
        }

        public static R FunctionSafe<T, R>(this Monitor<T> that, Func<T, R> func)
        {
            if (that != null)
                return that.Function<R>(func);
            return default(R);
        }

        public static R FunctionSafe<T, R>(this Monitor<T> that, Func<T, R> func, Func<T, Exception, bool> exceptionHandler)
        {
            if (that != null)
                return that.Function<R>(func, exceptionHandler);
            return default(R);
        }
    }
}
