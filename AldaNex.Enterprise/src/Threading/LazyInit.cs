/*
 * Delays building a reference-type value until Value is first read, and calls the supplied factory
 * under a lock so that racing readers share one result. LazyInit<T> keeps its lock object for its
 * whole life. LazyInitOnlyOnce<T> creates its lock on first demand and drops both the lock and the
 * factory once a non-null value exists. In both, a factory that returns null is called again on
 * the next read.
 */
using System;
using System.Threading;

namespace AldaNex.Enterprise.Threading
{
    public class LazyInit<T> where T:class
    {
        private Func<T> m_init;
        private T m_value;
        private Object m_sync;
 
        public LazyInit(Func<T> init)
        {
            m_sync = new object();
            m_init = init;
            m_value = default(T);
        }

        public T Value
        {
            get
            {
                if (m_value == null)
                {
                    lock(m_sync)
                    {
                        // Checked again inside the lock, since another thread may have set the
                        // value while this one waited.
                        if (m_value == null)
                        {
                            Thread.MemoryBarrier();
                            m_value = m_init();
                        }
                    }
                }
                return m_value;
            }
        }
    }

    public struct LazyInitOnlyOnce<T> where T:class
    {
        private Func<T> m_init;
        private T m_value;
        private Object m_syncLock;

        public LazyInitOnlyOnce(Func<T> init)
        {
            m_init = init;
            m_value = default(T);
            m_syncLock = null;
        }

        public T Value
        {
            get
            {
                if (m_value == null)
                {
                    var tempSyncLock = new Object();
                    // CompareExchange stores tempSyncLock only if no lock is stored and returns
                    // the earlier value; a null there means ours was stored, so all racers lock
                    // one object.
                    var syncLock = Interlocked.CompareExchange(ref m_syncLock, tempSyncLock, null) ?? tempSyncLock;
    
                    lock(syncLock)
                    {
                        if (m_value == null)
                        {
                            m_value = m_init();
                        }

                        if (m_value != null)
                        {
                            m_syncLock = null;
                            m_init = null;
                        }
                    }
                }
                return m_value;
            }
        }
    }
}
