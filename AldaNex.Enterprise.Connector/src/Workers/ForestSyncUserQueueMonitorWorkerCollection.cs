/*
 * Acts as a single worker that passes each lifecycle call (start, stop, pause, resume, dispose) on
 * to a resizable set of ForestSyncUserQueueMonitorWorker instances, all built on the same user
 * queue and entry processor. Status is kept on the collection itself and is not read from the
 * children. SetNumberOfWorkers grows or shrinks the set to match the configured update throughput.
 * It starts new children only when the collection is already Running; children added before Start
 * are started by Start itself.
 */
using AldaNex.Enterprise.Connector.Workers.Processors;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using System;
using System.Collections.ObjectModel;
using log4net;

namespace AldaNex.Enterprise.Connector.Workers
{
    public class ForestSyncUserQueueMonitorWorkerCollection : Collection<ForestSyncUserQueueMonitorWorker>, IWorker
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof (ForestSyncUserQueueMonitorWorkerCollection));

        public string Name
        {
            get { return typeof (ForestSyncUserQueueMonitorWorkerCollection).Name; }
        }

        public bool CanPauseAndResume
        {
            get { return true; }
        }

        /// <summary>
        /// Set by Initialize, Start, Resume, Stop and Dispose; Pause leaves it unchanged.
        /// </summary>
        public WorkerState Status { get; set; }

        public AldaNex.Enterprise.Hosting.WorkerType Workertype
        {
            get { return WorkerType.UpdateUser; }
        }

        public DateTime LastTimeExeucted { get; set; }

        /// <summary>
        /// The same queue instance is handed to every child created in SetNumberOfWorkers and is
        /// counted by QueueCount.
        /// </summary>
        private ISyncUserAccountQueue UserQueue
        {
            get; set;
        }

        public ISyncQueueEntryProcessor SyncQueueEntryProcessor { get; private set; }

        public ForestSyncUserQueueMonitorWorkerCollection(ISyncUserAccountQueue queue, ISyncQueueEntryProcessor syncQueueEntryProcessor)
        {
            UserQueue = queue;
            SyncQueueEntryProcessor = syncQueueEntryProcessor;
        }

        /// <summary>
        /// Each child is disposed but stays in the collection, so Count and a later
        /// SetNumberOfWorkers still include them.
        /// </summary>
        public void Dispose()
        {
            foreach (var x in this)
            {
                x.Dispose();
            }

            Status = WorkerState.Disposed;
        }

        /// <summary>
        /// Only the collection's own status changes here; the children are not touched.
        /// </summary>
        public void Initialize()
        {
            Status = WorkerState.Initialized;
        }

        public void Pause(int millisecondsTimeout)
        {
            foreach (var x in this)
            {
                x.Pause(millisecondsTimeout);
            }
        }

        public void Resume()
        {
            foreach (var x in this)
            {
                x.Resume();
            }
            Status = WorkerState.Running;
        }

        public void Start()
        {
            foreach (var x in this)
            {
                x.Start();
            }
            Status = WorkerState.Running;
        }

        public void Stop(int millisecondsTimeout)
        {
            foreach (var x in this)
            {
                x.Stop(millisecondsTimeout);
            }
            Status = WorkerState.Stopped;
        }

        /// <summary>
        /// Without a queue this reports 0 rather than throwing.
        /// </summary>
        public int QueueCount
        {
            get
            {
                if (UserQueue != null)
                {
                    return UserQueue.Count();
                }

                return 0;
            }
        }

        /// <summary>
        /// Recurses one step at a time until Count equals updateUserThroughput. For example, with a
        /// throughput of 3 and 1 child, two calls each add a worker (starting it if Running), and
        /// the third call returns.
        /// </summary>
        public void SetNumberOfWorkers(Configuration config)
        {
            if (config.UserSync.updateUserThroughput == this.Count)
            {
                return;
            }
            else if (config.UserSync.updateUserThroughput < this.Count)
            {
                // Shrinking disposes and removes the child at index 0, the earliest added one
                // still present.
                var worker = this[0];
                worker.Dispose();//kill it

                this.Remove(worker);
                this.SetNumberOfWorkers(config);
            }
            else if (config.UserSync.updateUserThroughput > this.Count)
            {
                var worker = new ForestSyncUserQueueMonitorWorker(config, this.UserQueue, SyncQueueEntryProcessor);
                this.Add(worker);

                if (Status == WorkerState.Running)
                {
                    worker.Start();
                }

                this.SetNumberOfWorkers(config);
            }   
        }

        /// <summary>
        /// A failure to clear is logged and not rethrown.
        /// </summary>
        public void ClearQueue()
        {
            try
            {
                UserQueue.Clear();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Can not clear the User Queue due to: {0}", ex.ToString());
            }
        }
    }
}
