using System;
using System.Diagnostics;
using System.Threading;
using log4net;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Runs a worker loop on its own background thread. Start initializes the worker if needed and
    /// calls OnBeforeStart on the calling thread; the loop thread then calls OnAfterStart and
    /// repeats OnBeforeLoopAction / OnLoopAction, waiting PauseMillisecondsBetweenLoop after each
    /// pass, until Stop. An exception from a pass is logged and the loop goes on.
    /// </summary>
    public abstract class AbstractWorker : IWorker
    {
        private readonly string _name;
        private readonly WorkerType _workertype;
        private readonly ILog _logger;
        private readonly object _stateLock;
        // Set while the worker is not paused.
        private readonly ManualResetEvent _resumeEvent;
        // Set by the loop thread while it is waiting in a pause.
        private readonly ManualResetEvent _pausedEvent;
        // A new stop event for each Start, so a loop that outlived its Stop timeout never sees the
        // next run's event reset.
        private ManualResetEvent _stopEvent;
        private Thread _thread;
        private volatile WorkerState _state;

        protected AbstractWorker(string name, WorkerType workertype)
        {
            _name = name;
            _workertype = workertype;
            _logger = LogManager.GetLogger(GetType());
            _stateLock = new object();
            _resumeEvent = new ManualResetEvent(true);
            _pausedEvent = new ManualResetEvent(false);
            _state = WorkerState.Uninitialized;
        }

        public string Name
        {
            get { return _name; }
        }

        public WorkerType Workertype
        {
            get { return _workertype; }
        }

        public WorkerState Status
        {
            get { return _state; }
        }

        public bool CanPauseAndResume
        {
            get { return true; }
        }

        public DateTime LastTimeExeucted { get; set; }

        protected virtual ILog Logger
        {
            get { return _logger; }
        }

        /// <summary>
        /// How long the loop waits after each pass before the next one; 0 starts the next pass at
        /// once. Workers change it from their hooks, for example to back off after a failure.
        /// </summary>
        protected int PauseMillisecondsBetweenLoop { get; set; }

        public virtual void Initialize()
        {
            CheckDisposed();
            if (_state < WorkerState.Initialized)
            {
                _state = WorkerState.Initialized;
            }
        }

        public void Start()
        {
            lock (_stateLock)
            {
                CheckDisposed();
                if (_state == WorkerState.Running || _state == WorkerState.Paused)
                {
                    return;
                }

                if (_state < WorkerState.Initialized)
                {
                    Initialize();
                }

                Logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
                if (!OnBeforeStart())
                {
                    Logger.WarnFormat("Worker [{0}] was not started because its start check failed", Name);
                    return;
                }

                Logger.InfoFormat("Starting worker [{0}] ...", Name);
                var stopEvent = new ManualResetEvent(false);
                _stopEvent = stopEvent;
                _resumeEvent.Set();
                _thread = new Thread(() => Run(stopEvent));
                _thread.IsBackground = true;
                _thread.Name = Name;
                _state = WorkerState.Running;
                _thread.Start();
            }
        }

        public void Stop(int millisecondsTimeout)
        {
            Thread thread;
            lock (_stateLock)
            {
                Logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
                if (_state != WorkerState.Running && _state != WorkerState.Paused)
                {
                    Logger.DebugFormat("Unable to stop worker [{0}] because the worker is not running.", Name);
                    return;
                }

                if (!OnBeforeStop())
                {
                    Logger.WarnFormat("Worker [{0}] was not stopped because its stop check failed", Name);
                    return;
                }

                Logger.InfoFormat("Stopping worker [{0}] with timeout of {1} ms...", Name, millisecondsTimeout);
                _stopEvent.Set();
                thread = _thread;
                _state = WorkerState.Stopped;
            }

            var stopwatch = Stopwatch.StartNew();
            // A worker stopping itself from its own loop cannot wait for that loop.
            if (thread != Thread.CurrentThread && !thread.Join(millisecondsTimeout))
            {
                if (millisecondsTimeout != 0)
                {
                    Logger.WarnFormat("Worker [{0}] did not stop within {1} ms; its current pass finishes in the background", Name, millisecondsTimeout);
                }
                return;
            }
            Logger.InfoFormat("Successfully stopped worker [{0}] in {1} ms", Name, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// The loop pauses before its next pass; this waits up to millisecondsTimeout for the
        /// current pass to finish.
        /// </summary>
        public void Pause(int millisecondsTimeout)
        {
            Thread thread;
            lock (_stateLock)
            {
                if (_state != WorkerState.Running)
                {
                    return;
                }

                _resumeEvent.Reset();
                _state = WorkerState.Paused;
                thread = _thread;
            }

            if (thread != Thread.CurrentThread && !_pausedEvent.WaitOne(millisecondsTimeout))
            {
                Logger.DebugFormat("Worker [{0}] pauses after its current pass", Name);
            }
        }

        public void Resume()
        {
            lock (_stateLock)
            {
                if (_state != WorkerState.Paused)
                {
                    return;
                }

                _state = WorkerState.Running;
                _resumeEvent.Set();
            }
        }

        /// <summary>
        /// Called by Start on the calling thread before the loop thread starts; false cancels the
        /// start.
        /// </summary>
        protected virtual bool OnBeforeStart()
        {
            return true;
        }

        /// <summary>
        /// Called on the loop thread before the first pass.
        /// </summary>
        protected virtual void OnAfterStart()
        {
        }

        /// <summary>
        /// Called by Stop before the stop is signalled; false cancels the stop.
        /// </summary>
        protected virtual bool OnBeforeStop()
        {
            return true;
        }

        /// <summary>
        /// Called before each pass; false skips the pass.
        /// </summary>
        protected virtual bool OnBeforeLoopAction(EventWaitHandle stopHandle)
        {
            return !stopHandle.NonBlockIsSet();
        }

        /// <summary>
        /// One pass of the worker's work. stopHandle is set when the worker is asked to stop.
        /// </summary>
        protected abstract void OnLoopAction(EventWaitHandle stopHandle);

        /// <summary>
        /// Waits until the next pass is due; false when the stop handle was set instead.
        /// </summary>
        private protected virtual bool WaitForNextLoop(EventWaitHandle stopHandle)
        {
            return !stopHandle.NonBlockIsSet();
        }

        private void Run(ManualResetEvent stopEvent)
        {
            try
            {
                OnAfterStart();

                while (!stopEvent.NonBlockIsSet())
                {
                    try
                    {
                        if (!WaitForNextLoop(stopEvent))
                        {
                            break;
                        }

                        if (!_resumeEvent.NonBlockIsSet())
                        {
                            _pausedEvent.Set();
                            WaitHandle.WaitAny(new WaitHandle[] { stopEvent, _resumeEvent });
                            _pausedEvent.Reset();
                            if (stopEvent.NonBlockIsSet())
                            {
                                break;
                            }
                        }

                        if (OnBeforeLoopAction(stopEvent))
                        {
                            LastTimeExeucted = DateTime.Now;
                            OnLoopAction(stopEvent);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("Worker [{0}] pass failed due to error '{1}'", Name, e.Message), e);
                    }

                    var pause = PauseMillisecondsBetweenLoop;
                    if (pause > 0)
                    {
                        stopEvent.WaitOne(pause);
                    }
                }
            }
            catch (Exception e)
            {
                // The loop thread must not take the process down; the worker counts as stopped.
                Logger.Error(string.Format("Worker [{0}] loop ended due to error '{1}'", Name, e.Message), e);
                lock (_stateLock)
                {
                    if (_stopEvent == stopEvent && (_state == WorkerState.Running || _state == WorkerState.Paused))
                    {
                        _state = WorkerState.Stopped;
                    }
                }
            }
            Logger.DebugFormat("Worker [{0}] loop exited", Name);
        }

        private void CheckDisposed()
        {
            if (_state == WorkerState.Disposed)
            {
                throw new ObjectDisposedException(string.Format("{0} - {1}", GetType().Name, Name));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the loop without waiting for it and marks the worker Disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_state == WorkerState.Disposed)
            {
                return;
            }

            if (disposing)
            {
                Stop(0);
            }

            _state = WorkerState.Disposed;
            Logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
        }
    }
}
