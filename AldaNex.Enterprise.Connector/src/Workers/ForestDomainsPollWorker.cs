/*
 * Polls Active Directory on each loop pass to discover the forest's domains and schema and hands
 * the result to the forest controller. The constructor reads its wait timeouts from application
 * settings. Initialize must run before the loop because it builds the discovery service, which
 * reports found domains to the controller and writes debug output through LogAction. Each pass
 * after the first runs one discovery, times it, sends the forest data to the controller, then
 * clears its schema classes before disposal. Two static flags, shared by every instance in the
 * process, skip the very first pass and turn away a pass while another is still marked as syncing.
 */
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Workers;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Services;
using AldaNex.Enterprise.Utils;
using ServiceStack.Common.Extensions;
using System;
using System.Diagnostics;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Workers
{
    public class ForestDomainsPollWorker : AbstractSignalWorker
    {
        private IConnectorEventService _eventService;
        private readonly ForestServiceConfiguration _config;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ForestDomainsPollWorker));

        public TimeSpan MinWaitTimeout { get; set; }
        public TimeSpan MaxWaitTimeout { get; set; }
        public TimeSpan DirectoryConnectRetryTimeout { get; set; }
        public ForestConnectorController Forest { get; set; }
        /// <summary>
        /// The loop wait is MinWaitTimeout, rebuilt from its total seconds.
        /// </summary>
        public override TimeSpan LoopSignalTimeout
        {
            get { return TimeSpan.FromSeconds(MinWaitTimeout.TotalSeconds); }
        }
        /// <summary>
        /// Static, so a sync in progress turns away passes of every instance; it is set and cleared
        /// only in OnLoopAction.
        /// </summary>
        private static bool _CurrentlySyncing = false;
        /// <summary>
        /// Static and never reset, so only the first pass in the whole process is skipped, not the
        /// first pass of each instance.
        /// </summary>
        private static volatile bool _SkippedFirstRun = false;
        private ActiveDirectoryDiscoveryService _discoveryService;
        public string[] DomainControllerWhiteList { get; set; }

        public ForestDomainsPollWorker(ForestConnectorController forest, EventWaitHandle waitHandle,
                                          IConnectorEventService eventService, ForestServiceConfiguration config)
            : base("ForestDomainsPoll", waitHandle, WorkerType.ForestDomainsPollWorker)
        {
            _config = config;
            MinWaitTimeout = Settings.Default.MinSyncPollWorkerWaitTimeout;
            MaxWaitTimeout = Settings.Default.MaxSyncPollWorkerWaitTimeout;
            
            _eventService = eventService;
            Forest = forest;
        }

        public override void Initialize()
        {
            base.Initialize();
            _discoveryService = new ActiveDirectoryDiscoveryService(
                DomainControllerWhiteList,
                Settings.Default.IsFindAllDomainControllersEnabled,
                Settings.Default.LdapConnectionUseServerDnsName,
                new EventHandler(Forest.OnDomainFound),
                _config.FinalCall,
                LogAction,
                LogAction);
        }

        /// <summary>
        /// Swallows any exception from the logger so that a logging failure cannot break the
        /// discovery service that calls back here.
        /// </summary>
        private void LogAction(string data)
        {
            try
            {
                _logger.Debug(data);
            }
            catch 
            {
                
            }
        }

        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            Logger.Debug("########################################ForestDomainsPollWorker - > OnAction###########################");

            // The first signalled pass only sets the flag and returns, so discovery begins on the
            // second pass.
            if (_SkippedFirstRun == false)
            {
                Logger.Warn("ForestDomainsPollWorker Skipping first run");
                _SkippedFirstRun = true;
                return;
            }

            if (_CurrentlySyncing)
            {
                Logger.Warn("Syncronization is currently underway. this request is ignored");
                return;
            }

            try
            {
                _CurrentlySyncing = true;
                LoggerEx.BigSection(_logger, "DIRECTORY SCAN STARTING NOW");
                var sw = Stopwatch.StartNew();
                {
                    using (var ForestData = _discoveryService.GetDirectoryForestV2())
                    {
                        // The stopwatch stops before the data is sent, so the logged time covers
                        // discovery alone.
                        sw.Stop();
                        LoggerEx.BigSection(_logger, string.Format("DISCOVERY COMPLETED IN: {0}", sw.Elapsed.ToStringX()));
                        Forest.SendUserSchemaToOL(ForestData);
                        // Schema classes are cleared after sending and before disposal; any
                        // exception here is ignored, so the using block still disposes the data.
                        Helpers.noexception(() => ForestData.DirectorySchemaClass.Clear());
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a pass run before Initialize, is logged by message only
                // and ends this pass; finally still clears the syncing flag.
                Logger.ErrorFormat("Exited oneloop on each DirectorySyncPollWorker. {0} ", e.Message);
            }
            finally
            {
                _CurrentlySyncing = false;
            }
        }
    }
}
