/*
 * Manages the connector for one directory domain. Start copies the domain tree and runs
 * ExecuteDirectoryDiscovery, which opens the directory connection and discovers user containers.
 * Start then builds the command handlers, switches to the configured worker profile and publishes
 * the container list. Workers are kept in one list per profile in _profileWorkers: HasWorker,
 * GetWorker and LoadedWorkers search only the active profile's list, while CreateWorkers fills the
 * Production list. ReloadConfiguration swaps the configuration under _updateLock, re-runs
 * discovery when needed and passes the change flags to Rebuid. containerList is shared by
 * discovery, sending and a delayed background refresh, each of which locks the list.
 */
using log4net;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Handlers;
using static AldaNex.Enterprise.Connector.Helpers;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Connector.Validators;
using AldaNex.Enterprise.Connector.Workers;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Services;
using AldaNex.Enterprise.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AldaNex.Enterprise.Connector
{
    public class ConnectorController : ControllerBase
    {
        private readonly object _workerLock;
        /// <summary>
        /// Serialises the initialisation block in Start with ReloadConfiguration, since both
        /// replace Config, DirectoryService, _connectorDomain and the command handlers.
        /// </summary>
        private readonly object _updateLock;
        /// <summary>
        /// Created in the constructor with this controller registered as its listener.
        /// </summary>
        private readonly IEventAggregator _connectorEvents;
        private IConnectorProvisioningQueueService _provisionQueueService;
        /// <summary>
        /// Start sets this to Initialize after discovery and to Start at the end, and Stop does not
        /// change it. Start re-runs initialisation only from states ordered below Start, or from
        /// Abort.
        /// </summary>
        private ApplicationHostState _state;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConnectorController));
        /// <summary>
        /// Static, so every controller instance reports into the same health objects.
        /// </summary>
        private static readonly HealthBase _connectorHealth = HealthReport.Instance.ConnectorHealth;
        private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;

        /// <summary>
        /// Replaced on each discovery. The same instance is stored in Forest.DirectoryServiceMap
        /// under this DN and is handed to the workers and handlers created after it.
        /// </summary>
        internal DirectoryService DirectoryService;

        /// <summary>
        /// Private copy of the tree given to Start; ReloadConfiguration reuses it to run discovery
        /// again.
        /// </summary>
        private AldaNex.Enterprise.Models.DirectoryTree _tree;
        /// <summary>
        /// Set from ExecuteDirectoryDiscovery, which returns its argument, so this is the same
        /// object as _tree; CreateCommandHandlers reads its DnsDomainName.
        /// </summary>
        private AldaNex.Enterprise.Models.DirectoryTree _connectorDomain;

        /// <summary>
        /// Always adds to the Production list, whatever the active profile, using the services
        /// currently assigned to the properties.
        /// </summary>
        public void AddWorke_DirectorySyncPollWorker()
        {
            AddWorke_DirectorySyncPollWorker(_profileWorkers[ConnectorProfile.Production], Config, EventService, UserRepository, UserQueue, GroupRepository);
        }

        /// <summary>
        /// The DirSync method setting selects DirectorySyncDirCookieWorker; any other value selects
        /// DirectoryChangeNotificationWorker. Both receive ManagerGuidForSyncQueueEntry and
        /// PopulateUserContainerListDelayAction as callbacks into this controller.
        /// </summary>
        private void AddWorke_DirectoryChangeNotificationWorker(IList<IWorker> container, Configuration config, IConnectorEventService eventService, IUserDigestRepository userRepository, ISyncUserAccountQueue userQueue,IGroupRepository groupRepository)
        {
            if (Settings.Default.ChangeNotificationMethod == Models.MethodOfChangeNotification.DirSync)
            {
                container.Add(new DirectorySyncDirCookieWorker(config, DirectoryService, eventService, userRepository, userQueue, groupRepository, ManagerGuidForSyncQueueEntry, PopulateUserContainerListDelayAction));
            }
            else
            {
                container.Add(new DirectoryChangeNotificationWorker(config, DirectoryService, eventService, userRepository, userQueue, groupRepository, ManagerGuidForSyncQueueEntry, PopulateUserContainerListDelayAction));
            }
        }

        private void AddWorke_DirectorySyncPollWorker(IList<IWorker> container, Configuration config, IConnectorEventService eventService, IUserDigestRepository userRepository, ISyncUserAccountQueue userQueue, IGroupRepository groupRepository)
        {
            // The worker gets an AutoResetEvent that starts signalled, plus retry, wait and search
            // limits copied from the configuration at creation time.
            container.Add(new DirectorySyncPollWorker(UserService, config, DirectoryService, eventService, userRepository, userQueue, groupRepository, new AutoResetEvent(true))
            {
                DirectoryConnectRetryTimeout = config.Workers.Timeouts.WorkerDirectoryConnectRetryTimeout,
                MinWaitTimeout = config.Workers.Timeouts.MinUserPollWorkerWaitTimeout,
                MaxWaitTimeout = config.Workers.Timeouts.MaxUserPollWorkerWaitTimeout,
                DirectorySearchPageSize = config.DirectoryService.SearchPageSize,
                DirectorySearchSizeLimit = config.DirectoryService.SearchSizeLimit
            });
        }

        public List<string> LoadedWorkers()
        {
            return _profileWorkers[_activeProfile].Select(wo => wo.Name).ToList();
        }

        public bool HasWorker(WorkerType workertype)
        {
            // True only when the active profile's list holds a worker of that type; other
            // profiles' lists are not searched.
            return _profileWorkers[_activeProfile].FirstOrDefault(f => f.Workertype == workertype) != null;
        }

        public T GetWorker<T>(WorkerType workertype)
        {
            // First throws when no worker of the type is in the active list, and the cast throws
            // when the match is not a T, so callers check HasWorker or add the worker first.
            return (T)_profileWorkers[_activeProfile].First(f => f.Workertype == workertype);
        }

        public bool OwnsAnyTargetUserContainer(IEnumerable<string> lst)
        {
            // Null or empty input gives false. Otherwise the result is true when any entry matches
            // this controller's DistinguishedName by BaseDnEx.DCMatch; for example, two OUs of
            // which one matches give true.
            return lst == null || lst.Count() <= 0 ? false : lst.Any(a => BaseDnEx.DCMatch(a, DistinguishedName));
        }

        private DirectoryChangeNotificationWorker GetRestartChangeNotificationWorker(DirectorySyncConfiguration syncConfig, bool stop, bool start)
        {
           DirectoryChangeNotificationWorker  worker = GetWorker<DirectoryChangeNotificationWorker>(WorkerType.DirChangeNotification);

            // The new sync configuration is applied before any stop or start, so a restarted
            // worker runs with it.
            worker.UpdateConfig(syncConfig);
            if (stop)
                worker.Stop(1500);
            // A running worker is never restarted here; Start is called only from Terminated or
            // Create.
            if (start)
                if (worker.Status == WorkerState.Terminated || worker.Status == WorkerState.Create)
                    worker.Start();
            return worker;
        }

        /// <summary>
        /// Only reconfigures the poll worker and reports, through the return value, whether its
        /// running state disagrees with OU ownership. Running with no owned OU gives true, and not
        /// running with an owned OU gives true. Running with an owned OU, or stopped with none,
        /// gives false. A newly created worker also gives true.
        /// </summary>
        private bool UpdateDirSyncConfig_DirectorySyncPoll(DirectorySyncConfiguration syncConfig, bool HaveanOU)
        {
            _logger.InfoFormat("Creating/Updating DirectorySyncPollWorker {0} Dir Sync Configuration [Start]", DistinguishedName);

            if (HasWorker(WorkerType.DirSyncPoll))
            {
                DirectorySyncPollWorker worker = GetWorker<DirectorySyncPollWorker>(WorkerType.DirSyncPoll);

                worker.UpdateConfig(syncConfig);

                _logger.InfoFormat("Updating DirectorySyncPollWorker {0} Dir Sync Configuration [Complete]", DistinguishedName);

                if (worker.Status == WorkerState.Running && !HaveanOU)
                {
                    return true;
                }
                else if (worker.Status != WorkerState.Running && HaveanOU)
                {
                    return true;
                }

                return false;
            }
            else
            {
                // Without an existing worker, one is created only if this domain owns a target OU;
                // with no OU the method returns false.
                if (OwnsAnyTargetUserContainer(syncConfig.TargetUserContainers))
                {
                    // Added to the active profile's list, so the GetWorker call on the next line
                    // can find it.
                    AddWorke_DirectorySyncPollWorker(_profileWorkers[_activeProfile], Config, EventService, UserRepository, UserQueue, GroupRepository);
                    GetWorker<DirectorySyncPollWorker>(WorkerType.DirSyncPoll).UpdateConfig(syncConfig);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the poll path, this acts on an existing worker directly: it stops the worker when
        /// no OU is owned and starts it when one is.
        /// </summary>
        private void UpdateDirSyncConfig_DirectoryChangeNotification(DirectorySyncConfiguration syncConfig, bool HaveanOU)
        {
            if (HasWorker(WorkerType.DirChangeNotification))
            {
               _logger.InfoFormat("Updating DirectoryChangeNotificationWorker {0} Dir Sync Configuration [Start]", DistinguishedName);

               // The worker is stopped when this domain owns no target OU, and started again only
               // when it owns one and the worker is terminated.
               DirectoryChangeNotificationWorker  worker = GetRestartChangeNotificationWorker(syncConfig, !HaveanOU, HaveanOU);

               _logger.InfoFormat("Updating DirectoryChangeNotificationWorker {0} Dir Sync Configuration [Complete]", DistinguishedName);
            }
            else
                if (Config.Workers.IsDirectoryNotificationEnabled && OwnsAnyTargetUserContainer(syncConfig.TargetUserContainers))
                {
                    _logger.InfoFormat("Creating and Updating DirectoryChangeNotificationWorker {0} user container list [Start]", DistinguishedName);
                    AddWorke_DirectoryChangeNotificationWorker(_profileWorkers[_activeProfile], Config, EventService, UserRepository, UserQueue, GroupRepository);
                    DirectoryChangeNotificationWorker worker = GetRestartChangeNotificationWorker(syncConfig, false, true);
                    _logger.InfoFormat("Creating and Updating DirectoryChangeNotificationWorker {0} user container list [Complete]", DistinguishedName);
                }
        }

        /// <summary>
        /// Handed to the notification workers as a callback. It forwards to the poll worker when
        /// one exists in the active profile. Errors are logged and reported as a sync-user warning
        /// instead of being thrown back into the calling worker.
        /// </summary>
        private void ManagerGuidForSyncQueueEntry(SyncUserAccount account)
        {
            try
            {
                if (HasWorker(WorkerType.DirSyncPoll))
                {
                    GetWorker<DirectorySyncPollWorker>(WorkerType.DirSyncPoll).ManagerGuidForSyncQueueEntry(account);
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("Could not get Manager GUID due to error '{0}'.", e);
                _logger.Error(msg);
                _syncUserHealth.ReportWarning(msg, account, null);
            }
        }

        /// <summary>
        /// Builds a Configuration from the directory token and chains to the main constructor.
        /// </summary>
        public ConnectorController(ForestConnectorController forest, string directoryToken, string apiBaseUrl, string plexerHostAddress) : this(forest, new Configuration(directoryToken))
        {
        }

        /// <summary>
        /// Filled by PopulateUserContainerList and emptied after each send in UpdateContainerList.
        /// It is shared with the delayed populate thread under a lock on the list itself.
        /// </summary>
        public List<KeyValuePair<string, string>> containerList = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Leaves the controller in Create state under the Maintenance profile, with one empty
        /// worker list per ConnectorProfile value. Indexing _profileWorkers by any profile
        /// therefore finds a list. No workers or handlers are built here.
        /// </summary>
        public ConnectorController(ForestConnectorController forest, Configuration config)
        {
            Forest = forest;

            _workerLock = new object();
            _updateLock = new object();

            _connectorEvents = new EventAggregator();
            UserRepository = new SafeSyncUserAccountRepository();
            // The queue size is bounded by the MaxSyncQueueSize setting.
            UserQueue = new SafeSyncUserAccountQueue(Properties.Settings.Default.MaxSyncQueueSize);

            // The universal-group setting chooses which group repository the workers receive
            // later.
            if (Settings.Default.UserSyncUniversalGroupEnabled)
                GroupRepository = new UniversalGroupRepository();
            else
                GroupRepository = new SafeGroupRepository();

            _state = ApplicationHostState.Create;
            _activeProfile = ConnectorProfile.Maintenance;
            Config = config;

            _connectorEvents.AddListener(this);

            _profileWorkers = new Dictionary<ConnectorProfile, IList<IWorker>>();
            _activeCommandHandlers = new List<ICommandHandler>();

            // Initialize profiles and workers
            foreach (ConnectorProfile p in Enum.GetValues(typeof(ConnectorProfile)))
            {
                // Each profile key gets its own list, so later adds to one profile never show up
                // in another.
                _profileWorkers.Add(p, new List<IWorker>());
            }
        }

        /// <summary>
        /// These services are null until ReassignServices or a caller sets them; Start,
        /// CreateWorkers and UpdateContainerList use them.
        /// </summary>
        internal IConnectorEventService EventService { get; set; }

        internal IConnectorConfigurationService ConfigService { get; set; }

        internal IConnectorUserService UserService { get; set; }

        internal ISyncUserAccountQueue UserQueue { get; set; }

        internal IGroupRepository GroupRepository { get; set; }

        internal IUserDigestRepository UserRepository { get; set; }

        public long LastPotentialUserCount { get; set; }

        public bool IsRootDomain { get; set; }
        public string DistinguishedName { get; set; }
        public bool IsDomainInLocalForest { get; set; }

        /// <summary>
        /// Returns the live list itself; ReloadConfiguration clears and refills it in place.
        /// </summary>
        public List<ICommandHandler> CurrentCommandHandlers
        {
            get
            {
                return _activeCommandHandlers;
            }
        }

        public DirectoryHealth DirectoryHealth { get; private set; }
        private ForestConnectorController Forest { get; }

        public void Start(Configuration conf, AldaNex.Enterprise.Models.DirectoryTree tree)
        {
            // Only these six fields are copied into the private tree used for discovery.
            _tree = new AldaNex.Enterprise.Models.DirectoryTree()
                    {
                        DistinguishedName = tree.DistinguishedName,
                        DnsDomainName = tree.DnsDomainName,
                        ForestDnsDomainName = tree.ForestDnsDomainName,
                        IsForestRootDomain = tree.IsForestRootDomain,
                        NTDomainName = tree.NTDomainName,
                        DCIP = tree.DCIP
                    };

            // DistinguishedName and DirectoryHealth are refreshed on every call, including when
            // the controller is already started.
            DistinguishedName = conf.DirectoryService.BaseDN;
            DirectoryHealth = HealthReport.Instance.DirectoryHealthMappings[DistinguishedName];

            if (_state == ApplicationHostState.Start)
            {
                return;
            }
            try
            {
                // Initialisation runs under _updateLock. Discovery must come before
                // CreateCommandHandlers, because the handlers read the new DirectoryService and
                // _connectorDomain.
                if (_state < ApplicationHostState.Start || _state == ApplicationHostState.Abort)
                {
                    _logger.InfoFormat("# Init Connector [Start]----------->" + DistinguishedName);
                    lock (_updateLock)
                    {
                        Config = conf;
                        _provisionQueueService = new ConnectorProvisioningQueueService(Config.Connector);
                        _connectorDomain = ExecuteDirectoryDiscovery(_tree);
                        CreateCommandHandlers();
                        _state = ApplicationHostState.Initialize;
                    }
                }

                // Runs whether or not initialisation ran this time.
                SwitchProfile(Config.Workers.Profile);
            }
            catch (ApplicationHostAbortException e)
            {
                return;
            }
            catch (Exception e) when (!(e is ApplicationHostAbortException))
            {
                if (EventService != null)
                    EventService.Publish(ConnectorEventType.VisibleException, e.Message);
                throw;
            }

            // Sent after the profile switch, because UpdateContainerList only sends when the
            // active profile is Production.
            UpdateContainerList();

            _state = ApplicationHostState.Start;
        }

        /// <summary>
        /// Sets the stop event first so discovery loops see it and abort, then stops the workers.
        /// _state is left unchanged.
        /// </summary>
        public void Stop()
        {
            if (_state == ApplicationHostState.Abort)
                return;

            _stopEvent.Set();

            Workers(CRUDAction.Stop);
        }

        /// <summary>
        /// Always replaces the configuration and services. Workers are destroyed, created and
        /// started again, then the profile is switched again, only when the Workers, RootDSE or
        /// Queue flag is set. For any other change the existing workers stay as they are.
        /// </summary>
        public void Rebuid(ConfigurationChangeFlags changeFlags, Configuration conf, IConnectorEventService eventService, IConnectorConfigurationService configService,
             IConnectorUserService userService, ISyncUserAccountQueue userQueue)
        {
            if (Config != null)
                Config = null;
            Config = conf;
            _logger.InfoFormat("Rebuild [{0}] START", DistinguishedName);

            ReassignServices(eventService, configService, userService, userQueue);

            _logger.DebugFormat("Rebuild [{0}] ReassignedServices ok", DistinguishedName);

            if ((changeFlags & ConfigurationChangeFlags.Workers) == ConfigurationChangeFlags.Workers ||
                (changeFlags & ConfigurationChangeFlags.RootDSE) == ConfigurationChangeFlags.RootDSE ||
                (changeFlags & ConfigurationChangeFlags.Queue) == ConfigurationChangeFlags.Queue)
            {
                Workers(CRUDAction.Destroy);
                _logger.DebugFormat("Rebuild [{0}] Workers destroy ok", DistinguishedName);
                Workers(CRUDAction.Create);
                _logger.DebugFormat("Rebuild [{0}] Workers create ok", DistinguishedName);
                Workers(CRUDAction.Start);
                _logger.DebugFormat("Rebuild [{0}] Workers start ok", DistinguishedName);
                SwitchProfile(Config.Workers.Profile);
                _logger.DebugFormat("Rebuild [{0}] profile switch ok", DistinguishedName);
            }
            else
            {
                _logger.DebugFormat("Rebuild [{0}] no need ok", DistinguishedName);
            }

            _logger.InfoFormat("Rebuild [{0}] COMPLETE", DistinguishedName);
        }

        public override void SwitchProfile(ConnectorProfile profile)
        {
            base.SwitchProfile(profile);
        }

        /// <summary>
        /// Each service ends up equal to the passed argument, null included.
        /// </summary>
        internal void ReassignServices(IConnectorEventService eventService, IConnectorConfigurationService configService, IConnectorUserService userService, ISyncUserAccountQueue userQueue)
        {
            if (EventService != null)
                EventService = null;
            if (ConfigService != null)
                ConfigService = null;
            if (UserService != null)
                UserService = null;
            if (UserQueue != null)
                UserQueue = null;

            EventService = eventService;
            ConfigService = configService;
            UserService = userService;
            UserQueue = userQueue;
        }

        /// <summary>
        /// Swaps in the new configuration atomically and diffs it against the old one to get the
        /// change flags. Discovery and the handlers are rebuilt when RootDSE changed or
        /// ResolveDeletedUsers flipped, and RootDSE is then forced into the flags. For example, if
        /// only ResolveDeletedUsers flips, RootDSE is added and Rebuid recreates the workers
        /// against the new DirectoryService.
        /// </summary>
        internal void ReloadConfiguration(Configuration updatedConfig, ConnectorProfile? overrideProfile = null)
        {
            if (updatedConfig == null)
            {
                throw new ArgumentNullException("updatedConfig");
            }

            lock (_updateLock)
            {
                Configuration oldConfig = Interlocked.Exchange(ref _Config, updatedConfig);

                ConfigurationChangeFlags flags = oldConfig.GetChanges(updatedConfig);

                _logger.DebugFormat("Configuration Change Flags => {0} on {1}", flags, DistinguishedName);

                if ((flags & ConfigurationChangeFlags.RootDSE) == ConfigurationChangeFlags.RootDSE ||
                    oldConfig.UserSync.ResolveDeletedUsers != updatedConfig.UserSync.ResolveDeletedUsers)
                {
                    try
                    {
                        _connectorDomain = ExecuteDirectoryDiscovery(_tree);
                        // Cleared first because CreateCommandHandlers appends to the list.
                        _activeCommandHandlers.Clear();
                        CreateCommandHandlers();
                        flags |= ConfigurationChangeFlags.RootDSE;
                    }
                    catch (Exception e)
                    {
                        string message = string.Format("Unable to initialize directory services with updated configuration due to error '{0}'.", e.Message);
                        _logger.Error(message, e);
                        _connectorHealth.ReportError(message);
                        // On failure the new configuration stays in place, the profile drops to
                        // Maintenance, the exception is rethrown and Rebuid is skipped.
                        SwitchProfile(ConnectorProfile.Maintenance); // fall back to maintenance profile
                        throw;
                    }
                }

                Rebuid(flags, updatedConfig, EventService, ConfigService, UserService, UserQueue);
            }
        }

        /// <summary>
        /// All workers go into the Production list. Poll and notification workers are added only
        /// when this domain owns a target OU; the provisioning worker depends only on its own
        /// setting.
        /// </summary>
        protected override void CreateWorkers()
        {
            if (OwnsAnyTargetUserContainer(Config.UserSync.TargetUserContainers))
            {
                // Always perform a directory sync poll on the base container (ADConnector's DN)
                AddWorke_DirectorySyncPollWorker(_profileWorkers[ConnectorProfile.Production], Config, EventService, UserRepository, UserQueue, GroupRepository);

                if (Config.Workers.IsDirectoryNotificationEnabled)
                {
                    AddWorke_DirectoryChangeNotificationWorker(_profileWorkers[ConnectorProfile.Production], Config, EventService, UserRepository, UserQueue, GroupRepository);
                }
            }


            if (Config.Workers.IsProvisioningEnabled)
            {
                IProvisioningService provisioner = new ActiveDirectoryProvisioningService(DirectoryService, Forest.DirectoryServiceMap);
                // Marks the attributes named by the domain-name and NetBIOS-name settings as
                // read-only for provisioning.
                provisioner.AddReadOnlyAttributes(new string[] { Settings.Default.UserSyncDomainNameAsAttr, Settings.Default.UserSyncNetBiosNameAsAttr });

                _profileWorkers[ConnectorProfile.Production].Add(new DirectoryUserProvisionWorker(_provisionQueueService, provisioner, new AutoResetEvent(true), Config.Workers.Timeouts.ProvisionWorkerWaitTimeout));
            }
        }

        protected override void CreateCommandHandlers()
        {
            // One authentication service is shared by all five handlers. They are appended to
            // _activeCommandHandlers, which Start finds empty on first use and ReloadConfiguration
            // clears beforehand.
            var authenticationService = ActiveDirectoryAuthenticationService_Factory.Instance(DirectoryService, _connectorDomain.DnsDomainName, IsDomainInLocalForest);

            _activeCommandHandlers.Add(new AuthenticationCommandHandler(EventService, authenticationService));
            _activeCommandHandlers.Add(new PasswordResetCommandHandler(EventService, authenticationService));
            _activeCommandHandlers.Add(new PasswordChangeCommandHandler(EventService, authenticationService));
            _activeCommandHandlers.Add(new SetUserAccountStatusCommandHandler(EventService, authenticationService));
            _activeCommandHandlers.Add(new CheckPermissionCommandHandler(EventService, authenticationService));
        }

        /// <summary>
        /// Returns its argument unchanged. The work is done through side effects: a new
        /// DirectoryService, its entry in the forest map, the deleted-objects access flag and a
        /// refilled container list. Any exception, including the abort exception, disposes the
        /// current connection and is rethrown.
        /// </summary>
        private AldaNex.Enterprise.Models.DirectoryTree ExecuteDirectoryDiscovery(AldaNex.Enterprise.Models.DirectoryTree connectorDomain)
        {
            try
            {
                if (DirectoryService != null)
                {
                    // The previous connection is disposed before it is replaced. The new one is
                    // then stored in the forest map, replacing any entry already stored for
                    // this DN.
                    DirectoryService.Dispose();
                }

                // Built from the domain names and DC address in the tree and the domain-controller
                // whitelist in the connector configuration.
                DirectoryService = Config.DirectoryService.CreateDirectoryService(connectorDomain.DnsDomainName, connectorDomain.NTDomainName, _Config.Connector.DomainControllerWhiteList, false, connectorDomain.DCIP);
                Forest.DirectoryServiceMap[DistinguishedName] = DirectoryService;

                string rootDSE = DirectoryService.GetNamingContextDN(NamingContext.Root);

                // Missing access to the deleted-objects container is not fatal: the flag is set to
                // false and the error is logged as a warning and published.
                try
                {
                    var deletedObjectsAccessValidator = new DeletedObjectsAccessValidator();
                    deletedObjectsAccessValidator.Validate(DirectoryService);
                    Config.UserSync.HasAccessToDeletedObjectsContainer = true;
                }
                catch (Exception e)
                {
                    Config.UserSync.HasAccessToDeletedObjectsContainer = false;
                    _logger.Warn(e.Message);
                    EventService.Publish(ConnectorEventType.VisibleException, e.Message);
                }

                // rootDSE is only used in the discovery log line.
                PopulateUserContainerList(rootDSE);

                // Checked after discovery so a stop request ends in ApplicationHostAbortException,
                // which Start treats as a quiet return.
                if (_stopEvent.NonBlockIsSet())
                {
                    throw new ApplicationHostAbortException("Unable to execute directory service discovery due to a host stop request");
                }

                return connectorDomain;
            }
            catch
            {
                if (DirectoryService != null)
                {
                    DirectoryService.Dispose();
                }
                throw;
            }
        }

        public void UpdateContainerList()
        {
            // Nothing is sent outside Production or with OU publishing off; the list is kept until the next send.
            if (_activeProfile == ConnectorProfile.Production && Config.UserSync.PublishUserContainers)
            {
                // The list is locked while sending and then emptied, so each send carries the
                // result of one discovery. Calling this twice with no discovery in between sends
                // the full list and then an empty one. The lock is re-entrant, so the delayed
                // refresh can call this while already holding it.
                lock (containerList)
                {
                _logger.InfoFormat("Sending ({0}) OU container list to AldaNex [{1}]  [Start]", containerList.Count, DistinguishedName);
                ConfigService.UpdateUserContainers(containerList, DistinguishedName);
                _logger.InfoFormat("Sending ({0}) OU container list to AldaNex [{1}]  [Complete]", containerList.Count, DistinguishedName);
                try
                { containerList.Clear(); }
                catch { }
                }
            }
        }

        internal bool UpdateDirSyncConfiguration(DirectorySyncConfiguration syncConfig)
        {
            // OU ownership is computed once. The notification worker is handled first, and only
            // the poll worker's result is returned.
            var HaveanOU = OwnsAnyTargetUserContainer(syncConfig.TargetUserContainers);

            _logger.DebugFormat("UpdateDirSyncConfiguration on [{0}] HasOUS [{1}]", DistinguishedName, HaveanOU);

            UpdateDirSyncConfig_DirectoryChangeNotification(syncConfig, HaveanOU);

            return UpdateDirSyncConfig_DirectorySyncPoll(syncConfig, HaveanOU);
        }

        /// <summary>
        /// The flag keeps at most one delayed refresh pending. The background thread waits five
        /// seconds, then rediscovers and sends the list under the list lock. Any error is
        /// swallowed, and the flag is reset in finally so a later call can schedule again.
        /// </summary>
        internal void PopulateUserContainerListDelayAction()
        {
            if (!_PopulatingActionInProgress)
            {
                _PopulatingActionInProgress = true;
                new Thread(new ThreadStart(() =>
                             {
                                 Thread.Sleep(5000);  //Not using Wait Handle so not to Abort AD Monitors
                                 try
                                 {
                                     _logger.InfoFormat("PopulateUserContainerListDelayAction [{0}]", DistinguishedName);
                                     lock (containerList)
                                     {
                                     // The empty DN argument only affects the log text.
                                     PopulateUserContainerList("");
                                     UpdateContainerList();
                                     }
                                 }
                                 catch { }
                                 finally
                                 {
                                     _PopulatingActionInProgress = false;
                                 }
                             })).Start();
            }
        }

        /// <summary>
        /// Set before the refresh thread starts and cleared in its finally block.
        /// </summary>
        private bool _PopulatingActionInProgress;

        /// <summary>
        /// When publishing is enabled, the list is cleared and refilled under its lock, with each
        /// discovered path group appended in turn. A stop request between paths throws and leaves a
        /// partial list. When publishing is disabled, the list is left untouched.
        /// </summary>
        private void PopulateUserContainerList(string dncDN = "")
        {
            if (Config.UserSync.PublishUserContainers)
            {
                // Discover possible user containers in forest
                var discoveryService = new ActiveDirectoryDiscoveryService(DirectoryService);
                _logger.InfoFormat("Discovering possible user containers in [{0}] for directory server [{1}|{2}]...[{3}]", dncDN, DirectoryService.Connection.DomainName, DirectoryService.Connection.ToUriAuthority(), DirectoryService.GetNamingContextDN(NamingContext.Root));
                lock (containerList)
                {
                containerList.Clear();

                foreach (var path in discoveryService.GetUserContainerPaths())
                {
                    if (_stopEvent.NonBlockIsSet())
                    {
                        throw new ApplicationHostAbortException("Unable to execute directory service discovery due to a host stop request");
                    }
                    containerList.AddRange(path);
                }
                }



                // The count is read after the lock is released.
                _logger.InfoFormat("Found [{0}] User Containers (OUs) [{1}]", containerList.Count, DirectoryService.GetNamingContextDN(NamingContext.Root));


                if (_stopEvent.NonBlockIsSet())
                {
                    throw new ApplicationHostAbortException("Unable to execute directory service discovery due to a host stop request");
                }
            }
            else
            {
                _logger.InfoFormat("Skipping discovery of user containers in [{0}] for directory server [{1}|{2}] due to configuration setting...", dncDN, DirectoryService.Connection.DomainName, DirectoryService.Connection.ToUriAuthority());
            }
        }
    }
}
