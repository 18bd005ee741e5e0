using System;
using System.Threading;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// A worker whose passes run when LoopSignalEvent is set or LoopSignalTimeout has passed,
    /// whichever comes first. A loop signal created already set makes the first pass run at start.
    /// </summary>
    public abstract class AbstractSignalWorker : AbstractWorker
    {
        private readonly EventWaitHandle _loopSignalEvent;
        private readonly TimeSpan _loopSignalTimeout;
        // DateTime ticks of the end of the current wait; read by other threads.
        private long _nextExecutionTicks;

        /// <summary>
        /// Without a timeout the worker runs only when signalled, unless LoopSignalTimeout is
        /// overridden.
        /// </summary>
        protected AbstractSignalWorker(string name, EventWaitHandle loopSignal, WorkerType workertype)
            : this(name, loopSignal, Timeout.InfiniteTimeSpan, workertype)
        {
        }

        protected AbstractSignalWorker(string name, EventWaitHandle loopSignal, TimeSpan loopTimeout, WorkerType workertype)
            : base(name, workertype)
        {
            _loopSignalEvent = loopSignal;
            _loopSignalTimeout = loopTimeout;
            _nextExecutionTicks = DateTime.MinValue.Ticks;
        }

        /// <summary>
        /// Setting it runs the next pass at once.
        /// </summary>
        public EventWaitHandle LoopSignalEvent
        {
            get { return _loopSignalEvent; }
        }

        /// <summary>
        /// The longest wait between passes; read once at the start of each wait.
        /// </summary>
        public virtual TimeSpan LoopSignalTimeout
        {
            get { return _loopSignalTimeout; }
        }

        /// <summary>
        /// Time left until the timeout of the current wait; zero while a pass is running.
        /// </summary>
        public TimeSpan ShoulExecuteWithin
        {
            get
            {
                var remaining = new DateTime(Interlocked.Read(ref _nextExecutionTicks)) - DateTime.Now;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        private protected override bool WaitForNextLoop(EventWaitHandle stopHandle)
        {
            var timeout = LoopSignalTimeout;
            var next = timeout < TimeSpan.Zero ? DateTime.MaxValue : DateTime.Now.Add(timeout);
            Interlocked.Exchange(ref _nextExecutionTicks, next.Ticks);

            var signalled = WaitHandle.WaitAny(new WaitHandle[] { stopHandle, _loopSignalEvent }, timeout);

            Interlocked.Exchange(ref _nextExecutionTicks, DateTime.MinValue.Ticks);
            return signalled != 0;
        }
    }
}
