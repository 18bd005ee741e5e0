using System;
using System.Collections.Generic;
using System.Threading;

namespace AldaNex.Enterprise.Utils
{
    /// <summary>
    /// 
    /// Wraps some commonly ThreadPool Operations. 
    /// 
    /// </summary>
    public class ThreadPoolEx
    {
        private readonly ManualResetEvent _stopEvent;
        

        /// <summary>
        /// What is the minimum time from the first retry that we will ever retry
        /// Default : 30 seconds
        /// </summary>
        public TimeSpan MinRetryBackoff { get; set; }

        /// <summary>
        /// The maximum amount of time after the first retry that we will stop retrying
        /// Default : 60 minutes
        /// </summary>
        public TimeSpan MaxRetryBackoff { get; set; }

        /// <summary>
        /// What is the amount of time we will delay the next try by after the first try fails
        /// Default : 60 seconds
        /// </summary>
        public TimeSpan DeltaRetryBackoff { get; set; }

        public ThreadPoolEx()
        {
            //set up the default values
            MinRetryBackoff = TimeSpan.FromSeconds(30);
            MaxRetryBackoff = TimeSpan.FromMinutes(60);
            DeltaRetryBackoff = TimeSpan.FromSeconds(60);

            _stopEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Work with the ThreadPoolEx
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">IEnumeratorList of objects to work with</param>
        /// <param name="action">Action to apply on each T</param>
        /// <param name="StepCount">The number of items processed in parallel per batch. Default: 0 (all at once)</param>
        /// <param name="throwExceptions">Whether OnException is invoked for exceptions raised by the action.</param>
        /// <param name="OnException">Method to invoke if an exception occurs</param>
        public void Work<T>(System.Collections.IEnumerator items, Action<T> action, int StepCount = 0, bool throwExceptions = true, Action<Exception> OnException = null)
        {
            // Drains the enumerator into a list. Null items and items that are not T are skipped
            // without notice.
            var list = new List<T>();
            while (items.MoveNext())
            {
                if (items.Current != null && items.Current is T)
                    list.Add((T)items.Current);
            }
            Work(list, action, StepCount, throwExceptions, OnException);
        }

        /// <summary>
        /// Work with the ThreadPoolEx  
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">List of items<typeparamref name="T"/> in the list are processed in parallel.</param>
        /// <param name="action">Action to apply on each T</param>
        /// <param name="StepCount">The number of items processed in parallel per batch. Default: 0 (all at once)</param>
        /// <param name="throwExceptions">Whether OnException is invoked for exceptions raised by the action.</param>
        /// <param name="OnException">Method to invoke if an exception occurs</param>
        public void Work<T>(List<T> items, Action<T> action, int StepCount = 0, bool throwExceptions = true, Action<Exception> OnException = null)
        {
            // StepCount 0 runs every item at once. Otherwise items run in batches of StepCount,
            // and each batch finishes before the next starts, so 10 items with StepCount 4 run as
            // 4, 4 and 2.
            if (StepCount == 0)
            {
                Work(items, action, throwExceptions, OnException);
            }
            else
            {
                for (int i = 0; i < items.Count; i = i + StepCount)
                {
                    List<T> small = new List<T>();
                    // Stops at the end of the list, so the last batch may be shorter than
                    // StepCount.
                    for (int j = i; j < (i + StepCount); j++)
                    {
                        if (j >= items.Count)
                            break;

                        small.Add(items[j]);
                    }
                    Work(small, action, throwExceptions, OnException);
                }
            }
        }

        /// <summary>
        /// Real Work with the ThreadPoolEx
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">List of items<typeparamref name="T"/> in the list are processed in parallel.</param>
        /// <param name="action">Action to apply on each T</param>
        /// <param name="throwExceptions">Whether OnException is invoked for exceptions raised by the action.</param>
        /// <param name="OnException">Method to invoke if an exception occurs</param>
        private void Work<T>(List<T> items, Action<T> action, bool throwExceptions = true, Action<Exception> OnException = null)
        {
            //no action specified or no items to operate on.. abort
            if (items.Count == 0 || action == null)
                return;

            // Starts at the item count. Each work item decrements it exactly once in finally, so
            // only the last item to finish sets doneEvent, whether it succeeded or failed.
            var numerOfThreadsNotYetCompleted = items.Count;
            var doneEvent = new ManualResetEvent(false);
            //Go through the items in the items in the list
            for (int i = 0; i < items.Count; i++)
            {
                //Start processig the item in separate Thread.
                ThreadPool.QueueUserWorkItem((object state) =>
                {
                    try 
                    {
                        // The item arrives as the state argument, so each callback gets its own
                        // item rather than a shared loop variable.
                        action((T)state);
                    }
                    catch(Exception ex)
                    {
                        // Exceptions never reach the caller of Work. They go to OnException only
                        // when throwExceptions is true and a handler is given; otherwise they are
                        // dropped.
                        if(throwExceptions && OnException != null)
                            OnException(ex);
                    }
                    finally
                    {
                        //IMPORTANT: Must decrement items so that doneEvent is signaled to return.
                        if (Interlocked.Decrement(ref numerOfThreadsNotYetCompleted) == 0)
                            doneEvent.Set();
                    }
                }, items[i]);
            }
            //Wait for all items to complete
            doneEvent.WaitOne();
        }

        /// <summary>
        /// Predicate Based Thread No-Op where the predicate is 
        /// reevaluated after each pause.
        /// 
        /// Returns when the predicate is true, the retries are used up,
        /// one of the handles is signaled or the minimum timeout has passed.
        /// </summary>
        /// <param name="a">predicate to evaluate; when it is true the wait ends</param>
        /// <param name="retryCount">The Retry Count</param>
        /// <param name="minimumTimeoutMilliseconds">Minimium Number of milliseconds before we even consider this timout</param>
        /// <param name="pauseMilliseconds">pause for this many milliseconds</param>
        /// <param name="additionalHandls">additionalHandles</param>
        /// <returns>Whether the predicate became true</returns>
        public bool SuspendUntil(Func<bool> a, int retryCount, int minimumTimeoutMilliseconds, int pauseMilliseconds, WaitHandle[] additionalHandls = null)
        {
            var threadWaitResult = WaitHandle.WaitTimeout;
            var predicateMet = false;

            var startTime = DateTime.Now;

            if (additionalHandls == null)
            {
                // With no handles given, a single event that is never set makes WaitAny act as a
                // plain pause of pauseMilliseconds.
                additionalHandls = new WaitHandle[] { new ManualResetEvent(false) };
            }


            do
            {
                //decrement retry count.. if we are done retrying, abort
                if (Interlocked.Decrement(ref retryCount) <= 0)    
                {
                    break; //no need to wait, leave predicateMet = false
                }

                //check predicate and return if predicate is true
                if (a())
                {
                    // predicateMet is the return value and is set true only here, so true means the
                    // predicate held.
                    predicateMet = true;
                    break;
                }

                //predicated failed -- wait 
                threadWaitResult = WaitHandle.WaitAny(additionalHandls, pauseMilliseconds);    
                // After each full pause, retrying continues only while less than
                // minimumTimeoutMilliseconds has passed since the start. For example, a 100 ms
                // pause with a 1000 ms minimum stops after about 10 pauses, unless the retries run
                // out first.
                if (threadWaitResult == WaitHandle.WaitTimeout)                                //pauseMilliseconds elapsed while waiting last
                {                                                                             //we keep retrying until the minimum timeout has passed
                    var now1 = DateTime.Now;                                                    //compute the time passed so far..
                    var elapsedSeconds = now1.Subtract(startTime);                              //so that we can abort when minimumTimeoutMilliseconds are passed.
                    if (elapsedSeconds.TotalMilliseconds < minimumTimeoutMilliseconds)
                        continue;
                    else
                        break;                                                                // we are done. quit.
                }
                else
                {              //one of the handles was signaled
                    // A signaled handle ends the wait at once and returns false.
                    break;     //immediate exit
                }
            }
            while (true);
            return predicateMet;
        }
    }
}
