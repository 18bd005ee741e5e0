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

        public BufferedAsyncColoredConsoleAppender() {
            _queue = new ConcurrentQueue<LoggingEvent>();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_process_queue;
        }

        private void _worker_process_queue(object sender, DoWorkEventArgs e) {
            while(_queue.Count > 0) {
                LoggingEvent loggingEvent;
                if(_queue.TryDequeue(out loggingEvent)) {
                    // The console write happens here on the worker thread, so the logging caller
                    // does not wait for it.
                    base.Append(loggingEvent);
                }
            }
        }

        protected override void Append(LoggingEvent loggingEvent) {
            _queue.Enqueue(loggingEvent);

            // RunWorkerAsync throws while the worker is busy, so it is started only when idle. A
            // running worker takes the new event from the queue.
            if(!_worker.IsBusy) {
                _worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// The whole batch is queued in order before the worker is started, once.
        /// </summary>
        protected override void Append(LoggingEvent[] loggingEvents) {
            foreach(var loggingEvent in loggingEvents) {
                _queue.Enqueue(loggingEvent);
            }

            if(!_worker.IsBusy) {
                _worker.RunWorkerAsync();
            }
        }
    }
}
