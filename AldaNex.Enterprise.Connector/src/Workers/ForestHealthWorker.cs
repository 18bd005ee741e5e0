/*
 * Periodically builds and publishes a health report for the forest connector, then writes the same
 * report to a dedicated health log. The first loop pass only schedules the next run, so the first
 * report comes one MinWaitTimeout later. Each later pass fills the shared HealthReport.Instance
 * singleton: profile, timings, cloud settings, sync state (read from ForestSyncPollWorker's static
 * flag and the queue monitor), and per-domain DirectoryHealth plus a roll-up across domains. It
 * publishes the report through IConnectorHealthService and logs it with thread, memory and a
 * config snapshot taken once at construction. Finally it resets the per-cycle metrics and lets the
 * forest reload its configuration.
 */
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Models.Health;
using AldaNex.Enterprise.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Workers
{
    public class ForestHealthWorker : AbstractSignalWorker
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(ForestHealthWorker));
        static readonly ILog _healthLogger = LogManager.GetLogger("HealthReportLogger");

        private IConnectorHealthService _healthService;
        private readonly string _adcConfigLog;
        private ServerInfo _serverInfo;
        private ForestServiceConfiguration _config;
        /// <summary>
        /// True until the first OnLoopAction call, which only sets the schedule and returns without
        /// building a report.
        /// </summary>
        private bool _skip = true;
        /// <summary>
        /// Starts at MinValue, so the first LoopSignalTimeout read sees a negative interval and
        /// falls back to MinWaitTimeout.
        /// </summary>
        private DateTime _nextExpectedExecutionTime = DateTime.MinValue;
        public ForestHealthWorker(ForestConnectorController forest, EventWaitHandle waitHandle, ForestServiceConfiguration config, IConnectorHealthService healthService)
            : base("ForestHealth", waitHandle, WorkerType.UserSyncHealth)
        {
            _healthService = healthService;
            MinWaitTimeout = Properties.Settings.Default.MinSyncPollWorkerWaitTimeout;
            MaxWaitTimeout = Properties.Settings.Default.MaxSyncPollWorkerWaitTimeout;
            Forest = forest;
            _config = config;
            // Built once here, so setting changes made after construction do not show in the
            // logged "Config Variables" section.
            _adcConfigLog = GetAdcConfigInfo(forest);
            _serverInfo = ServerInfo.GetServerInfo();
        }
        public ForestConnectorController Forest { get; set; }

        public TimeSpan MinWaitTimeout { get; set; }
        public TimeSpan MaxWaitTimeout { get; set; }

        /// <summary>
        /// Returns the time left until _nextExpectedExecutionTime, capped to (0, MinWaitTimeout].
        /// With a 60 s minimum and the next run due in 20 s it returns 20 s. If that time has
        /// passed or is more than 60 s away, it returns 60 s. This getter has a side effect, so
        /// reading it also moves the schedule.
        /// </summary>
        public override TimeSpan LoopSignalTimeout
        {
            get
            {
                //get the next execution interval
                double interval = _nextExpectedExecutionTime.Subtract(DateTime.Now).TotalSeconds;

                //ensure it is always positive and below the min wait timeout
                if (interval <= 0 || interval > MinWaitTimeout.TotalSeconds)
                {
                    // Out-of-range intervals restart the schedule from now, so a missed or far-off
                    // time does not stall the loop.
                    interval = MinWaitTimeout.TotalSeconds;

                    //set when the next execution will occur
                    _nextExpectedExecutionTime = DateTime.Now.AddSeconds(interval);
                }
                //return execution interval
                return TimeSpan.FromSeconds(interval);
            }
        }

        /// <summary>
        /// Snapshots connector settings plus the forest's include/exclude domains and security
        /// group filter into one text block for the health log.
        /// </summary>
        private string GetAdcConfigInfo(ForestConnectorController forest)
        {

            var adcConfigInfo = new AdcConfigInfo()
            {
                ChangeNotificationMethod = Connector.Properties.Settings.Default.ChangeNotificationMethod,
                ChangeNotificationPollInterval = Connector.Properties.Settings.Default.ChangeNotificationPollInterval,
                PinnedCertificateHash = Connector.Properties.Settings.Default.PinnedCertificateHash,
                IsFindAllDomainControllersEnabled = Connector.Properties.Settings.Default.IsFindAllDomainControllersEnabled,
                UserSyncUniversalGroupEnabled = Connector.Properties.Settings.Default.UserSyncUniversalGroupEnabled,
                DssoTranslateWindowsUserNameToDNUsingUpn = Connector.Properties.Settings.Default.DssoTranslateWindowsUserNameToDNUsingUpn,
                UserSyncDomainNameAsAttr = Connector.Properties.Settings.Default.UserSyncDomainNameAsAttr,
                UserSyncDefaultFirstName = Connector.Properties.Settings.Default.UserSyncDefaultFirstName,
                UserSyncDefaultLastName = Connector.Properties.Settings.Default.UserSyncDefaultLastName,
                UserSyncNetBiosNameAsAttr = Connector.Properties.Settings.Default.UserSyncNetBiosNameAsAttr,
                MaxConcurrentHttpListenerRequests = Connector.Properties.Settings.Default.MaxConcurrentHttpListenerRequests,
                IncludeDomains = forest.Config.ForestService.IncludeDomains,
                ExcludeDomains = forest.Config.ForestService.ExcludeDomains,
                UseKerberosUnderSSO = Connector.Properties.Settings.Default.UseKerberosUnderSSO,
                DisablePopulateManagers = Connector.Properties.Settings.Default.DisablePopulateManagers,
                SuperMuxPort = Connector.Properties.Settings.Default.SuperMuxPort,
                DefaultConnectionLimit = Connector.Properties.Settings.Default.DefaultConnectionLimit,
                TargetSecurityGroupsFilter = forest.Config.UserSync.TargetSecurityGroupsFilter

            };

            return adcConfigInfo.ToString();
        }




        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            // The first pass only arms the schedule. Publishing starts on the second pass.
            if (_skip)
            {
                _skip = false;

                //set next cycle execution time
                _nextExpectedExecutionTime = DateTime.Now.AddSeconds(MinWaitTimeout.TotalSeconds);

                return;
            }


            var stopwatch = Stopwatch.StartNew();

            _logger.Debug("LoopAction started");

            //set next cycle execution time for an other instance
            _nextExpectedExecutionTime = _nextExpectedExecutionTime.AddSeconds(MinWaitTimeout.TotalSeconds);


            // A process-wide singleton. The sync workers also take SyncUserHealth from it, and its
            // metrics are reset at the end of this pass.
            var report = HealthReport.Instance;
            report.ConnectorId = Forest.Config.Connector.Id;

            var cloudConfigInfo = new CloudConfigInfo()
            {
                DirectoryId = Forest.Config.Connector.DirectoryId,
                UpdateUserBatchSize = Forest.Config.UserSync.UpdateUserBatchSize,
                UpdateUserBatchTimeout = Forest.Config.UserSync.UpdateUserBatchTimeout,
                UpdateUserThroughput = Forest.Config.UserSync.updateUserThroughput,
                UseStatusMethod2 = Forest.Config.UseStatusMethod2
            };

            report.Init(
                connectorProfile: Forest.ActiveProfile,
                loopSignalTimeout: LoopSignalTimeout,
                lastTimeExeucted: Forest.Worker_ForestDomainsPollWorker.LastTimeExeucted,
                cloudConfigInfo: cloudConfigInfo,
                serverInfo: _serverInfo);

            // User sync fields are only filled for the Source profile. For other profiles, this
            // pass does not set them.
            if (Forest.ActiveProfile == ConnectorProfile.Source)
            {
                report.lastUserSync = Forest.Worker_ForestSyncPollWorker.LastTimeExeucted;
                report.NextUserSyncMustExecuteWithin = Forest.Worker_ForestSyncPollWorker.ShoulExecuteWithin;
                // Static flag owned by ForestSyncPollWorker. It is true only while a full sync
                // pass is running there.
                report.currentlySyncing = ForestSyncPollWorker._CurrentlySyncing;
                report.userQueueCount = Forest.ForestSyncUserQueueMonitorWorkerCollection.QueueCount;
            }

            foreach (var forestItem in Forest)
            {

                // The domain's own DirectoryHealth object is added, and the lines below fill
                // fields on that same object, so the report sees those updates.
                report.entries.Add(forestItem.DirectoryHealth);

                Helpers.noexception(() => { forestItem.DirectoryHealth.canReachDC = forestItem.DirectoryService.Connected; });

                // A domain without a DirectorySyncPoll worker reports 0 OUs, and one without a
                // change notification worker reports "NO" for event listening.
                Helpers.noexception(() => { forestItem.DirectoryHealth.OUCount = forestItem.HasWorker(WorkerType.DirectorySyncPoll) ? forestItem.GetWorker<DirectorySyncPollWorker>(WorkerType.DirectorySyncPoll).OUCount : 0; });

                Helpers.noexception(() => { forestItem.DirectoryHealth.listeningToEvents = forestItem.HasWorker(WorkerType.DirectoryChangeNotificationPoll) ? forestItem.GetWorker<DirectoryChangeNotificationWorker>(WorkerType.DirectoryChangeNotificationPoll).Status.ToString() : "NO"; });

                // Counts and poll times are summed across domains, while the last event time keeps
                // the latest one. For example, domains with 100 and 250 potential users add 350 to
                // the roll-up.
                Helpers.noexception(() =>
                {
                    report.DirectoryRollupHealth.PotentialUserCount += forestItem.DirectoryHealth.SyncStatus.potentialUserCount;
                    report.DirectoryRollupHealth.TimeTakenToPoll += forestItem.DirectoryHealth.SyncStatus.timeTakenToPoll.TotalSeconds;
                    report.DirectoryRollupHealth.RealTimeEventsCount += forestItem.DirectoryHealth.ADEventStatus.changeRate;
                    report.DirectoryRollupHealth.RealTimeAvgEventsCount += forestItem.DirectoryHealth.ADEventStatus.chnageRateAvg;
                    if (forestItem.DirectoryHealth.ADEventStatus.LastTimeEventNotificationReceived > report.DirectoryRollupHealth.LastTimeEventNotificationReceived)
                    {
                        report.DirectoryRollupHealth.LastTimeEventNotificationReceived = forestItem.DirectoryHealth.ADEventStatus.LastTimeEventNotificationReceived;
                    }
                });
            }

            try
            {
                _logger.Debug("Publish health report");
                _healthService.Publish(report);
            }
            catch (Exception ex)
            {
                // A failed publish is only logged, so the local health log below is still written.
                _logger.ErrorFormat("Following error occured while publishing health :{0}", ex);
            }



            StringBuilder healthBuilder = new StringBuilder(new string('#', 75));
            Helpers.noexception(() => { healthBuilder.Append(report.ToString()); }, _logger);
            Helpers.noexception(() =>
            {
                healthBuilder.AppendFormat("{0}ADC Version: {1}{0}", Environment.NewLine, Configuration.VersionDetails);

                int availableCPUThreads, availableIoThreads;
                ThreadPool.GetAvailableThreads(out availableCPUThreads, out availableIoThreads);

                int maxCPUThreads, maxIoThreads;
                ThreadPool.GetMaxThreads(out maxCPUThreads, out maxIoThreads);

                Process proc = Process.GetCurrentProcess();
                // Pool threads in use are counted as maximum minus available worker threads. With
                // 32767 max and 32760 available, 7 are in use.
                var poolThreadInUse = maxCPUThreads - availableCPUThreads;
                var memoryInUse = proc.PrivateMemorySize64 / 1024;
                healthBuilder.AppendFormat("{0}Diagnostics Info: Using {1} PoolThreads of {2} TotalThreads, {3:#,###}MB Memory. {0}{4}", Environment.NewLine, poolThreadInUse, proc.Threads.Count, memoryInUse, Constants.SEPERATOR_MINUS);

                // Placeholder {2} is a newline, {1} the separator line and {0} the config snapshot
                // built in the constructor.
                healthBuilder.AppendFormat("{2}{2}Config Variables:{2}{1}{2}{0}{2}{1}{2}", _adcConfigLog, Constants.SEPERATOR_MINUS, Environment.NewLine);
            });

            Helpers.noexception(() => { healthBuilder.AppendFormat("{0}healthReportJson: {1}", Environment.NewLine, report.ToJsonString()); }, _logger);

            Helpers.noexception(() =>
            {
                _healthLogger.Info(healthBuilder.ToString());
            }, _logger);

            // Runs only after the report has been published and logged, so the values from this
            // cycle are emitted before the reset.
            foreach (var forestItem in Forest)
            {
                forestItem.DirectoryHealth.SetADEventCycle();
            }
            report.ResetHealthMetrics();
            // Runs last, after health for the current configuration has been recorded.
            Forest.ReloadConfigurationIfDifferentProfile(true);

            _logger.DebugFormat("LoopAction completed in : {0} ms", stopwatch.ElapsedMilliseconds);
        }
    }
}
