/*
 * Runs a full user synchronization across the forest's domains, with one pass at a time guarded by
 * a static flag that the health worker also reads. A pass is skipped when the queue monitor's
 * backlog is large relative to the user repository, unless forcing is configured. On the first
 * pass it populates the user repository. It then runs a directory sync on each qualifying domain
 * and feeds the entries into the queue monitor's processor. Errors are logged and reported to the
 * shared SyncUserHealth.
 */
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using System;
using System.Linq;
using System.Threading;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Connector.Workers
{
    public class ForestSyncPollWorker : AbstractSignalWorker
    {
        ForestServiceConfiguration _config;

        static readonly ILog _logger = LogManager.GetLogger(typeof(ForestSyncPollWorker));
        /// <summary>
        /// Static, so it is shared by every instance and read by ForestHealthWorker. It is set and
        /// cleared only inside OnLoopAction.
        /// </summary>
        public static bool _CurrentlySyncing = false;

        public bool PullRepositoryNext { get; set; }

        public TimeSpan MinWaitTimeout { get; set; }
        public TimeSpan MaxWaitTimeout { get; set; }
        public TimeSpan DirectoryConnectRetryTimeout { get; set; }

        public ForestConnectorController Forest { get; set; }

        private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;

        /// <summary>
        /// Always the fixed minimum wait. MaxWaitTimeout and DirectoryConnectRetryTimeout play no
        /// part here.
        /// </summary>
        public override TimeSpan LoopSignalTimeout
        {
            get
            {
                //return the minimum wait time
                return TimeSpan.FromSeconds(MinWaitTimeout.TotalSeconds);
            }
        }

        public ForestSyncPollWorker(ForestConnectorController forest, EventWaitHandle waitHandle, ForestServiceConfiguration config)
            : base("ForestSyncPoll", waitHandle, WorkerType.UserSync)
        {

            MinWaitTimeout = Properties.Settings.Default.MinSyncPollWorkerWaitTimeout;
            MaxWaitTimeout = Properties.Settings.Default.MaxSyncPollWorkerWaitTimeout;
            Forest = forest;
            // True at construction, so only the first pass that gets past the backlog check pulls
            // the repository.
            PullRepositoryNext = true;
            _config = config;
        }

        /// <summary>
        /// Lets callers run one sync pass directly, outside the signal loop. The _CurrentlySyncing
        /// guard still applies.
        /// </summary>
        public void OneLoop(EventWaitHandle stopHandle)
        {
            OnLoopAction(stopHandle);
        }

        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            Logger.InfoFormat("# {0} Attempting to start full syncronization", Name);

            if (_CurrentlySyncing)
            {
                Logger.Warn("Syncronization is currently underway. this request is ignored");
                return;
            }

            // Logs and returns "", so it can sit inside the LINQ projection and filter below as a
            // side effect. The == "" test is always true.
            Func<string, string> logit = (s) => { _logger.Debug(s); return ""; };

            try
            {
                _CurrentlySyncing = true;



                var queueMonitor = Forest.FindForestWorker<ForestSyncUserQueueMonitorWorkerCollection>();


                var repositoryUserCount = Forest.Sum(d => d.UserRepository.Count());
                // Skips when the backlog exceeds the repository size times the multiplier. With
                // 1000 repository users and a multiplier of 2, a queue of 2500 skips the pass
                // while 1500 runs it. An empty queue, an empty repository or no queue monitor
                // never skips.
                if (_config.ForceSyncRegardlessOfQUeue == false && queueMonitor != null && queueMonitor.QueueCount > 0 && repositoryUserCount > 0 && queueMonitor.QueueCount > (repositoryUserCount * _config.RepoSizeMultiplierFilter))
                {
                    Logger.WarnFormat("Syncronization is currently underway. this request is ignored [{0}] users in the queue", queueMonitor.QueueCount);
                }
                else
                {

                    _logger.DebugFormat("+++++++++++PullRepositoryNext [{0}]", this.PullRepositoryNext);
                    if (PullRepositoryNext)
                    {
                        Forest.PopulateAldaNexUserRepository();
                        PullRepositoryNext = false;
                    }

                    LoggerEx.BigSection(Logger, string.Format("Forest sync for each DirectorySyncPollWorker. ({0} : domains currently in list) Only ones with the worker and (either have users in the repository (OL) or have ou selections)) START", Forest.Count), "*");
                    // As written, && binds tighter than ||, so a domain is kept if it has a
                    // DirectorySyncPoll worker with OUCount > 0, or if its user repository is
                    // non-empty. The list is materialized before the loop starts.
                    foreach (ConnectorController domain in Forest.Select(f => new { f, dummy = logit(string.Format("*****[{0}] --> Has DirectorySyncPoll [{1}]", f.DistinguishedName, f.HasWorker(WorkerType.DirectorySyncPoll))) }).Where(a => a.f.HasWorker(WorkerType.DirectorySyncPoll) && logit(string.Format("*****[{2}] --> OUTCount [{0}] --> UserRepository [{1}]", a.f.GetWorker<DirectorySyncPollWorker>(WorkerType.DirectorySyncPoll).OUCount, a.f.UserRepository.Count(), a.f.DistinguishedName)) == "" && a.f.GetWorker<DirectorySyncPollWorker>(WorkerType.DirectorySyncPoll).OUCount > 0 || a.f.UserRepository.Count() > 0).Select(a => a.f).ToList())
                    {
                        LoggerEx.BigSection(Logger, string.Format("Directory sync on {0} [{1} in repository] START", domain.DistinguishedName, domain.UserRepository.Count()), "*");

                        // A domain selected only for its repository users may have no worker yet,
                        // so one is added before GetWorker.
                        if (!domain.HasWorker(WorkerType.DirectorySyncPoll))
                        {
                            domain.AddWorke_DirectorySyncPollWorker();
                        }

                        DirectorySyncPollWorker directorySyncPollWorker =
                      domain.GetWorker<DirectorySyncPollWorker>(WorkerType.DirectorySyncPoll);

                        // queueMonitor may be null, as the check above allows; the domain is skipped then.
                        if (queueMonitor == null)
                        {
                            Logger.WarnFormat("No queue monitor worker in forest, directory sync on {0} skipped", domain.DistinguishedName);
                            continue;
                        }
                        // Each domain gets a fresh unsignalled event. Found entries are handed to
                        // the queue monitor's shared processor.
                        directorySyncPollWorker.StartSync(new AutoResetEvent(false), queueMonitor.SyncQueueEntryProcessor);

                        Helpers.noexception(() =>
                        {
                            domain.LastPotentialUserCount = directorySyncPollWorker.PotentialUserCount;
                        });
                        LoggerEx.BigSection(Logger, string.Format("Directory sync on {0} COMPLETE", domain.DistinguishedName), "*");
                    }

                    LoggerEx.BigSection(Logger, string.Format("Forest sync for each DirectorySyncPollWorker. ({0} : domains currently in list) COMPLETE", Forest.Count), "*");

                }

            }
            catch (Exception e)
            {
                // The pass ends at the first failing domain, and later domains are not synced this
                // time.
                string msg = string.Format("Exited oneloop on each ForestSyncPollWorker. {0} ", e.Message);
                Logger.Error(msg);
                _syncUserHealth.ReportError(msg);
            }
            finally
            {
                // Cleared even on failure, so the next signal can start a new pass.
                _CurrentlySyncing = false;
            }
        }
    }
}
