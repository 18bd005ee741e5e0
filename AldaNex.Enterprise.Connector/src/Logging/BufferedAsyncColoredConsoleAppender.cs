/*
 * Moves console writing off the logging thread. Each Append puts events on a concurrent queue and
 * starts a BackgroundWorker if it is idle. The worker drains the queue through the
 * ColoredConsoleAppender base. Both Append overloads and the completion handler run the start
 * check under _startLock, and the handler restarts the worker when events were queued after its
 * drain loop ended.
 */
using log4net.Appender;
using log4net.Core;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace AldaNex.Enterprise.Connector.Logging {
    /// <summary>
    /// Async Console Appender since the standard ColoredConsoleAppender we use has synchronous performance and blocks log 
    /// calls while the console is being written to (this is slow)
    /// </summary>
    public class BufferedAsyncColoredConsoleAppender : ColoredConsoleAppender {
        private ConcurrentQueue<LoggingEvent> _queue;
        private BackgroundWorker _worker;
        private readonly object _startLock = new object();

        public BufferedAsyncColoredConsoleAppender() {
            _queue = new ConcurrentQueue<LoggingEvent>();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_process_queue;
            _worker.RunWorkerCompleted += _worker_completed;
        }

        /// <summary>
        /// Catches events queued after the drain loop found the queue empty but while IsBusy was
        /// still true, so Append skipped the start; without this they would wait for the next log
        /// call.
        /// </summary>
        private void _worker_completed(object sender, RunWorkerCompletedEventArgs e) {
            lock(_startLock) {
                if(!_queue.IsEmpty && !_worker.IsBusy) {
                    _worker.RunWorkerAsync();
                }
            }
        }

        private void _worker_process_queue(object sender, DoWorkEventArgs e) {
            while(_queue.Count > 0) {
                LoggingEvent loggingEvent;
                if(_queue.TryDequeue(out loggingEvent)) {
                    base.Append(loggingEvent);
                }
            }
        }

        protected override void Append(LoggingEvent loggingEvent) {
            // Partial fixing captures the event's volatile data now, because the event is rendered
            // later on the worker thread.
            loggingEvent.Fix = FixFlags.Partial;
            _queue.Enqueue(loggingEvent);

            // Checking IsBusy and starting under one lock keeps two threads from both calling
            // RunWorkerAsync, which throws while the worker is running.
            lock(_startLock) {
                if(!_worker.IsBusy) {
                    _worker.RunWorkerAsync();
                }
            }
        }

        protected override void Append(LoggingEvent[] loggingEvents) {
            foreach(var loggingEvent in loggingEvents) {
                loggingEvent.Fix = FixFlags.Partial;
                _queue.Enqueue(loggingEvent);
            }

            lock(_startLock) {
                if(!_worker.IsBusy) {
                    _worker.RunWorkerAsync();
                }
            }
        }
    }
}
