/*
 * Coordinates Active Directory synchronisation for a whole forest: the controller is itself a list
 * of per-domain ConnectorController objects and takes connector, configuration and directory
 * messages through its own event aggregator. Start fetches configuration with retries, builds
 * services and command handlers, starts the identity-provider HTTP server, then adds domains from
 * the cache folder or from forest discovery before starting workers and the listener. Forest-level
 * workers live in _profileWorkers per ConnectorProfile, and only the active profile's list is
 * started, stopped or destroyed. Configuration updates swap _config, then either refresh OU
 * settings only or rebuild profile, services and domains, invoking a restart handler if a step
 * fails.
 */
using System.Diagnostics;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.DirectoryServices.ActiveDirectory;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using System.Threading;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Handlers;
using AldaNex.Enterprise.Connector.Logging;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Connector.Workers;
using AldaNex.Enterprise.Connector.Workers.ListenerWorker;
using AldaNex.Enterprise.Connector.Workers.Processors;
using AldaNex.Enterprise.Connector.Hosts;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Services;
using AldaNex.Enterprise.Utils;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace AldaNex.Enterprise.Connector
{
    public partial class ForestConnectorController : List<ConnectorController>,
                                              IEventListener<ConnectorOperationMessage>,
                                              IEventListener<ConfigurationUpdateMessage>,
                                              IEventListener<DirectoryOperationMessage>

    {
        /// <summary>
        /// File name prefix for serialized domain discovery results: OnDomainFound writes each new
        /// domain as this prefix plus a fresh GUID, and StartControllers reads back every file
        /// matching the prefix followed by "*.*".
        /// </summary>
        private const string DOMAINCACHEPREFIX = "loadedforestdomainitem-";

        /// <summary>
        /// Every read combines the current version folder with "domaincache" and creates the
        /// directory if it is missing, so callers can write into the returned path at once; after
        /// StartControllers deletes the folder on a bad cache load, the next read recreates it.
        /// </summary>
        public static string domainCacheFolder { 
            get {
                var dir = Path.Combine(Helpers.Folders.CurrentVersoinFolder, "domaincache");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ForestConnectorController));

        /// <summary>
        /// Static lock shared by every instance; it guards the duplicate-domain check in
        /// OnDomainFound and the check-then-add in AddDomain, so one domain reported twice does not
        /// get two controllers.
        /// </summary>
        public static Object _AddSync = new Object();
        private static readonly HealthBase _connectorHealth = HealthReport.Instance.ConnectorHealth;
        /// <summary>
        /// Updated in Start with the listener's connection state and connection type once the
        /// listener has been started.
        /// </summary>
        private static readonly SuperMuxHealth _superMuxHealth = HealthReport.Instance.SuperMuxHealth;
        /// <summary>
        /// Replaced by RootConfig during Start, by StartControllers, and through
        /// Interlocked.Exchange in Handle(ConfigurationUpdateMessage); OnDomainFound also uses the
        /// current instance as a lock object.
        /// </summary>
        private Configuration _config;
        /// <summary>
        /// Created once per instance by InitializeListener; its CommandHandlers collection is where
        /// domain handlers are added in AddDomain and ReaddDomainCommandHandlers and removed again
        /// when domains or forest handlers are torn down.
        /// </summary>
        private AbstractListenWorker _listenerWorker;
        /// <summary>
        /// Starts as Logging, is set straight from the fetched configuration in StartControllers
        /// and changed later through SwitchProfile; it selects which list in _profileWorkers the
        /// worker accessors and CRUD actions use.
        /// </summary>
        protected ConnectorProfile _activeProfile;
        protected IConnectorConfigurationService _configService;
        protected IConnectorEventService _eventService;
        private IConnectorUserService _userService;
        private IConnectorHealthService _healthService;

        /// <summary>
        /// This instance registers itself here in the constructor, so messages sent by Start
        /// (configuration, handler list, late-bound event service) reach this class's Handle
        /// overloads as well as the listener and command handlers that receive the aggregator.
        /// </summary>
        private readonly IEventAggregator _connectorEvents;
        /// <summary>
        /// One queue, bounded by MaxSyncQueueSize, shared by SyncQueueEntryProcessor, the queue
        /// monitor collection and every domain controller through ReassignServices and Rebuid; it
        /// is cleared whenever an update leaves a non-Defined profile.
        /// </summary>
        private readonly ISyncUserAccountQueue _userQueue;
        private List<ICommandHandler> _activeCommandHandlers;
        /// <summary>
        /// Manual-reset stop signal: Stop and SwitchProfile set it, and RetryGetConfiguration,
        /// PopulateAldaNexUserRepository, InitializeListener and StartHttpServer check it to abort
        /// with ApplicationHostAbortException.
        /// </summary>
        private readonly ManualResetEvent _stopEvent;

        /// <summary>
        /// Built by CreateWorkers with one entry for every ConnectorProfile value; only the Defined
        /// entry ever holds workers, the others hold empty lists.
        /// </summary>
        private IDictionary<ConnectorProfile, IList<IWorker>> _profileWorkers;
        /// <summary>
        /// Throttles configuration reloads triggered by bad-request API errors: a reload runs only
        /// when CanToggle allows it, and the timer is reset after a reload that actually found a
        /// different profile.
        /// </summary>
        protected StateTimer _reloadConfigState;
        /// <summary>
        /// The domain poll and health workers sit outside _profileWorkers, so profile switches
        /// never stop or destroy them; their properties recreate them lazily when the field is
        /// null.
        /// </summary>
        private ForestDomainsPollWorker _ForestDomainsPollWorker;
        private ForestHealthWorker _ForestHealthWorker;

        #region Workers
        /// <summary>
        /// Create replaces the whole dictionary with fresh workers for every profile from _config;
        /// Start, Stop and Destroy touch only the active profile's list. Destroy stops each worker
        /// with ControllerStopTimeout, disposes it through an IDisposable cast (so every worker in
        /// the list must implement it or the cast throws), nulls its slot and finally empties the
        /// list, leaving the other profiles' lists as they were.
        /// </summary>
        public void Workers(CRUDAction action) 
        {
            if (action == CRUDAction.Create)
                _profileWorkers = CreateWorkers(_config);
            else {
                // An index loop is used because Destroy writes null back through the indexer, and
                // writing into a List<T> that a foreach is enumerating would make the enumerator
                // throw.
                for (var i = 0; i < _profileWorkers[_activeProfile].Count; i++)
                {
                    var w = _profileWorkers[_activeProfile][i];
                    switch (action)
                    {
                        case CRUDAction.Start:
                            {
                                w.Start();
                                break;
                            }
                        case CRUDAction.Stop:
                            {
                                w.Stop((int)_config.Connector.ControllerStopTimeout.TotalMilliseconds);
                                break;
                            }
                        case CRUDAction.Destroy:
                            {
                                w.Stop((int)_config.Connector.ControllerStopTimeout.TotalMilliseconds);
                                ((IDisposable)w).Dispose();
                                _profileWorkers[_activeProfile][i] = null;
                            }
                            break;
                    }
                }
                if (action == CRUDAction.Destroy)
                    _profileWorkers[_activeProfile].Clear();
            }
        }
        #endregion
        #region CommandHandlers
        /// <summary>
        /// Create builds a new list without registering it anywhere; Start then announces it with a
        /// CommandHandlerUpdateMessage. Destroy removes each handler from the listener's
        /// collection, nulls it and empties the list. Every action returns the current list, which
        /// is empty after Destroy.
        /// </summary>
        public List<ICommandHandler> CommandHandlers(CRUDAction action)
        {
            if (action == CRUDAction.Create)
                _activeCommandHandlers = CreateCommandHandlers(_config, _configService, _eventService, _connectorEvents); 
            else if (action == CRUDAction.Destroy)
            {
                for (int i = 0; i < _activeCommandHandlers.Count; i++)
                {
                    _listenerWorker.CommandHandlers.Remove(_activeCommandHandlers[i]);
                    _activeCommandHandlers[i] = null;
                }
                _activeCommandHandlers.Clear();
            }
            return _activeCommandHandlers;
        }
        #endregion
        #region * SwitchProfile(...)

        /// <summary>
        /// When the profile is unchanged only the notification and status update run. Otherwise the
        /// stop signal is set, the current profile's workers are stopped and destroyed, the new
        /// profile is stored, and only Defined gets new workers created and started with the signal
        /// cleared; a non-Defined profile leaves the stop signal set. Each domain controller is
        /// then switched too, and the notification reports "active" for Defined and "standby" for
        /// any other profile.
        /// </summary>
        public virtual void SwitchProfile(ConnectorProfile profile)
        {
            _logger.InfoFormat("# Activate Connector Profile: [{0}] - [Start]", profile);
            if (profile != _activeProfile)
            {
                _stopEvent.Set(); //Now the workers need to be rebuilt to assure any settings are applied...
                this.Workers(CRUDAction.Stop); //stop the workers so we dont loose their settings
                this.Workers(CRUDAction.Destroy); //destroy the workers 
                _activeProfile = profile; //now set the new profile...
                //create and start new workers - 
                if (profile == ConnectorProfile.Defined)
                {
                    // For any profile other than Defined this reset is skipped, so checks of
                    // _stopEvent elsewhere (configuration retry, user repository reload, listener
                    // and HTTP server start) keep seeing a stop request until a later switch to
                    // Defined.
                    _stopEvent.Reset(); //Since we are reactivating set the stop signal to false
                    this.Workers(CRUDAction.Create);
                    this.Workers(CRUDAction.Start);
                }
                // Runs after the forest workers are rebuilt so every domain follows the same
                // profile as the forest.
                this.ForEach(c => { c.SwitchProfile(_activeProfile); });
            }
            _eventService.Publish(ConnectorEventType.Notification,
                                  string.Format("The connector has successfully transitioned to {0} state",
                                                profile == ConnectorProfile.Defined ? "active" : "standby"));

            Helpers.StatusReport.Profile = _activeProfile;
            _logger.WarnFormat("Active profile set to: [{0}]", _activeProfile);
        }

        #endregion
        #region Properties

        public Configuration Config
        {
            get { return _config; }

        }

        /// <summary>
        /// Recreates the worker through CreateForestScanWorker when the field is null; if creation
        /// does not set the field, null is returned and callers such as Start and Report must cope
        /// with that.
        /// </summary>
        public ForestDomainsPollWorker Worker_ForestDomainsPollWorker {
            get 
            {
                if (_ForestDomainsPollWorker == null)
                    Helpers.noexception(() => CreateForestScanWorker(), _logger, "Attempting to recreate ForestDomainPollWorker");
                return _ForestDomainsPollWorker;
            }
        }
        /// <summary>
        /// First worker of the active profile with Workertype ForestSyncPoll, or null when the
        /// active list has none, as in the Logging and Discovery profiles whose lists are empty.
        /// </summary>
        public ForestSyncPollWorker Worker_ForestSyncPollWorker {
            get { return _profileWorkers[_activeProfile].FirstOrDefault(w => w.Workertype == WorkerType.ForestSyncPoll) as ForestSyncPollWorker; }
        }
        /// <summary>
        /// Same lookup by WorkerType.ForestMonitor; Handle(ConfigurationUpdateMessage) dereferences
        /// this directly when the profile is Defined, relying on CreateWorkers always adding the
        /// collection for that profile.
        /// </summary>
        public ForestSyncUserQueueMonitorWorkerCollection ForestSyncUserQueueMonitorWorkerCollection {
            get { return _profileWorkers[_activeProfile].FirstOrDefault(w => w.Workertype == WorkerType.ForestMonitor) as ForestSyncUserQueueMonitorWorkerCollection; }
        }
        public ForestHealthWorker Worker_ForestHealthWorker {
            get 
            {
                if (_ForestHealthWorker == null)
                    Helpers.noexception(() => CreateForestHelthWorker(), _logger, "Attempting to recreate ForestHealthlWorker");
                return _ForestHealthWorker; 
            }
        }

        public ConnectorProfile ActiveProfile
        {
            get { return _activeProfile; }
        }
        public ConcurrentDictionary<string, DirectoryService> DirectoryServiceMap { get; }
        #endregion
        #region * ForestConnectorController(...)
        /// <summary>
        /// Only prepares state: the instance starts in the Logging profile, listens to its own
        /// aggregator and gets a bounded user queue; no network or directory work happens until
        /// Start. The LdapConnectionManager and HealthReport values set here are static, so they
        /// apply to every connection and report in the process, and a second instance overwrites
        /// them.
        /// </summary>
        public ForestConnectorController(Configuration config)
        {
            _config = config;
            _stopEvent = new ManualResetEvent(false);
            _activeProfile = ConnectorProfile.Logging;
            _connectorEvents = new EventAggregator();
            _connectorEvents.AddListener(this);
            _httpServerLock = new object();
            _userQueue = new SafeSyncUserAccountQueue(Connector.Properties.Settings.Default.MaxSyncQueueSize);
            LdapConnectionManager.WaitForConnectionsTimeout = Properties.Settings.Default.WaitForConnectionsTimeout;
            LdapConnectionManager.DCLocatorOptions = Properties.Settings.Default.LocatorOptions;
            LdapConnectionManager.ClearCacheOnBadConnection = Properties.Settings.Default.ClearCacheOnBadConnection;
            
            Helpers.StatusReport.Profile = _activeProfile;

            HealthReport.SyncUserHealthErrorMaxUserCount = _config.UserSync.SyncUserHealthErrorMaxUserCount;
            HealthReport.SyncUserHealthErrorMaxCountForEachCategory = _config.UserSync.SyncUserHealthErrorMaxCountForEachCategory;

            DirectoryServiceMap = new ConcurrentDictionary<string, DirectoryService>();

            // The reload-on-bad-request timeout is given to StateTimer in milliseconds.
            _reloadConfigState = new StateTimer(AldaNex.Enterprise.Utils.Constants.CONFIG_RELOAD_ON_BAD_REQUEST_WAIT_TIMEOUT.TotalMilliseconds);
        }
        #endregion
        #region * Start()
        /// <summary>
        /// The order matters: the listener must exist before RootConfig reads its connection type,
        /// services must exist before command handlers and workers capture them, and
        /// StartControllers must create the profile workers before Workers(Start). Any exception
        /// stops the remaining steps and is logged and reported to connector health instead of
        /// propagating.
        /// </summary>
        public void Start()
        {
            try
            {
                _logger.DebugFormat("DssoTranslateWindowsUserNameToDNUsingUpn: {0}", Settings.Default.DssoTranslateWindowsUserNameToDNUsingUpn);
               InitializeSpecialDirectoryAttributes();
                InitializeListener();

                // The server configuration replaces the one given to the constructor. The update
                // message sent next reaches Handle(ConfigurationUpdateMessage), which returns
                // early while _eventService is null, so on a first Start it has no effect; after a
                // Stop and Start through the Reload operation the services already exist and the
                // update is processed.
                _config = RootConfig(_config);
                _connectorEvents.SendMessage(new ConfigurationUpdateMessage { UpdatedConfig = _config });

                Helpers.StatusReport.ADCVersion = Configuration.Version;
                Helpers.StatusReport.UserAccount = EnvironmentInfo.UserAccount;

                myappender.UploadLogsHandler = (m) => UploadLogs(m);
                SetServices();
                // Services are set first because CreateCommandHandlers passes _eventService and
                // _configService into the handlers it builds.
                CommandHandlers(CRUDAction.Create);
                _connectorEvents.SendMessage(new CommandHandlerUpdateMessage { UpdatedHandlers = _activeCommandHandlers });
                _connectorEvents.SendMessage(new LateBindEventServiceMessage { UpdatedEventService = _eventService });
                StartHttpServer();
                Helpers.noexception(() => CreateForestScanWorker(), _logger, "Attempting to create ForestDomainPollWorker");
                // Sets _activeProfile from the fetched configuration, creates the profile workers
                // and loads every domain, so the log line below can read the active worker count.
                StartControllers(_config);
                
                Helpers.StatusReport.Profile = _activeProfile;
                Helpers.StatusReport.Token = _config.Connector.DirectoryToken;
                _logger.InfoFormat("Active Profile: ({0}) ({1})", _activeProfile, _profileWorkers[_activeProfile].Count);
                Workers(CRUDAction.Start);
                // The domain poll worker is started only after the profile workers and the domains
                // from cache or discovery are in place.
                Helpers.noexception(() => Worker_ForestDomainsPollWorker.Start(), _logger, "Attempting to start ForestDomainPollWorker");
                LoggerEx.BigSection(_logger, "\tForest Ready\tForest Ready\tForest Ready", "*", 72);
                _logger.Info("# Start Listener [Start]");
                _listenerWorker.Start();
                _logger.Info("# Start Listener [Complete]");
                // Whether the listener is connected right after Start is what the health report
                // and the started event record; the connection may still be pending.
                var isConnected = _listenerWorker != null && _listenerWorker.IsConnected;
                _superMuxHealth.IsConnected = isConnected;
                _superMuxHealth.ConnectionType = (int)_listenerWorker.ConnectionType;
                _eventService.Publish(ConnectorEventType.ConnectorStarted, string.Format("The connector was {0}", isConnected ? "successfully started" : "started but listenworker not yet connected"));
                // After a 10 second delay a background thread publishes the status report and only
                // then subscribes UpdateProfileIfDifferent to OnReconnect, so reconnects within
                // those first seconds do not trigger a profile check.
                System.Threading.ThreadPool.QueueUserWorkItem(o=>{
                    
                    Thread.Sleep(10000);
                    var a=Helpers.StatusReport.ToString();
                    _eventService.Publish(ConnectorEventType.Notification, a);
                    _listenerWorker.OnReconnect += UpdateProfileIfDifferent;
                });
                
                // Started last, through the property that creates the health worker on first
                // access.
                Helpers.noexception(() => Worker_ForestHealthWorker.Start(), _logger, "Attempting to start ForestHealthWorker");
            }
            catch (Exception e)
            {
                _logger.Error("Issue durring start: \r\n" + e);
                _connectorHealth.ReportErrorFormat("Issue while starting connector due to error '{0}'", e.Message);
            }
        }
        /// <summary>
        /// Copies the configured special attributes into the static DirectoryUserAccount setting
        /// and appends mS-DS-ConsistencyGuid as an OctetString attribute formatted as Base64 unless
        /// an entry with exactly that name (case-sensitive Equals) is already there, then logs the
        /// resulting details.
        /// </summary>
        private static void InitializeSpecialDirectoryAttributes()
        {
            DirectoryUserAccount.SpecialDirectoryAttributes = AldaNex.Enterprise.Connector.Properties.Settings.Default.SpecialDirectoryAttributes;
            var toaddview = DirectoryUserAccount.SpecialDirectoryAttributes.DirectoryAttributeFormats;
            if (!toaddview.Any(p => p.Name.Equals("mS-DS-ConsistencyGuid")))
            {
                toaddview.Add(new DirectoryAttributeFormat
                {
                    Name = "mS-DS-ConsistencyGuid",
                    Syntax = "OctetString",
                    Format = "Base64"
                });
            }
            _logger.Info("SpecialDirectoryAttributes: " + DirectoryUserAccount.SpecialDirectoryAttributes.GetDetails());
        }

        /// <summary>
        /// Builds the health worker with an initially signalled AutoResetEvent and the user poll
        /// min and max wait timeouts; it receives _healthService as it stands at creation, so it
        /// must run after SetServices. The worker is not started here.
        /// </summary>
        private void CreateForestHelthWorker()
        {
            _logger.Info("Creating ForestHealthWorker");
            _ForestHealthWorker =  new ForestHealthWorker(this, new AutoResetEvent(true), _config.ForestService, _healthService)
                {
                    MinWaitTimeout = _config.Workers.Timeouts.MinUserPollWorkerWaitTimeout,
                    MaxWaitTimeout = _config.Workers.Timeouts.MaxUserPollWorkerWaitTimeout,
                };
        }

        /// <summary>
        /// Builds the domain poll worker with an initially signalled AutoResetEvent, the directory
        /// retry and user poll timeouts, and the domain controller whitelist. It captures
        /// _eventService at creation, so Start calls it only after SetServices; the worker is not
        /// started here.
        /// </summary>
        private void CreateForestScanWorker() {
            _logger.Info("Creating ForestDomainsPollWorker");
            _ForestDomainsPollWorker = new ForestDomainsPollWorker(this, new AutoResetEvent(true), _eventService, _config.ForestService)
            {
                DirectoryConnectRetryTimeout = _config.Workers.Timeouts.WorkerDirectoryConnectRetryTimeout,
                MinWaitTimeout = _config.Workers.Timeouts.MinUserPollWorkerWaitTimeout,
                MaxWaitTimeout = _config.Workers.Timeouts.MaxUserPollWorkerWaitTimeout,
                DomainControllerWhiteList = _config.Connector.DomainControllerWhiteList
            };
            _logger.Info("Created ForestDomainsPollWorker");
        }
        #endregion
        #region Stop

        /// <summary>
        /// The stop signal is set before anything else so waits on it end promptly. Each following
        /// step has its own try so a failure in one (publishing, HTTP server, active workers,
        /// domain controllers) does not prevent the rest; the profile workers are only stopped, not
        /// destroyed.
        /// </summary>
        public void Stop()
        {
            _stopEvent.Set();
            try { _eventService.Publish(ConnectorEventType.ConnectorStopped, "The connector was successfuly stopped."); }
            catch (Exception ex) {  _logger.ErrorFormat("Attempt to notify aldanex of a stop state", ex); }
            try { StopHttpServer(); } catch (Exception ex) {  _logger.ErrorFormat("Attempt to stop httpserver", ex); }
            try { Workers(CRUDAction.Stop); } catch (Exception ex) { _logger.ErrorFormat("Attempt to stop forest workers", ex); }
            try { ForEach(c => { c.Stop(); }); } catch (Exception ex)  {  _logger.ErrorFormat("Attempting to stop each controller", ex); }
        }
        #endregion

        #region AldaNex user repository support
        /// <summary>
        /// Empties every domain's user repository, then pages through user digests from the API
        /// until an empty page comes back, placing each digest in the first domain whose
        /// distinguished name matches by DCMatch. A stop request between pages aborts with
        /// ApplicationHostAbortException, and a WebApiException becomes a ConnectorException, which
        /// leaves the repositories partly filled. Change notification workers are started only
        /// after the repositories are full.
        /// </summary>
        internal void PopulateAldaNexUserRepository()
        {
            _logger.Info("# AldaNex User Repository Cache Reset [Start]");

            var service = new ConnectorUserService(_config.Connector, _config.UserSync, _eventService);

            ICollection<DigestUserAccount> users = null;
            var offset = 0;

            this.ForEach(c => { c.UserRepository.Clear(); });
            do
            {
                if (_stopEvent.NonBlockIsSet())
                    throw new ApplicationHostAbortException("Unable to reset AldaNex User Repository Cache due to a host stop request");
                _logger.InfoFormat("Downloading user digests with id > {0} from AldaNex API...", offset);
                try
                {
                    // The returned offset feeds the next request: the first call asks for ids
                    // above 0, and each later call continues from the offset the previous page
                    // reported.
                    users = service.GetCurrentDigests(offset, out offset);
                }
                catch (WebApiException wae)
                {
                    throw new ConnectorException(wae.Message, wae);
                }
                foreach (var user in users)
                {
                    var controller = this.FirstOrDefault( ct => user.DistinguishedName.DCMatch(ct.DistinguishedName) ); 
                    if(controller != null) {
                        try { 
                            // A digest that Upsert rejects with ArgumentException is logged and
                            // skipped, so one bad entry does not end the reload.
                            controller.UserRepository.Upsert(user);
                        }
                        catch(ArgumentException ex)
                        {
                            _logger.WarnFormat("Error adding sync user to repository. {0} [{1}]", ex.Message, user);
                        }
                    } else {
                        _logger.WarnFormat("No directory loaded for user ({0}) ", user.DistinguishedName);
                    }
                }
            } while (users != null && users.Count > 0);
            users = null;
            service = null;

            _logger.Info("# AldaNex User Repository Cache Reset [Complete] " + this.Count);
            // Each domain's change notification worker is started only now, after its repository
            // holds the current digests.
            foreach (var c in this)
            {
                if (c.HasWorker(WorkerType.DirectoryChangeNotification))
                    c.GetWorker<IWorker>(WorkerType.DirectoryChangeNotification).Start();
            }
        }
        #endregion
        #region Worker - accessors
        /// <summary>
        /// Returns the first worker in the active profile's list that casts to T, or null. On a
        /// miss it logs, publishes an Exception event and reports a connector health error, so
        /// every caller must check for null before using the result.
        /// </summary>
        public T FindForestWorker<T>() where T : class {
            var worker = _profileWorkers[_activeProfile].FirstOrDefault(f => f as T != null);
            if (worker == null)
            {
                var lb = "Unable to find requested forest worker";
                foreach (var x in _profileWorkers[_activeProfile])
                    lb += string.Format("\r\n\t{0}", x.Name);
                var msg = typeof(T).Name + " can not be loaded. Operation will not take place";
                _logger.Error(msg);
                _eventService.Publish(ConnectorEventType.Exception, msg);
                _connectorHealth.ReportError(msg);
            }
            return worker as T;
        }
        #endregion

        #region Domain addition support
        /// <summary>
        /// Reached both as the discovery service's domain callback and directly from
        /// StartControllers with arguments read from the cache folder. Arguments of another type
        /// and domains already loaded are ignored. A new domain gets a configuration built from the
        /// last server response with BaseDN set to its distinguished name, is added through
        /// AddDomain, and is written to a new cache file; any failure is published, logged and
        /// recorded in the domain's health entry and the status report.
        /// </summary>
        public void OnDomainFound(object sender, EventArgs e)
        {
            try
            {
                var p = e as ActiveDirectoryDiscoveryService.DomainDiscovertyEventArgs;
                lock (_AddSync)
                {
                    // This early check runs under _AddSync, but the lock is released before
                    // AddDomain, which is why AddDomain repeats the check under the same lock.
                    if (p == null || this.Any(a => p.DirectoryTree.DistinguishedName.DCMatch(a.DistinguishedName)))
                    {
                        return;
                    }
                }

                var isroot = false;
                lock (_config)
                {
                    try
                    {
                        // Each domain gets its own configuration object built from the last server
                        // response, so setting BaseDN below does not change the forest-level
                        // _config.
                        var newConfig = AldaNex.Enterprise.Connector.Services.ConnectorConfigurationService.FromLastResponse(_config.Connector.DirectoryToken);
                        newConfig.DirectoryService.BaseDN = p.DirectoryTree.DistinguishedName;
                        isroot = p.DirectoryTree.IsForestRootDomain;
                        AddDomain(newConfig, isroot, p.DirectoryTree, p.IsDomainInLocalForest);


                        _logger.InfoFormat("Adding [{0}] [Complete]", p.DirectoryTree.DistinguishedName);
                        try
                        {
                            // The file name is assigned before serializing, so it travels inside
                            // the cached XML; arguments loaded back from the cache already carry a
                            // name and are not written a second time, while freshly discovered
                            // domains get a new file.
                            if (String.IsNullOrEmpty(p.filenmae))
                            {
                                p.filenmae = Path.Combine(domainCacheFolder, DOMAINCACHEPREFIX + Guid.NewGuid().ToString());
                                System.IO.File.WriteAllText(p.filenmae, p.SerializeToXml() ); 
                            }
                        }
                        catch(Exception ex) {
                            _logger.Error("OnDomainFound --> trying to write domain fache folder ", ex);
                        }
                        Helpers.StatusReport.Domains.Add(new Helpers.StatusReport.DomainStatus { BaseDN = newConfig.DirectoryService.BaseDN, Name = p.DirectoryTree.NTDomainName });
                    }
                    catch (Exception ex)
                    {
                        var m = string.Format("Error while attempting to connect to: {0} - {1}", p.DirectoryTree == null ? "null domain" : p.DirectoryTree.DistinguishedName, ex.Message);
                        _eventService.Publish(ConnectorEventType.VisibleException, m);
                        _logger.Fatal(m, ex);
                        // Failure is recorded in the health entry keyed by the domain's
                        // distinguished name and in the status report with the exception message.
                        HealthReport.Instance.DirectoryHealthMappings[p.DirectoryTree.DistinguishedName].ReportError(m, false);
                        Helpers.StatusReport.Domains.Add(new Helpers.StatusReport.DomainStatus { Name = p.DirectoryTree.NTDomainName, Error = ex.Message });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("OnDomainFound-->trying to match dn ", ex);
            }
        }

        #endregion

        #region User Schema Support
        /// <summary>
        /// Runs only in the Defined profile. Null attribute and parent-class lists on every scanned
        /// class are replaced by empty lists so the merge cannot meet a null; the classes are then
        /// folded into one DirectorySchemaClass with distinct mandatory and optional attributes and
        /// distinct parent class names, named after the first class. Virtual attributes chosen by
        /// settings are added before the result is sent through _configService, and errors are
        /// logged and reported rather than thrown.
        /// </summary>
        public void SendUserSchemaToOL(DirectoryForest ForestData)
        {
            if (ActiveProfile != ConnectorProfile.Defined)
                return;

            _logger.InfoFormat("Sending user class schema attributes to AldaNex API...     [Start]");
            try
            {
                if (ForestData != null && ForestData.DirectorySchemaClass != null && ForestData.DirectorySchemaClass.Count > 0)
                {
                    for (var i = 0; i < ForestData.DirectorySchemaClass.Count; i++)
                    {
                        if (ForestData.DirectorySchemaClass[i].MandatoryAttributes == null)
                        {
                            ForestData.DirectorySchemaClass[i].MandatoryAttributes = new List<DirectorySchemaAttribute>();
                        }

                        if (ForestData.DirectorySchemaClass[i].OptionalAttributes == null)
                        {
                            ForestData.DirectorySchemaClass[i].OptionalAttributes = new List<DirectorySchemaAttribute>();
                        }

                        if (ForestData.DirectorySchemaClass[i].PossibleParentClassses == null)
                        {
                            ForestData.DirectorySchemaClass[i].PossibleParentClassses =new List<string>();
                        }
                    }

                    DirectorySchemaClass schemaClass = new DirectorySchemaClass();

                    try
                    {
                        // DirectorySchemaAttribute is passed as its own equality comparer, so
                        // duplicates are decided by that type's comparison; if the merge throws,
                        // the list stays empty instead of aborting the upload.
                        schemaClass.MandatoryAttributes = ForestData.DirectorySchemaClass.SelectMany(r => r.MandatoryAttributes).Distinct(new DirectorySchemaAttribute()).ToList();
                    }
                    catch
                    {
                        schemaClass.MandatoryAttributes = new List<DirectorySchemaAttribute>();
                    }

                    try
                    {
                        schemaClass.OptionalAttributes = ForestData.DirectorySchemaClass.SelectMany(r => r.OptionalAttributes).Distinct(new DirectorySchemaAttribute()).ToList();
                    }
                    catch
                    {
                        schemaClass.OptionalAttributes = new List<DirectorySchemaAttribute>();
                    }

                    try
                    {
                        schemaClass.PossibleParentClassses = ForestData.DirectorySchemaClass.SelectMany(r => r.PossibleParentClassses).Distinct().ToList();

                    }
                    catch
                    {
                        schemaClass.PossibleParentClassses = new List<string>();

                    }

                    try
                    {
                        // The class count was already checked to be above zero; if reading the
                        // name throws anyway, Name is left unset and the upload still goes ahead.
                        schemaClass.Name = ForestData.DirectorySchemaClass.First().Name;
                    }
                    catch
                    {

                    }
                    schemaClass.AddingVirtualAttrs( Settings.Default.UserSyncDomainNameAsAttr , Settings.Default.UserSyncNetBiosNameAsAttr);

                    _configService.UpdateUserSchema(schemaClass);
                    schemaClass.Clean();
                    schemaClass = null;
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format("Error while sending user schema to aldanex - {0}", ex.Message);
                _logger.Error(msg);
                _connectorHealth.ReportError(msg);
            }
            _logger.InfoFormat("Sending user class schema attributes to AldaNex API...     [Complete]");
        }

        #endregion

        #region Directory Scanning Support
        /// <summary>
        /// Scan the forest for domains to place in this collection.
        /// </summary>
        private void StartControllers(Configuration newConfig) {
            // The two callbacks route the discovery service's error and information messages into
            // this class's logger.
            Action<String> act = s => { _logger.Error(s); };
            Action<String> lg = s => { _logger.Info(s); };

            // A null argument fetches the configuration again. The active profile is taken
            // straight from the configuration without SwitchProfile, and workers for every profile
            // are created, but not started, before any domain is loaded.
            _config = newConfig != null ? newConfig : RootConfig(this._config);
            _activeProfile = _config.Workers.Profile;
            try { Workers(CRUDAction.Create); } catch (Exception e) { _logger.ErrorFormat("Forest CreateWorkers" , e.ToString()); }
            try
            {
                var dir = new DirectoryInfo(domainCacheFolder);
                var domainfiles = dir.GetFiles(DOMAINCACHEPREFIX + "*.*");
                // The cache is used only when local loading is enabled, at least one cache file
                // exists and no debugger is attached; otherwise full forest discovery runs.
                // OnDomainFound catches its own errors, so only a file that cannot be read or
                // deserialized triggers the fallback, which deletes the whole cache folder, runs
                // discovery and leaves the loop; domains already added from earlier files stay,
                // and discovery skips them as duplicates.
                if (_config.ForestService.LocalLoadEnabled && domainfiles.Length > 0 && !Debugger.IsAttached)
                {
                    Helpers.StatusReport.LoadingDomainsFromCache = true;
                    for (var i = 0; i < domainfiles.Length; i++)
                        try {
                            this.OnDomainFound(this, System.IO.File.ReadAllText(domainfiles[i].FullName).DeSerializeFromXml<ActiveDirectoryDiscoveryService.DomainDiscovertyEventArgs>());
                        } catch (Exception e) {
                            var msg = string.Format("Unable to load domain from cache - {0}", e.Message);
                            _logger.Error(msg);
                            _connectorHealth.ReportError(msg);
                            try {
                                _logger.Debug("cleaning up domainCacheFolder [START]");
                                new DirectoryInfo(domainCacheFolder).Delete(true);
                                _logger.Debug("cleaning up domainCacheFolder [END]");
                            }
                            catch { }

                            StartForestDisc(act, lg);
                            break;
                        }
                } else
                    StartForestDisc(act, lg);
            }
            catch(Exception) {
                // Any other failure, such as listing the cache folder, also falls back to full
                // discovery.
                StartForestDisc(act, lg);
            }
        }

        /// <summary>
        /// Runs one full forest discovery: the service reports each domain through OnDomainFound
        /// while GetDirectoryForestV2 runs, filtering them with ForestService.FinalCall. Afterwards
        /// it logs the elapsed time, uploads the merged user schema, and detaches the handlers it
        /// attached. Errors are logged and reported to connector health instead of thrown.
        /// </summary>
        private void StartForestDisc(Action<String> act, Action<String> lg) {
            try
            {
                Helpers.StatusReport.LoadingDomainsViaDiscovery = true;
                LoggerEx.BigSection(_logger, "Forest Discovery Starts");
            
                var timer = System.Diagnostics.Stopwatch.StartNew();
                ActiveDirectoryDiscoveryService service = new ActiveDirectoryDiscoveryService(_config.Connector.DomainControllerWhiteList, Connector.Properties.Settings.Default.IsFindAllDomainControllersEnabled, Connector.Properties.Settings.Default.LdapConnectionUseServerDnsName, this.OnDomainFound, this._config.ForestService.FinalCall, act, lg);
                // These three events are static on the discovery service type, so the handlers are
                // removed after the scan to keep repeated discoveries from stacking up
                // subscriptions.
                ActiveDirectoryDiscoveryService.OnAttributeAccessException += ActiveDirectoryDiscoveryService_OnAttributeAccessException;
                ActiveDirectoryDiscoveryService.OnUserSchemaScanned += ActiveDirectoryDiscoveryService_OnUserSchemaScanned;
                ActiveDirectoryDiscoveryService.OnDomainConnectError += ActiveDirectoryDiscoveryService_OnDomainConnectError;

                using (var ForestData = service.GetDirectoryForestV2())
                {
                    timer.Stop();
                    _logger.InfoFormat("{0}{0}{0}DISCOVERY COMPLETED IN: {1}{0}{0}{0}", Environment.NewLine, timer.Elapsed.ToStringX());

                    SendUserSchemaToOL(ForestData);

                    ActiveDirectoryDiscoveryService.OnAttributeAccessException -= ActiveDirectoryDiscoveryService_OnAttributeAccessException;
                    ActiveDirectoryDiscoveryService.OnUserSchemaScanned -= ActiveDirectoryDiscoveryService_OnUserSchemaScanned;
                    ActiveDirectoryDiscoveryService.OnDomainConnectError -= ActiveDirectoryDiscoveryService_OnDomainConnectError;
                    // The schema class list is emptied after the upload; any exception while
                    // clearing it goes to Helpers.noexception without a logger.
                    Helpers.noexception(() => ForestData.DirectorySchemaClass.Clear(), null, "");
                }
                Helpers.noexception(() => service.OnDomainFound -= this.OnDomainFound, null, "");
                Helpers.noexception(() => service.clean(), null, "");
                Helpers.noexception(() => service = null, null, "");
            }
            catch (Exception ex)
            {
                var msg = string.Format("Problems while Starting Forest Discovery service - {0}", ex.Message);
                _logger.Error(msg, ex);
                _connectorHealth.ReportError(msg);
            }
       
        }

        #endregion
        #region Discovery Events
        /// <summary>
        /// A domain the discovery could not connect to is recorded in the status report with its
        /// name and error text.
        /// </summary>
        private void ActiveDirectoryDiscoveryService_OnDomainConnectError(object sender, ActiveDirectoryDiscoveryService.ConnectToDomainErrordEventArgs e)
        {
            Helpers.StatusReport.Domains.Add(new Helpers.StatusReport.DomainStatus { Name = e.DomainName, Error = e.Error });
        }

        /// <summary>
        /// Copies the schema scan counts, and whether the mandatory and optional attribute lists
        /// were present, into the status report.
        /// </summary>
        private void ActiveDirectoryDiscoveryService_OnUserSchemaScanned(object sender, ActiveDirectoryDiscoveryService.SchemaScannedEventArgs e)
        {
            Helpers.StatusReport.UserSchemaScanned = true;
            Helpers.StatusReport.UserSchemaMandatoryAttributeCount = e.MandatoryCount;
            Helpers.StatusReport.UserSchemaOptionalAttributeCount = e.OptionalCount;
            Helpers.StatusReport.UserSchemaOptionalAttributesFound = !e.OptionalNull;
            Helpers.StatusReport.UserSchemaMandatoryAttributesFound = !e.MandatoryNull;
        }
        private void ActiveDirectoryDiscoveryService_OnAttributeAccessException(object sender, EventArgs e)
        {
            // Records the sender's string form in the status report's forbidden attribute list.
            Helpers.StatusReport.ForbidenAttributes.Add(sender.ToString());
        }
        #endregion
        #region  Handler support
        /// <summary>
        /// Builds the forest-level handlers, thirteen in all; per-domain handlers come separately
        /// from each ConnectorController's CurrentCommandHandlers. SelfUpdateCommandHandler
        /// receives the _config field rather than the config argument, which are the same object on
        /// the call from CommandHandlers.
        /// </summary>
        private List<ICommandHandler> CreateCommandHandlers(Configuration config, IConnectorConfigurationService configService, IConnectorEventService eventService, IEventAggregator connectorEvents)
        {
            var handlers = new List<ICommandHandler>
            {
                new DemoteCommandHandler(eventService, connectorEvents),
                new PromoteCommandHandler(eventService, connectorEvents),
                new ReloadConfigCommandHandler(eventService, configService, connectorEvents),
                new SyncUsersCommandHandler(eventService, connectorEvents),
                new UpdateUsersCommandHandler(eventService, connectorEvents),
                new ForestUserDeletedCommandHandler(this),
                new SelfUpdateCommandHandler(eventService, _config),
                new UploadLogsCommandHandler(eventService, connectorEvents),
                new PingCommandHandler(),
                new UploadStatusReportCommandHandler(this),
                new SelfRestartCommandHandler(eventService),
                new SetLogLevel(eventService, connectorEvents),
                new SendHealthCheckCommandHandler(eventService, connectorEvents)
            };

            return handlers;
        }
        #endregion
        #region services
        /// <summary>
        /// Creates fresh health, event, configuration and user services from _config.Connector on
        /// each call. It is virtual so a subclass can supply other services; existing domain
        /// controllers keep their old services until Rebuid hands them the new ones.
        /// </summary>
        protected virtual void SetServices()
        {
            _healthService = new ConnectorHealthWebService(_config.Connector, _eventService);
            _eventService = new ConnectorEventService(_config.Connector);
            _configService = new ConnectorConfigurationService(_config.Connector);
            _userService = new ConnectorUserService(_config.Connector, _config.UserSync, _eventService);
        }
        #endregion
        #region * RuntimeConfigurationUpdate(...)

        /// <summary>
        /// Subscribed to the listener's OnReconnect in Start; it checks the profile on the
        /// "reconnect" path, which never resets _reloadConfigState.
        /// </summary>
        void UpdateProfileIfDifferent(object sender, EventArgs e)
        {
            ReloadConfigurationIfDifferentProfile(false);
        }

        #region ReloadConfigIfBadRequestException support
        /// <summary>
        /// Checks whether BadRequest exception is present and if so, reloads the configration
        /// </summary>
        /// <param name="ex"></param>
        /// <returns>True if exception present, false otherwise</returns>
        public bool ReloadConfigIfBadRequestException(Exception ex)
        {
            // A non-WebApiException arrives at the overload below as null, and the result then
            // depends on how IsBadRequest treats null.
            var webApiEx = ex as WebApiException;
            return ReloadConfigIfBadRequestException(webApiEx);
        }

        /// <summary>
        /// Checks whether BadRequest exception is present and if so, reloads the configration
        /// </summary>
        /// <param name="webApiEx"></param>
        /// <returns>True if exception present, false otherwise</returns>
        public bool ReloadConfigIfBadRequestException(WebApiException webApiEx)
        {
            // Returns true for every bad-request error, whether or not a reload was started; the
            // reload itself is throttled by _reloadConfigState and runs on the thread pool, so
            // this returns before the new configuration is applied.
            if (webApiEx.IsBadRequest())
            {
                _logger.ErrorFormat("Web API call resulted in HttpStatusCode: [{0} ({1})].", webApiEx.StatusCode, (int)webApiEx.StatusCode.Value);

                //We should also reload our configuration in this scenario
                //to validate if we have a new profile (active or standby)
                if (_reloadConfigState.CanToggle())
                {
                    _logger.InfoFormat("Invoking [ConfigurationUpdateMessage] command.");
                    ReloadConfigurationIfDifferentProfile(true);
                    _logger.InfoFormat("[ConfigurationUpdateMessage] command invoked.");
                }

                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// The check is queued to the thread pool so a caller holding a lock or running on the
        /// listener thread is not blocked. The static _UpdatingOnReconnect flag drops a request
        /// while another is running. Only a changed profile leads to an update, which is applied by
        /// calling Handle directly and therefore waits on _UpdateSync; other configuration
        /// differences are ignored here. On the reload path the throttle timer is reset after such
        /// an update, and errors are logged and reported.
        /// </summary>
        public void ReloadConfigurationIfDifferentProfile(bool isReload = false)
        {
            //Call below in null thread so we dont deadlock
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                if (_UpdatingOnReconnect)
                    return;

                _UpdatingOnReconnect = true;
                try
                {
                    var newConfig = _configService.GetCurrent();
                    var txt = isReload ? "reload" : "reconnect";
                    _logger.InfoFormat("Check config profile on {2}: local - [{0}] -> remote - [{1}]", _activeProfile, newConfig.Workers.Profile, txt);
                    if (newConfig.Workers.Profile != _activeProfile) {

                        this.Handle(new ConfigurationUpdateMessage { UpdatedConfig = newConfig });
                        if(isReload)
                            _reloadConfigState.Reset();
                    }
                }
                catch(Exception e) {
                    var msg = string.Format("Error while updating profile : {0}", e);
                    _logger.Error(msg);
                    _connectorHealth.ReportError(msg);
                }
                finally
                {
                    _UpdatingOnReconnect = false;
                }
            });
        }
        #endregion
        #region Listener support
        /// <summary>
        /// The listener is created only on the first Start of an instance and reused by later ones;
        /// a stop request that arrives while it is created aborts Start with
        /// ApplicationHostAbortException.
        /// </summary>
        private void InitializeListener()
        {
            if (_listenerWorker == null)
            {
                _logger.Info("# Initializing Listener [Start]");
                _listenerWorker = ListenerWorkerFactory.Create(_config, _connectorEvents);
                if (_stopEvent.NonBlockIsSet())
                    throw new ApplicationHostAbortException("Unable to start listener due to a host stop request");
                _logger.Info("# Initializing Listener [Complete]");
            }
        }
        #endregion
        #region Configuration support
        private Configuration RootConfig(Configuration conf)
        {
            // The retry fetch runs on this controller so that its stop event can end the wait. It
            // is passed this listener's connection type, so _listenerWorker must already be initialised.
            return RetryGetConfiguration(conf.Connector,_listenerWorker.ConnectionType);
        }

        /// <summary>
        /// Tries up to 240 times with a 30 second wait on the stop signal after each failure:
        /// attempts run while the pre-decrement count is 240 down to 1, and the next pass throws
        /// ConnectorException, about two hours after the first attempt. If the stop signal is set
        /// during a wait, the loop ends and ApplicationHostAbortException is thrown instead. A
        /// successful fetch returns at once without waiting.
        /// </summary>
        internal Configuration RetryGetConfiguration(ConnectorConfiguration conf, AbstractListenWorker.MuxType muxService)
        {
            int runTimeout = 120 * 2;
            string msg = string.Format("Unable to retrieve connector configuration from AldaNex API '{0}'. Retrying in 30 seconds", conf.ApiBaseUrl);
            var waitTime = new TimeSpan(0, 0, 30);

            _logger.Info("# Init Configuration [Start]");
            do
            {
                if (runTimeout-- > 0)
                {
                    Configuration ret = null;
                    _logger.DebugFormat("Retrieving configuration from AldaNex API {0}...", conf.ApiBaseUrl);
                    if (ConnectorConfigurationService.TryGetConfiguration(conf.DirectoryToken, muxService, out ret))
                    {
                        _logger.Info("# Init Configuration [Complete]");
                        return ret;
                    }
                    _logger.Error(msg);

                    // In a do-while, continue jumps to the loop condition, so each failed attempt
                    // is followed by the 30 second wait.
                    continue;
                }
                else
                {
                    throw new ConnectorException("Unable to start Active Directory Connector due to timeout trying to retrieve configuration from AldaNex API.");
                }
            } while (!_stopEvent.WaitOne(waitTime));

            throw new ApplicationHostAbortException("Unable to retrieve configuration due to a host stop request");
        }

        private static void ValidateDomain(Configuration rf, DirectoryTree domain)
        {
            _logger.InfoFormat("Validating domain: ({0}) [Start]", domain.DnsDomainName);
            var context = new DirectoryContext(DirectoryContextType.Domain, domain.DnsDomainName);
            var hasIpV4Address = false;
            using (Domain d = Domain.GetDomain(context))
            {
                using (var dc = d.FindDomainController())
                {
                    var isError = false;
                    //the dc is looked up only if the DCIP is not set
                    //or it can not be converted to a set of ip addresses
                    if (string.IsNullOrEmpty(domain.DCIP) || (isError =  domain.DCIP.Split(',').ToList().Exists(ipAddress => { return !IPAddress.TryParse(ipAddress, out _); })))
                    {
                        // isError is set only when DCIP is non-empty and one of its parts fails to
                        // parse, because the || stops evaluating after an empty DCIP.
                        if (isError) {
                            var err = string.Format("DCIP value [{0}] for [{1}] cannot be converted to the valid set of IP addresses", domain.DCIP, domain.DnsDomainName);
                            _logger.Error(err );
                            throw new ArgumentException(err);
                        }
                        foreach (var ip in Dns.GetHostAddresses(dc.Name))
                        {
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                hasIpV4Address = true;
                                break;
                            }
                        }
                    } else
                        hasIpV4Address = true;

                    // Lacking an IPv4 address is logged and reported to connector health but does
                    // not stop the domain from being added.
                    if (!hasIpV4Address)
                    {
                        var msg = string.Format("Unable to get an ipv4 address for [{0}]", domain.DnsDomainName);
                        _logger.Error(msg);
                        _connectorHealth.ReportError(msg);
                    }
                    _logger.InfoFormat("Validating domain: ({0}) [Completed]", domain.DnsDomainName);
                }
            }
        }
        #endregion
        #region Domain support
        /// <summary>
        /// Under _AddSync the domain is validated first, so duplicates are validated too, then
        /// added only if no loaded controller matches its distinguished name by DCMatch. The new
        /// controller shares this forest's event, configuration and user services and its user
        /// queue, is started before it joins the list, and its command handlers are registered with
        /// the listener; if the identity-provider worker is running, the domain's DirectoryService
        /// is registered with it as well.
        /// </summary>
        private void AddDomain(Configuration config, bool isroot, DirectoryTree domain, bool IsDomainInLocalForest)
        {
            lock (_AddSync)
            {
                ValidateDomain(config, domain);
                if (this.All(c => !domain.DistinguishedName.DCMatch(c.DistinguishedName)))
                {
                    // Start runs before Add, so a controller whose start throws never enters the
                    // list and OnDomainFound reports the failure.
                    var c = new ConnectorController(this, config);
                    c.IsRootDomain = isroot;
                    c.IsDomainInLocalForest = IsDomainInLocalForest;
                    c.ReassignServices(_eventService, _configService, _userService, _userQueue);
                    c.Start(config, domain);
                    this.Add(c);
                    foreach (var handler in c.CurrentCommandHandlers)
                    {
                        _listenerWorker.CommandHandlers.Add(handler);
                    }
                    if (_idpWorker != null)
                    {
                        // this[IndexOf(c)] is the controller just added, so its own
                        // DirectoryService is registered.
                        _idpWorker.AddDirectory(this[IndexOf(c)].DirectoryService);
                    }
                }
                else
                {
                    LoggerEx.BigSection(_logger, string.Format("\t{0} already here \t already here {0}", domain.DistinguishedName));
                }
            }
        }
        #endregion
        #region Workers
        #region Create
        /// <summary>
        /// Every ConnectorProfile value gets an entry, and only Defined gets workers: the forest
        /// sync poll worker, a provisioning worker when provisioning is enabled, and the user queue
        /// monitor collection. Logging, Discovery and any other value get empty lists. Nothing is
        /// started here; the provisioning queue service is built from the _config field instead of
        /// the config argument.
        /// </summary>
        private IDictionary<ConnectorProfile, IList<IWorker>> CreateWorkers(Configuration config)
        {
            _logger.InfoFormat("CreateWorkers [Start]");
            var workers = new Dictionary<ConnectorProfile, IList<IWorker>>();
            
            foreach (var profile in
                Enum.GetValues(typeof (ConnectorProfile)).Cast<ConnectorProfile>())
            {
                var execList = new List<IWorker>();
                switch (profile)
                {
                    case ConnectorProfile.Defined:
                    {
                        execList.Add(new ForestSyncPollWorker(this, new AutoResetEvent(true), config.ForestService)
                        {
                           DirectoryConnectRetryTimeout = config.Workers.Timeouts.WorkerDirectoryConnectRetryTimeout,
                           MinWaitTimeout = config.Workers.Timeouts.MinUserPollWorkerWaitTimeout,
                           MaxWaitTimeout = config.Workers.Timeouts.MaxUserPollWorkerWaitTimeout
                        });

                        if (config.Workers.IsProvisioningEnabled)
                        {
                            execList.Add(
                                new ForestUserProvisionWorker(this, new ConnectorProvisioningQueueService(_config.Connector),
                                                              new AutoResetEvent(true),
                                                              config.Workers.Timeouts.ProvisionWorkerWaitTimeout));
                        } else {
                            _logger.Warn("IsProvisioningEnabled is false!!!");
                        }

                        // The processor and the monitor collection share _userQueue; the processor
                        // captures the user and event services current at creation, which
                        // Handle(ConfigurationUpdateMessage) later swaps with SetUserService and
                        // SetConfiguration.
                        ISyncQueueEntryProcessor processor =
                            new SyncQueueEntryProcessor(this,
                                                        config, _userService, _eventService,
                                                        _userQueue);

                        var input = new ForestSyncUserQueueMonitorWorkerCollection(_userQueue, processor);
                        // The worker count is set from configuration now and set again from
                        // _config on each configuration update in the Defined profile.
                        input.SetNumberOfWorkers(config);
                        execList.Add(input);
                        break;
                    }
                    case ConnectorProfile.Logging:
                        {
                        break;
                        }
                    case ConnectorProfile.Discovery:
                        {
                        break;
                        }
                }
                workers.Add(profile, execList);
            }
            _logger.InfoFormat("CreateWorkers [Complete]");
            return workers;
        }
        #endregion

        #endregion

        #region Event listener support

        #region Connector operations
        /// <summary>
        /// Promote and Demote fetch a fresh configuration, Reload stops and then starts the
        /// connector on this thread, and HealthCheck signals the health worker's loop (creating the
        /// worker if needed). Operations not listed are ignored.
        /// </summary>
        public virtual void Handle(ConnectorOperationMessage message)
        {
            if (message == null) return;
            _logger.InfoFormat("Processing connector operation message for {0} ...", message.Operation);
            switch (message.Operation)
            {
                case ConnectorOperation.Demote:
                case ConnectorOperation.Promote:
                    {
                        HandlePromoteOrDemote(message);
                        break;
                    }
                case ConnectorOperation.Reload:
                    {
                        Stop();
                        Start();
                        break;
                    }
                case ConnectorOperation.Start:
                    {
                        Start();
                        break;
                    }
                case ConnectorOperation.Stop:
                    {
                        Stop();
                        break;
                    }
                case ConnectorOperation.ReloadUserRepository:
                    {
                        PopulateAldaNexUserRepository();
                        break;
                    }
                case ConnectorOperation.HealthCheck:
                    {
                        Worker_ForestHealthWorker.LoopSignalEvent.Set(); 
                        break;
                    }
            }
        }
        #endregion
        #region Configuration updates

        /// <summary>
        /// Both fields are static, so configuration updates and the reconnect check are serialised
        /// across every instance of this class.
        /// </summary>
        private static readonly Object _UpdateSync = new Object();
        private static volatile bool _UpdatingOnReconnect = false;

        /// <summary>
        /// Ignored until _eventService exists, which is why the first message sent during Start has
        /// no effect. Under _UpdateSync the new configuration replaces _config and the changes are
        /// computed. If the old profile was Defined and only OU-related settings changed, domains
        /// are updated in place and the method returns. Otherwise the update runs a sequence of
        /// steps whose success is and-ed into result, and any failure triggers the "restart_req"
        /// handler.
        /// </summary>
        public virtual void Handle(ConfigurationUpdateMessage message)
        {
            if (message == null)
            {
                return;
            }
            if (_eventService == null)
            {
                return;
            }
            _logger.Debug("PRELOCK Handle(ConfigurationUpdateMessage message)");
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                lock (_UpdateSync)
                {
                    _logger.Debug("INLOCK Handle(ConfigurationUpdateMessage message)");
                    _logger.InfoFormat("{0}{0}{0}------------------------------------------------------------------------------------{0}{0}", Environment.NewLine);
                    try { _logger.Debug(Report()); } catch { }
                    _logger.Info("\t\tProcessing configuration update message...");

                    // The notification is published even when the message carries no
                    // configuration.
                    _eventService.Publish(ConnectorEventType.Notification, "Loading updated configuration", null);

                    if (message.UpdatedConfig != null)
                    {
                        var newConfig = message.UpdatedConfig;
                        // Threadsafe operation.
                        var oldConfig = Interlocked.Exchange(ref _config, newConfig);

                        // Interlocked.Exchange returns the configuration that was active before,
                        // so changes are computed from what actually ran to what will run.
                        var changeFlags = oldConfig.GetChanges(newConfig);
                        _logger.Info(string.Format("\t\tChanged Flags: [{0}]\t\tOld Profile: [{1}]\t\tNew Profile:[{2}]", changeFlags, oldConfig.Workers.Profile, newConfig.Workers.Profile));

                        // Decided before anything is changed, and the OU updates are sent on both
                        // paths.
                        var updateDirSyncConfigurationOnly = OnlyOUchanged(newConfig, oldConfig, changeFlags);
                        SendOUUpdates(newConfig);

                        // The fast path returns inside the lock and the try, so the finally still
                        // logs the elapsed time but the report at the end of the method is not
                        // written.
                        if (oldConfig.Workers.Profile == ConnectorProfile.Defined && updateDirSyncConfigurationOnly)
                        {
                            HandleOUChanges(newConfig);
                            return;
                        }
                        else
                        {
                            // Remove unwanted domains
                            RemoveUnwantedDomains(changeFlags);

                            // Update the configuration for each controller
                            var result = true;
                            // Domains get the new user sync settings only when the new profile is
                            // Defined.
                            if (newConfig.Workers.Profile == ConnectorProfile.Defined)
                                result = Helpers.noexception(() =>
                                    ForEach(f => { f.UpdateDirSyncConfiguration(newConfig.UserSync); }), _logger, "") && result;
                            
                            result = Helpers.noexception(() => RefreshConfigFromServerMessage(newConfig), _logger, "Handle-RefreshConfigFromServerMessage") && result;

                            if(newConfig.Workers.Profile != ConnectorProfile.Defined) {
                                _logger.Debug("User queue clear start");
                                // Leaving the Defined profile empties the shared user queue so
                                // pending entries are not processed later.
                                result = Helpers.noexception(() => _userQueue.Clear(), null, "") && result;
                                _logger.Debug("User queue clear complete");
                            }

                            if(oldConfig.Workers.Profile != newConfig.Workers.Profile)
                                result = Helpers.noexception(() => SwitchProfile(newConfig.Workers.Profile), _logger, "Handle-SwitchProfile") && result;

                            //Were dynamically updating as these updates will be enough...
                            if (_activeProfile == ConnectorProfile.Defined) {
                                // These run after any profile switch and pass _config, which after
                                // the exchange is the new configuration; an exception, such as a
                                // missing monitor collection, only marks result false.
                                result = Helpers.noexception(()=>ForestSyncUserQueueMonitorWorkerCollection.SyncQueueEntryProcessor.SetConfiguration(_config), _logger, "Handle-syncDisabledUsers") && result ;
                                result = Helpers.noexception(() => ForestSyncUserQueueMonitorWorkerCollection.SetNumberOfWorkers(_config), _logger, "Handle-NumberOfWorkers") && result;
                            }
                            // Must do full reload...
                            if ((oldConfig.Workers.Profile != ConnectorProfile.Defined && newConfig.Workers.Profile == ConnectorProfile.Defined)
                                || HaveCustomAttributesChanges(newConfig, oldConfig))
                            {
                                // Full reload runs when the profile moves from another state to
                                // Defined or when the custom attribute names change: services are
                                // recreated, the queue processor gets the new user service, and
                                // each domain is rebuilt with its handlers removed before and
                                // re-added after. A failing domain is reported and makes result
                                // false while the loop continues, and the sync poll worker is then
                                // told to pull the repository on its next pass.
                                ResetServices();
                                result = Helpers.noexception(() => ForestSyncUserQueueMonitorWorkerCollection.SyncQueueEntryProcessor.SetUserService(_userService), _logger, "Handle-SwapUserService") && result;
                                foreach (var item in this)
                                {
                                    try
                                    {
                                        RemoveDomainCommandHandlers(item);
                                        // newConfig is the same object as _config, so each
                                        // domain's rebuild sees its own BaseDN and the shared
                                        // configuration is left holding the last domain's
                                        // distinguished name.
                                        newConfig.DirectoryService.BaseDN = item.DistinguishedName;
                                        item.Rebuid(changeFlags, _config, _eventService, _configService, _userService, _userQueue);
                                        ReaddDomainCommandHandlers(item);
                                    }
                                    catch(Exception ex)
                                    {
                                        var msg = string.Format("Handle Configuration Update Message exception : {0}", ex.Message);
                                        _logger.Error(string.Format("{0}\r\n{1}",msg,ex));
                                        _connectorHealth.ReportError(msg);
                                        result = false;
                                    }
                                }

                                var signalFirst = FindForestWorker<ForestSyncPollWorker>();
                                if (signalFirst != null)
                                {
                                    signalFirst.PullRepositoryNext = true;
                                    signalFirst.LoopSignalEvent.Set();
                                }
                            }
                            result = Helpers.noexception(() =>
                                    {
                                        // The HTTP server is touched only when the new profile is
                                        // Defined and the identity-provider flag is set: it is
                                        // stopped, restarted only if still enabled, and every
                                        // loaded domain is registered with it. If StartHttpServer
                                        // left _idpWorker null, AddDirectory throws inside the
                                        // wrapped action and result becomes false.
                                        if (newConfig.Workers.Profile == ConnectorProfile.Defined && (changeFlags & ConfigurationChangeFlags.IdentityProviderConfig) == ConfigurationChangeFlags.IdentityProviderConfig)
                                        {
                                            StopHttpServer();
                                            if (newConfig.IdentityProvider.IsEnabled)
                                            {
                                                StartHttpServer();
                                                foreach (var forestRemote in this)
                                                {
                                                    _idpWorker.AddDirectory(forestRemote.DirectoryService);
                                                }
                                            }
                                        }
                                    } , _logger, "handle-httpserverreset") && result;




                            // Any failed step triggers recovery through the listener's handler
                            // named "restart_req", called with a new id parameter; if no handler
                            // has that name, the lookup yields null and the exception goes to
                            // Helpers.noexception.
                            if (!result)
                            {
                                _eventService.Publish(ConnectorEventType.Notification, "update config issue detected. recovery starting");
                                Helpers.noexception(()=>_listenerWorker.CommandHandlers.FirstOrDefault(f => f.CommandName == "restart_req").Handle(new CommandMessage(
                                                                    new List<KeyValuePair<string, string>> {
                                                                        new KeyValuePair<string, string>("id", Guid.NewGuid().ToString()) })), null, "");
                            }
                        }

                    }

                }
            }
            finally
            {
                _logger.Info(string.Format("\t\tConfiguration updated in {0} ms", timer.ElapsedMilliseconds));
            }
            // Report also empties the event service's error log, so errors it shows here will not
            // appear in the next report.
            try { _logger.Debug(Report()); } catch { }
            _logger.Debug("OUTLOCK Handle(ConfigurationUpdateMessage message)");
        }

        /// <summary>
        /// The API may still return the old profile while a switch is in progress, so the fetch is
        /// repeated up to three more times with a delay until Promote sees Defined or Demote sees
        /// Logging; after that the last configuration is used even if it still does not match. The
        /// update is applied by calling Handle directly on this thread.
        /// </summary>
        private void HandlePromoteOrDemote(ConnectorOperationMessage message)
        {
            var updatedConfig = _configService.GetCurrent();

            // Retry for ensuring the profile is returned from the API (possibly switched in the middle of a switch operation)
            for (var retry = 1; (!IsValidProfileForPromoteOrDemote(message.Operation, updatedConfig.Workers.Profile)) && (retry <= 3); retry++)
            {
                _logger.Info(string.Format("Retry [{0}] config reload as command is [{1}] but profile is [{2}]", retry, message.Operation, updatedConfig.Workers.Profile));
                Thread.Sleep(AldaNex.Enterprise.Utils.Constants.RELOAD_CONFIG_ON_INVALID_PROFILE_RETRY_DELAY);
                updatedConfig = _configService.GetCurrent();
            }

            var profile = updatedConfig.Workers.Profile == ConnectorProfile.Defined ? "active" : "passive";
            var text = string.Format("{0} connector to {1} state", message.Operation, profile);

            _eventService.Publish(ConnectorEventType.Notification, text);

            Handle(new ConfigurationUpdateMessage { UpdatedConfig = updatedConfig});          
        }

        /// <summary>
        /// The Discovery profile is never accepted for either operation, so it always uses the full
        /// retry count.
        /// </summary>
        private static bool IsValidProfileForPromoteOrDemote(ConnectorOperation operation, ConnectorProfile profile)
        {
            return (operation == ConnectorOperation.Promote && profile == ConnectorProfile.Defined) ||
                   (operation == ConnectorOperation.Demote && profile == ConnectorProfile.Logging);
        }

        /// <summary>
        /// Every domain is updated: ToList runs all UpdateDirSyncConfiguration calls before Any,
        /// which would otherwise stop at the first true. If at least one domain reports success,
        /// the forest sync poll worker is signalled without pulling the repository.
        /// </summary>
        private void HandleOUChanges(Configuration updatedConfig)
        {
            _logger.Info("\t\t OnlyOUchanged");
            var isUpdateSuccessfull = this.Select(dm => dm.UpdateDirSyncConfiguration(updatedConfig.UserSync)).ToList().Any(c => c);
            if (isUpdateSuccessfull)
            {
                var secondSync = FindForestWorker<ForestSyncPollWorker>();
                secondSync.PullRepositoryNext = false;
                secondSync.LoopSignalEvent.Set();
                secondSync.LoopSignalEvent.Reset();
            }
        }

        private void RemoveUnwantedDomains(ConfigurationChangeFlags changeFlags)
        {
            // Domains are pruned only when the change mask is exactly ForestServiceConfig, so a
            // change that carries other flags as well leaves every loaded domain in place.
            if (changeFlags == ConfigurationChangeFlags.ForestServiceConfig)
            {
                // FinalCall is applied to each loaded domain's distinguished name, and a negative
                // result marks the domain for removal; the same filter is given to forest
                // discovery.
                var stopthese = this.Where(t => (this._config.ForestService.FinalCall(t.DistinguishedName)) < 0);
                
                // All is used as a loop whose predicate always returns true, so every marked
                // domain is visited; stopping it and removing its handlers each swallow errors so
                // one failing domain does not keep the others loaded.
                stopthese.All( a => {
                    try { a.Stop(); } catch { }
                    try { RemoveDomainCommandHandlers(a); } catch { }
                    return true;
                });
                this.RemoveAll(x => stopthese.Contains(x));

                _logger.Info("ForestService removed");              
            }
        }

        /// <summary>
        /// Runs only when the new profile is Defined, and each domain's container list refresh is
        /// guarded separately so one failure is logged without skipping the rest.
        /// </summary>
        private void SendOUUpdates(Configuration updatedConfig)
        {
            if (updatedConfig != null && updatedConfig.Workers != null && updatedConfig.Workers.Profile == ConnectorProfile.Defined)
            {
                // Regardless of whether the profile switches or not we should populate the target containers if possible...
                //This is a user experience adjustment so they dont have to keep checking prefered OU's in the connector logs and on the edit page.
                foreach (var item in this)
                {
                    if (item != null)
                    {
                        try { item.PopulateUserContainerListDelayAction(); }
                        catch(Exception e) {
                            _logger.Error(e);
                        }
                    }
                }
            }
        }
        #endregion

        #region Directory operations
        /// <summary>
        /// Logs a status report, recreates the workers if they were never built, and refuses every
        /// operation except UploadLogs when the active profile has no workers, which is the case
        /// outside Defined. RunUserSync empties the user service filters and, unless a sync is
        /// already running, clears the user queue before telling the sync poll worker to pull the
        /// repository; RunUserProvisioning only signals the provisioning worker if it exists.
        /// </summary>
        public virtual void Handle(DirectoryOperationMessage message)
        {
            if (message == null)
            {
                return;
            }
            _logger.InfoFormat("{0}{0}{0}------------------------------------------------------------------------------------{0}{0}", Environment.NewLine);
            _logger.InfoFormat("Processing directory operation message for {0} ...", message.Operation);
            // Report clears the event service's error log as a side effect, so those errors will
            // not show in the next report.
            _logger.InfoFormat("\r\n{0}\r\n", Report());
            _logger.InfoFormat("{0}{0}{0}------------------------------------------------------------------------------------{0}{0}", Environment.NewLine);

            VerifyProfileWorkersAreStarted();

            if (message.Operation != DirectoryOperation.UploadLogs && (_profileWorkers[_activeProfile] == null || _profileWorkers[_activeProfile].Count < 1))
            {
                var m = string.Format("Active profile [{0}] does not have any workers. Requested operation [{1}] will not take place", _activeProfile, message.Operation);
                _logger.ErrorFormat(m);
                _connectorHealth.ReportError(m);
                _eventService.Publish(ConnectorEventType.Exception, m);
                return;
            }

            switch (message.Operation)
            {
                case DirectoryOperation.RunUserSync:
                    {
                        //Reset filters
                        AldaNex.Enterprise.Connector.Services.ConnectorUserService.Filters.Clear();

                        var firstsync = FindForestWorker<ForestSyncPollWorker>();
                        var fmonitor = FindForestWorker<ForestSyncUserQueueMonitorWorkerCollection>();
                        if (firstsync != null && fmonitor != null) {
                            // _CurrentlySyncing is static on ForestSyncPollWorker, so a sync in
                            // progress anywhere in the process makes this request be ignored.
                            if (!ForestSyncPollWorker._CurrentlySyncing)
                            {
                                _logger.DebugFormat("Signaling ForestSyncUserQueueMonitorWorker to clear work...");
                                // The queue is cleared before the repository pull starts so stale
                                // entries from an earlier run are not processed after the fresh
                                // ones.
                                fmonitor.ClearQueue();
                                _logger.DebugFormat("Signaling DirectorySyncPollWorker to begin work...");
                                firstsync.PullRepositoryNext = true;
                                firstsync.LoopSignalEvent.Set();
                                firstsync.LoopSignalEvent.Reset();
                            }
                            else
                                _logger.Warn("Syncronization is currently underway. this request is ignored");
                        }
                        else
                        {
                            var m = string.Format("Sync will not happen because ForestSyncPollWorker is null [{0}] or ForestSyncUserQueueMonitorWorkerCollection is null [{1}]", firstsync == null, fmonitor == null);
                            _logger.Error(m);
                            _connectorHealth.ReportError(m);
                        } 
                        break;
                    }
                case DirectoryOperation.RunUserProvisioning:
                    {
                       var provisioning = FindForestWorker<ForestUserProvisionWorker>();
                        if (provisioning != null)
                        {
                            _logger.DebugFormat("Signaling DirectoryUserProvisionWorker to begin work...");
                            provisioning.LoopSignalEvent.Set();
                        }
                        break;
                    }
                case DirectoryOperation.UploadLogs:
                    {
                        UploadLogs(message);
                        break;
                    }
            }
        }


        /// <summary>
        /// Registers the domain's current handlers, which after Rebuid may be new instances, with
        /// the listener; a failure is logged and reported but not rethrown, so it does not clear
        /// result in Handle.
        /// </summary>
        private void ReaddDomainCommandHandlers(ConnectorController item)
        {
            try
            {
                foreach (var header in item.CurrentCommandHandlers)
                    _listenerWorker.CommandHandlers.Add(header);
            } catch(Exception e) {
                var m = "ReAddDomainCommandHandlers Exception: " + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }
        }

        /// <summary>
        /// Passes the configuration to one domain's ReloadConfiguration and logs and reports a
        /// failure instead of throwing.
        /// </summary>
        private void ForceDomainsToReloadConfig(Configuration updatedConfig, ConnectorController item)
        {
            try
            {
                item.ReloadConfiguration(updatedConfig); //Tell the domain to LoadUpdateConfiguration 
            } catch(Exception e) {
                var m = "ReloadConfiguration Exception: " + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }
        }

        /// <summary>
        /// Removes each of the domain's current handlers from the listener's collection, walking
        /// the domain's list from last to first; failures are logged and reported rather than
        /// thrown.
        /// </summary>
        private void RemoveDomainCommandHandlers(ConnectorController item)
        {
            try
            {
                // Remove old command handlers
                for (var index = item.CurrentCommandHandlers.Count - 1; index >= 0; index--)
                {
                   _listenerWorker.CommandHandlers.Remove(item.CurrentCommandHandlers[index]);
                }
            } catch(Exception e) {
                var m = "RemoveDomainCommandHandlers Exception:" + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }
        }


        /// <summary>
        /// A failing SetServices is logged and reported instead of thrown; any services it assigned
        /// before the failure stay in place.
        /// </summary>
        private void ResetServices()
        {
            try
            {
                this.SetServices();
            } catch(Exception e) {
                var m = "SetServices Exception:" + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }
        }

        /// <summary>
        /// Turns user sync on in _config whenever the new configuration lists any target user
        /// containers, and never turns it off; after the exchange in Handle, _config is the same
        /// object as updatedConfig.
        /// </summary>
        private void RefreshConfigFromServerMessage(Configuration updatedConfig)
        {
            try {
                    //Mux has become the drivor of whether we are allowed to have the target user containers list or not
                    //default target containers was having a chilling effect - it must be union'ed
                    if (updatedConfig.UserSync.TargetUserContainers.Count > 0)
                        _config.Workers.IsUserSyncEnabled = true;
            } catch(Exception e) {
                var m = "RefreshConfigFromServerMessage (Update config) Exception:" + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }

        }

        /// <summary>
        /// Stops the workers of every profile, not just the active one, each in its own try so a
        /// worker that is already stopping does not block the others.
        /// </summary>
        private void StopProfileWorkers()
        {
            try
            {
                // Stop profile workers
                if (_profileWorkers != null)
                {
                    foreach (var profile in _profileWorkers)
                    {
                        if (profile.Value != null)
                        {
                            foreach (var worker in profile.Value)
                            {
                                try
                                {
                                    worker.Stop((int)_config.Connector.ControllerStopTimeout.TotalMilliseconds);
                                }
                                catch
                                {
                                    //Dont worry about it - its being stoppped sometimes in tandem, throwing errors instead of passing through the anticipated exit
                                }
                            }
                        }
                    }
                }
            } catch(Exception e) {
                var m = "StopProfileWorkers Exception:" + e.ToString();
                _logger.Error(m);
                _connectorHealth.ReportError(m);
            }
        }

        /// <summary>
        /// Acts only when the dictionary was never built: all profiles' workers are created and the
        /// active profile's workers started. An existing dictionary is left as it is, whatever
        /// state its workers are in.
        /// </summary>
        private void VerifyProfileWorkersAreStarted()
        {
            if (_profileWorkers == null)
            {
                _logger.WarnFormat("Forest workers are null.  Recreating !!! [{0}]", _activeProfile);
                _profileWorkers = CreateWorkers(_config);
                _profileWorkers[_activeProfile].Each(e => e.Start());
                _logger.WarnFormat("Forest workers Recreated and Started !!! [{0}]", _activeProfile);
            }
        }

        /// <summary>
        /// True only when the change mask equals one of a few exact integer values, some of which
        /// also require that user sync was toggled while one side had no target containers, and,
        /// for one value, an empty new BaseDN; in addition the custom attribute names,
        /// syncDisabledUsers and AuthAttribute must all be unchanged. The single | evaluates both
        /// container-count tests.
        /// </summary>
        private static bool OnlyOUchanged(Configuration updatedConfig, Configuration oldConfig, ConfigurationChangeFlags changeFlags)
        {
            return (((int)changeFlags == 8) ||
                ((int)changeFlags == 40) ||
                (((int)changeFlags == 10) &&
                 (updatedConfig.Workers.IsUserSyncEnabled != oldConfig.Workers.IsUserSyncEnabled) &&
                 (oldConfig.UserSync.TargetUserContainers.Count == 0 | updatedConfig.UserSync.TargetUserContainers.Count == 0)
                ) ||

                ((int)changeFlags == 12)
                 ||
                (((int)changeFlags == 14) && 
                 (updatedConfig.DirectoryService.BaseDN == "") &&
                 (updatedConfig.Workers.IsUserSyncEnabled != oldConfig.Workers.IsUserSyncEnabled) &&
                 (oldConfig.UserSync.TargetUserContainers.Count == 0 | updatedConfig.UserSync.TargetUserContainers.Count == 0)
                ))
                &&
                (!HaveCustomAttributesChanges(updatedConfig, oldConfig) &&
                (updatedConfig.UserSync.syncDisabledUsers == oldConfig.UserSync.syncDisabledUsers) &&
                (updatedConfig.UserSync.AuthAttribute == oldConfig.UserSync.AuthAttribute)
                );
        }

        /// <summary>
        /// SetEquals compares as sets, so {"a","b"} and {"b","a"} count as unchanged. Any
        /// exception, such as a missing set, is treated as no change.
        /// </summary>
        private static bool HaveCustomAttributesChanges(Configuration updatedConfig, Configuration oldConfig)
        {
            try
            {
                return !updatedConfig.UserSync.CustomUserAttributeNames.SetEquals(oldConfig.UserSync.CustomUserAttributeNames);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region UploadLog support
        /// <summary>
        /// Runs Uploadlogs with the message parameters on the thread pool so the calling message
        /// handler is not blocked; exceptions there are only logged.
        /// </summary>
        private void UploadLogs(DirectoryOperationMessage message)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    Uploadlogs(message.Params);
                }
                catch (Exception e)
                {
                    _logger.Error(string.Format("{0}\r\n{1}", e.Message, e));
                }
            });
        }

        /// <summary>
        /// ZipArchiveMode.Create makes ZipFile.Open create a new file, which fails if the zip path
        /// already exists. Every file under the logger directory, recursively, is added, followed
        /// by the service log from the parent folder.
        /// </summary>
        private static void HandleNoFilter(string folder, string zipFilePath, string loggerDirName)
        {

            using (var zip = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
            {
                CreateZipEntriesFromDirectory(zip, loggerDirName);
                ZipAdcServiceLogFile(folder, zip);
            }
        }

        /// <summary>
        /// Keeps only log files written at or after the time derived from ts, newest first, after a
        /// summary entry. With ts "h12" at 14:00, the minimum is 02:00 the same day and a file last
        /// written at 01:59 is left out. An unrecognised prefix gives DateTime.MinValue, so every
        /// file is included; the service log is not added in this mode.
        /// </summary>
        private static void HandleTimespanFilter(string folder, string zipFilePath, string ts, string loggerDirName)
        {
            var minTime = GetMaxLineAge(ts);
            var dir = new DirectoryInfo(loggerDirName);
            var fileToBeUploaded = dir.GetFiles("*", SearchOption.AllDirectories)
                                      .Where(file => file.LastWriteTime >= minTime)
                                      .OrderByDescending(file => file.LastWriteTime)
                                      .ToList();

            using (var zip = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
            {
                ZipAdcLogSummaryFile(zip, ts, minTime);
                foreach (var file in fileToBeUploaded)
                {
                    var entryName = GetZipEntryName(file.FullName, loggerDirName);
                    CreateZipEntry(zip, file.FullName, entryName);
                }
            }
        }

        private static void CreateZipEntriesFromDirectory(ZipArchive zipArchive, string loggerDirName)
        {
            foreach (var filePath in Directory.GetFiles(loggerDirName, "*", SearchOption.AllDirectories))
            {
                var entryName = GetZipEntryName(filePath, loggerDirName);
                CreateZipEntry(zipArchive, filePath, entryName);
            }
        }

        /// <summary>
        /// The entry keeps the source file's last write time, and FileShare.ReadWrite lets log
        /// files that are still open for writing be read and copied.
        /// </summary>
        private static void CreateZipEntry(ZipArchive zipArchive, string fullFileName, string entryName)
        {
            var readmeEntry = zipArchive.CreateEntry(entryName);
            readmeEntry.LastWriteTime = File.GetLastWriteTime(fullFileName);
            using (var fileToCompressStream = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zipWriteStream = readmeEntry.Open())
            {
                fileToCompressStream.CopyTo(zipWriteStream);
            }
        }

        /// <summary>
        /// Writes a banner with the time range, each non-empty line of the environment dump
        /// prefixed by "***\t", and the timespan used; the range line prints the current time first
        /// and the minimum time second.
        /// </summary>
        private static void ZipAdcLogSummaryFile(ZipArchive zipArchive, string ts, DateTime mintime)
        {
            var adcLogSummaryEntry = zipArchive.CreateEntry("ADCLogSummary.log");
            using (var writer = new StreamWriter(adcLogSummaryEntry.Open()))
            {
                writer.WriteLine(new string('*', 50));
                writer.WriteLine(string.Format("***\tLogs from: [{0}] to [{1}]", DateTime.Now, mintime));
                (from l in EnvironmentInfo.Dump(string.Empty, Configuration.VersionDetails).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                 select l).All(a => { writer.WriteLine("***\t" + a); return true; });
                writer.WriteLine(string.Format("***\tNow-[{0}]   ->  Timespan [{1}]  ->  MinTime-[{2}]", DateTime.Now, ts, mintime));
                writer.WriteLine(new string('*', 50));
            }
        }

        /// <summary>
        /// The service log is looked for in the parent of the given folder under a fixed name; when
        /// it is missing only a debug message is written and the archive is left without it.
        /// </summary>
        private static void ZipAdcServiceLogFile(string folder, ZipArchive zipArchive)
        {
            const string adcServiceLogName = "_ADCServiceLog.txt";
            var exeDir = new DirectoryInfo(folder);
            var adcServiceLogPath = Path.Combine(exeDir.Parent.FullName, adcServiceLogName);
            if (File.Exists(adcServiceLogPath))
            {
                CreateZipEntry(zipArchive, adcServiceLogPath, adcServiceLogName);
            }
            else
            {
                _logger.DebugFormat("cant find adcservicelog: [{0}]", adcServiceLogPath);
            }
        }

        /// <summary>
        /// ZipArchiveMode.Update opens the archive or creates it if absent, then adds every
        /// top-level *.config file under its bare file name.
        /// </summary>
        private static void ZipConfigFiles(string configFolder, string zipFilePath)
        {
            var dir = new DirectoryInfo(configFolder);
            var configFiles = dir.GetFiles("*.config", SearchOption.TopDirectoryOnly).ToList();
            using (var zip = ZipFile.Open(zipFilePath, ZipArchiveMode.Update))
            {
                foreach(var configFile in configFiles)
                    CreateZipEntry(zip, configFile.FullName, configFile.Name);
            }
        }

        /// <summary>
        /// Strips the logger directory prefix and any leading separators; with loggerDirName
        /// "C:\logs" the file "C:\logs\sub\a.log" becomes "sub\a.log". The file path must start
        /// with loggerDirName or the result is wrong or Substring throws.
        /// </summary>
        private static string GetZipEntryName(string fullFileName, string loggerDirName)
        {
            return fullFileName.Substring(loggerDirName.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The first character selects the unit and the rest is parsed as a whole number: "d7"
        /// gives now minus seven days and "h2" now minus two hours, while any other first character
        /// gives DateTime.MinValue. An empty ts throws when its first character is read, and a
        /// non-numeric count makes int.Parse throw.
        /// </summary>
        private static DateTime GetMaxLineAge(string ts)
        {
            var minTime = DateTime.Now;
            // Convert to DateTime - calculate now - timestamp
            switch ((ts.ToCharArray())[0])
            {
                case 'd':
                    {
                        minTime = minTime.AddDays(-1 * (int.Parse(ts.Substring(1))));
                        break;
                    }
                case 'h':
                    {
                        minTime = minTime.AddHours(-1 * (int.Parse(ts.Substring(1))));
                        break;
                    }
                default: minTime = DateTime.MinValue; break;
            }
            return minTime;
        }
        #endregion

        #region Report Support
        /// <summary>
        /// Builds a multi-line status text; most single lines are wrapped so one failure only drops
        /// that line, and any other failure returns the exception message instead. Forest sync
        /// details appear only in the Defined profile, and domains are listed shortest
        /// distinguished name first. The event service's error log is appended and then cleared, so
        /// every caller consumes those errors.
        /// </summary>
        public string Report()
        {
            var result = new StringBuilder();

            try
            {
                try { result.AppendFormat("Machine Name        : [{0}]\r\n", Environment.MachineName); } catch { }
                var lWorkers = "";
                if (_profileWorkers != null && _profileWorkers[_activeProfile] != null && _profileWorkers[_activeProfile].Count > 0)
                    lWorkers = _profileWorkers[_activeProfile].Select(wo => wo.Name).Aggregate((a, b) => a += "," + b);
                try { result.AppendFormat("Current User context        : [{0}]\r\n", WindowsIdentity.GetCurrent().Name); } catch { }
                try { result.AppendFormat("ADC Version        : [{0}]\r\n", Configuration.Version); } catch { }
                result.AppendFormat("Current profile:               [{0}]\r\n", _activeProfile.ToString());
                result.AppendFormat("Unprocessable Count-max-avg:   [{0}] - [{1}] - [{2}]\r\n", AldaNex.Enterprise.Connector.Services.ConnectorUserService.Filters.Count, AldaNex.Enterprise.Connector.Services.ConnectorUserService.Filters.MaxHashSize, AldaNex.Enterprise.Connector.Services.ConnectorUserService.Filters.AvgHashSize);
                result.AppendFormat("Loaded forest workers        : [{0}]\r\n", lWorkers);
                result.AppendFormat("Currently loaded domain count: [{0}]\r\n", Count);
                try { result.AppendFormat("Domain sync: Last / Next       [{0}] / [{1}]\r\n", Worker_ForestDomainsPollWorker.LastTimeExeucted, Worker_ForestDomainsPollWorker.ShoulExecuteWithin.ToString()); } catch { }
                if (_activeProfile == ConnectorProfile.Defined)
                {
                    result.AppendFormat("Forest currently Syncronising: [{0}]\r\n", ForestSyncPollWorker._CurrentlySyncing);
                    result.AppendFormat("Changed by AD user queue:      [{0}]\r\n", ForestSyncUserQueueMonitorWorkerCollection.QueueCount);
                    result.AppendFormat("User sync: Last / Next         [{0}] / [{1}]\r\n", Worker_ForestSyncPollWorker.LastTimeExeucted, Worker_ForestSyncPollWorker.ShoulExecuteWithin.ToString());
                }
                // Ordering by length puts a parent such as "DC=corp,DC=com" before a child such as
                // "DC=eu,DC=corp,DC=com".
                foreach (var con in this.OrderBy(o => o.DistinguishedName.Length))
                {
                    try {
                        result.Append(
                            string.Format("{0}-[{4}] -> OU Count [{1}] Listening to AD changed: [{2}]\tLoaded Workers:\t[{3}]\r\n",
                                                    con.DistinguishedName,
                                                    con.HasWorker(WorkerType.DirectorySyncPoll) ? con.GetWorker<DirectorySyncPollWorker>(WorkerType.DirectorySyncPoll).OUCount : 0,
                                                    con.HasWorker(WorkerType.DirectoryChangeNotification) ? con.GetWorker<DirectoryChangeNotificationWorker>(WorkerType.DirectoryChangeNotification).Status.ToString() : "NO",
                                                    con.LoadedWorkers().Count > 0 ? con.LoadedWorkers().Aggregate((a, b) => a += "," + b) : "none",
                                                    con.ActiveProfile
                                                )
                            );
                    } catch { }
                }
                result.AppendFormat("\r\nError log since the last time\r\n{0}\r\n", _eventService.ErrorReport);
                _eventService.ClearErrorLog();
                result.Append("\r\n");
            }
            catch (Exception e) {
                _logger.ErrorFormat("Error while generating status report: [{0}]", e.ToString());
                return e.Message;
            }


            return result.ToString();
        }

        #endregion

        /// <summary>
        /// HTTP worker for SSO Identity Provider (IDp)
        /// </summary>
        private readonly object _httpServerLock;
        /// <summary>
        /// Set only by StartHttpServer and cleared by StopHttpServer, both under _httpServerLock;
        /// AddDomain and configuration updates read it to register each domain's DirectoryService.
        /// </summary>
        private IdentityProviderHttpListenerWorker _idpWorker = null;

        #region HTTP Server
        /// <summary>
        /// Any running worker is stopped first, then a new one is started only when the identity
        /// provider is enabled. A stop request found after initialisation is rethrown as
        /// ApplicationHostAbortException; every other failure is logged and published and leaves
        /// _idpWorker null without throwing, so Start carries on. The worker starts with the
        /// forest-level DirectoryService settings, and loaded domains are added through
        /// AddDirectory.
        /// </summary>
        public void StartHttpServer()
        {
            StopHttpServer();

            if (_config.IdentityProvider.IsEnabled)
            {
                lock (_httpServerLock)
                {
                    try
                    {
                        _idpWorker = new IdentityProviderHttpListenerWorker(_config.IdentityProvider, _config.DirectoryService, _eventService);
                        _idpWorker.Initialize();

                        if (_stopEvent.NonBlockIsSet())
                            throw new ApplicationHostAbortException("Unable to start listener due to a host stop request");

                        _idpWorker.Start();
                        _eventService.Publish(ConnectorEventType.Notification, string.Format("Started HTTP Server listener for SSO Identity Provider on [{0}]", _config.IdentityProvider.GetListenerUrls().ToDelimitedString(", ")));
                    }
                    catch (ApplicationHostAbortException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        var msg = string.Format("Unable to start HTTP Server listener for SSO Identity Provider on [{0}] due to error '{1}'", _config.IdentityProvider.GetListenerUrls().ToDelimitedString(", "), e.Message);

                        _logger.Error(msg, e);
                        if (_eventService != null)
                        {
                            _eventService.Publish(ConnectorEventType.VisibleException, msg);
                        }

                        _idpWorker = null;
                    }
                }
            }
            else
            {
                _logger.InfoFormat("HTTP Server listener for SSO Identity Provider is disabled and will not be started");
            }
        }

        /// <summary>
        /// Does nothing when no worker exists. Otherwise the worker is stopped with
        /// ControllerStopTimeout and the stop announced, then disposed even if stopping failed,
        /// with dispose errors ignored, and the field is cleared so the next start builds a new
        /// worker.
        /// </summary>
        public void StopHttpServer()
        {
            lock (_httpServerLock)
            {
                if (_idpWorker != null)
                {
                    try
                    {
                        _idpWorker.Stop((int)_config.Connector.ControllerStopTimeout.TotalMilliseconds);
                        _eventService.Publish(ConnectorEventType.Notification, string.Format("Stopped HTTP Server listener for SSO Identity Provider on [{0}]", _config.IdentityProvider.GetListenerUrls().ToDelimitedString(", ")));
                    }
                    catch (Exception e)
                    {
                        _logger.Error(string.Format("Unable to stop [{0}] worker due to error '{1}'", _idpWorker.Name, e.Message), e);
                    }
                    try
                    {
                        _idpWorker.Dispose();
                    }
                    catch { }
                    _idpWorker = null;
                }
            }
        }
        #endregion

        #endregion
    }
}
