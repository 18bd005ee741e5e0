/*
 * Drains the forest's user sync queue whenever its enqueue event is signalled, handing entries to
 * an ISyncQueueEntryProcessor. With a batch size of 1 it processes entries one by one. Otherwise
 * it dequeues batches, processes account and role operations individually, and groups OU updates
 * and other operations into one call. A one-shot 5 s timer re-signals the enqueue event when items
 * remain that cannot be processed yet. A volatile flag stops overlapping passes, and stopping the
 * worker clears the queue.
 */
using log4net;
using AldaNex.Enterprise.Connector.Workers.Processors;
using AldaNex.Enterprise.Hosting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Timers;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Connector.Workers
{

    public class ForestSyncUserQueueMonitorWorker : AbstractSignalWorker
    {
        /// <summary>
        /// Each instance gets a numbered logger, such as "...-1" then "-2", because the static
        /// counter is initialized before any instance exists.
        /// </summary>
        readonly ILog _logger = LogManager.GetLogger("ForestSyncUserQueueMonitorWorker-" + objectCount++);

        protected override log4net.ILog Logger
        {
            get { return _logger; }
        }

        static int objectCount = 1;

        private readonly ISyncUserAccountQueue _userQueue;
        private readonly Configuration _config;
        private readonly System.Timers.Timer _unProcessedQueueItemsTimer;
        private readonly ISyncQueueEntryProcessor _syncQueueEntryProcessor;

        private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;

        public ForestSyncUserQueueMonitorWorker(Configuration config, ISyncUserAccountQueue userQueue, ISyncQueueEntryProcessor syncQueueEntryProcessor)
            : base("ForestSyncUserQueueMonitor", userQueue.EnqueueEvent,  config.Workers.Timeouts.QueueMonitorWorkerWaitTimeout, WorkerType.SyncUserQueueMonitor)
        {
            if (userQueue == null)
            {
                throw new ArgumentNullException("userQueue");
            }

            _userQueue = userQueue;
            _config = config;
            _syncQueueEntryProcessor = syncQueueEntryProcessor;
            // Fires once after 5000 ms, since AutoReset is false. It is armed again only at the
            // end of a pass that leaves items behind.
            _unProcessedQueueItemsTimer = new System.Timers.Timer(1000 * 5);
            _unProcessedQueueItemsTimer.AutoReset = false;
            _unProcessedQueueItemsTimer.Elapsed += OnUnProcessedQueueItemsTimedEvent;
        }

        private void OnUnProcessedQueueItemsTimedEvent(object sender, ElapsedEventArgs e)
        {
            // EnqueueEvent is the handle given to the base worker, so setting it wakes the loop as
            // if new items had arrived.
            _userQueue.EnqueueEvent.Set();
        }

        protected override bool OnBeforeStop()
        {
            try
            {
                // Pending entries are dropped on stop, and any error while clearing is ignored so
                // stopping continues.
                _userQueue.Clear();
            }
            catch { }
            return base.OnBeforeStop();
        }

        private volatile bool _inLoop = false;

        protected override void OnAfterStart()
        {
            base.OnAfterStart();
        }

        protected override bool OnBeforeLoopAction(EventWaitHandle stopHandle)
        {
            return base.OnBeforeLoopAction(stopHandle);
        }

        /// <summary>
        /// Runs the start and pre-loop hooks and then one pass directly. The result of
        /// OnBeforeLoopAction is not checked.
        /// </summary>
        public void OneLoop(EventWaitHandle stopHandle)
        {
            OnAfterStart();

            OnBeforeLoopAction(stopHandle);

            OnLoopAction(stopHandle);
        }

        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            // Returns at once if a pass is already running, for example when OneLoop is called
            // while the loop thread is busy.
            if (_inLoop)
                return;

            Logger.Info("# Process Forest Sync User Queue Monitor Worker [Start]");
            try
            {
                _inLoop = true;
                _unProcessedQueueItemsTimer.Stop();

                int batchSize = _config.UserSync.UpdateUserBatchSize;

                // Stops as soon as no queued entry can be processed now, even if the queue still
                // holds entries.
                while (_userQueue.Count() > 0 && _userQueue.FirstOrDefault(w => w.CanBeProcessedNow) != null)
                {
                    if (batchSize == 1)
                    {
                        //get only 1 item
                        SyncQueueEntry<string, SyncUserAccount> entry = _userQueue.Dequeue();
                        if (entry != null)
                        {
                            _syncQueueEntryProcessor.ProcessQueueEntry(entry);
                        }
                        continue;
                    }
                    // Waits up to the configured batch timeout to gather up to batchSize entries,
                    // retrying at the fixed interval.
                    List<SyncQueueEntry<string, SyncUserAccount>> dequedItems = _userQueue.Dequeue(batchSize, Connector.Properties.Settings.Default.UserSyncBatchUpdateMaxWaitTimeout, Constants.USER_SYNC_BATCH_UPDATE_RETRY_WAIT_TIMEOUT);
                    if (dequedItems.Any())
                    {
                        List<SyncQueueEntry<string, SyncUserAccount>> updatedOUEntries = new List<SyncQueueEntry<string, SyncUserAccount>>();
                        foreach (var entry in dequedItems)
                        {
                            switch (entry.Operation)
                            {
                                case SyncQueueOperation.AssignContentRole:
                                case SyncQueueOperation.UpsertUserAccount:
                                case SyncQueueOperation.UnassignContentRole:
                                case SyncQueueOperation.DeleteUserAccount:
                                    _syncQueueEntryProcessor.ProcessQueueEntry(entry);
                                    break;
                                // UpdateUserOu and any unlisted operation are collected and sent
                                // together after the batch, in one call.
                                case SyncQueueOperation.UpdateUserOu:
                                default:
                                    updatedOUEntries.Add(entry);
                                    break;
                            }
                        }

                        if (updatedOUEntries.Any())
                        {
                            _syncQueueEntryProcessor.ProcessQueueEntry(updatedOUEntries);
                        }
                    }

                }

                // Leftover entries are ones not yet processable, so the timer wakes the loop again
                // 5 s later.
                if (_userQueue.Count() > 0)
                {
                    //reset the timer back to 5 seconds
                    _unProcessedQueueItemsTimer.Start();
                }

            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error while processing forest user queue: \r\n{0}", ex.ToString());
                // The error is logged with full detail, while health gets only a generic message.
                _syncUserHealth.ReportError("Error while processing forest user queue.");
            }
            finally
            {
                _inLoop = false;
            }

            try
            {
                // A forced collection runs after every pass, even a failed one. Its exceptions are
                // logged and do not reach the caller.
                GC.Collect(3, GCCollectionMode.Forced);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("GC Error - {0}", ex.ToString());
            }
        }
    }
}
