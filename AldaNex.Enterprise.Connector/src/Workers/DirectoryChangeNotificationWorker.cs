/*
 * Listens for directory change notifications and turns each changed entry into sync work. Deleted
 * users are queued for deletion, and in-scope users are parsed, checked against group scope and
 * validated before an upsert is queued. Known users now out of scope are queued for removal,
 * security groups update the group repository, and organizational unit changes trigger a callback.
 * Start attaches the change and error handlers and runs Subscribe on a thread pool thread, which
 * retries registration with backoff until Stop sets the stop event. The retry counter is shared by
 * the subscribe loop, the error handler and NextRetry, so it is accessed through interlocked or
 * volatile calls.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Extensions;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;

namespace AldaNex.Enterprise.Connector.Workers
{
    /// <summary>
    /// Lifecycle runs Unknown to Ready (Initialize), Ready or Stopped to Running (Start), Running
    /// to Stopped (Stop), then Disposed; Pause and Resume are not supported.
    /// </summary>
    public class DirectoryChangeNotificationWorker : IWorker, IDisposable
    {
        #region Private Members
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DirectoryChangeNotificationWorker));

        /// <summary>
        /// Static, so every instance of this worker reports user warnings into the same health
        /// object, taken from the report singleton when the type is first used.
        /// </summary>
        protected static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;

        /// <summary>
        /// Not readonly because UpdateConfig can replace it; each notification reads whichever
        /// configuration is current at that moment.
        /// </summary>
        protected DirectorySyncConfiguration _config = null;
        protected readonly DirectoryService _directory = null;
        protected readonly IConnectorEventService _eventService = null;
        protected readonly IUserDigestRepository _userRepository = null;
        protected readonly ISyncUserAccountQueue _userQueue = null;
        protected readonly IGroupRepository _groupRepository = null;
        /// <summary>
        /// Computed once in the constructor from the initial configuration, so UpdateConfig does
        /// not change which attributes OnObjectChanged fetches.
        /// </summary>
        protected readonly string[] _searchAttributeNames = null;
        /// <summary>
        /// Starts unsignaled; Start resets it, Stop sets it, and the Subscribe loop exits once it
        /// is set.
        /// </summary>
        protected readonly ManualResetEvent _stopEvent = null;
        /// <summary>
        /// Created once so Start and Stop attach and detach the same delegate instances.
        /// </summary>
        protected readonly EventHandler<DirectoryEntryChangeEventArgs> _changeEventHandler = null;
        protected readonly EventHandler<DirectoryChangeNotificationErrorEventArgs> _errorEventHandler = null;
        /// <summary>
        /// Optional callback; when null, organizational unit notifications produce no work.
        /// </summary>
        protected readonly Action _OnnewOU = null;
        /// <summary>
        /// Invoked with each user about to be queued, unless DisablePopulateManagers is set.
        /// </summary>
        protected Action<SyncUserAccount> ManagerGuidForSyncQueueEntry = null;
        protected DirectoryHealth _directoryHealth = null;
        /// <summary>
        /// Filled by Initialize; when null or empty, OnObjectChanged skips the deleted-object path
        /// entirely.
        /// </summary>
        protected string _deletedObjectsDN = null;
        /// <summary>
        /// Default naming context DN from Initialize; used as the queue key for every Enqueue and
        /// in log messages.
        /// </summary>
        protected string _searchRootDN = null;
        protected WorkerState _state = WorkerState.Unknown;
        /// <summary>
        /// Consecutive failed subscribe attempts; zero means the last attempt succeeded or none has
        /// failed yet. It drives NextRetry and decides whether events are published.
        /// </summary>
        protected int _retryCount = 0;
        protected DateTime _lastNotification = DateTime.MinValue;
        #endregion

        #region Properties
        public WorkerType Workertype {
            get 
            {
                return global::AldaNex.Enterprise.Hosting.WorkerType.DirectoryChangeNotificationWorker;
            }
        }
        
        public DateTime LastTimeExeucted {
            get;
            set;
        }

        public DateTime LastNotification {
            get {
                return _lastNotification;
            }
        }

        public TimeSpan MinRetryBackoff { get; set; }
        public TimeSpan MaxRetryBackoff { get; set; }
        public TimeSpan DeltaRetryBackoff { get; set; }
        /// <summary>
        /// Derived from the current failure count and the three backoff properties; with the
        /// constructor defaults the bounds are 10 seconds and 60 minutes with a 60-second step. The
        /// Subscribe loop waits this long between passes, including after a success, when the count
        /// is zero.
        /// </summary>
        public TimeSpan NextRetry {
            get {
                return RetryExponential.Next(Thread.VolatileRead(ref _retryCount), MinRetryBackoff, MaxRetryBackoff, DeltaRetryBackoff);
            }
        }
        #endregion

        /// <summary>
        /// Replaces only the configuration reference; the attribute list, health record and other
        /// values set in the constructor stay as they were.
        /// </summary>
        public void UpdateConfig(DirectorySyncConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Only the sync section of the configuration is kept; the directory section is used once
        /// to pick the health record keyed by its base DN. The manager callback must be non-null
        /// whenever DisablePopulateManagers is false, because OnObjectChanged calls it directly.
        /// </summary>
        public DirectoryChangeNotificationWorker(Configuration config, DirectoryService directory, IConnectorEventService eventService, IUserDigestRepository userRepository, ISyncUserAccountQueue userQueue, IGroupRepository groupRepository,
            Action<SyncUserAccount> managerGuidForSyncQueueEntry, Action onOUAdded = null)
        {
            #region Validation
            if (config == null)
                throw new ArgumentNullException("config");

            if (directory == null)
                throw new ArgumentNullException("directory");

            if (eventService == null)
                throw new ArgumentNullException("eventService");

            if (userRepository == null)
                throw new ArgumentNullException("userRepository");

            if (userQueue == null)
                throw new ArgumentNullException("userQueue");

            if (groupRepository == null)
                throw new ArgumentNullException("groupRepository");
            #endregion

            _OnnewOU = onOUAdded;

            _config = config.UserSync;
            _directory = directory;
            _eventService = eventService;
            _userRepository = userRepository;
            _userQueue = userQueue;
            _groupRepository = groupRepository;
            _searchAttributeNames = _config.GetAllAttributeNames(false).ToArray();
            _directoryHealth = HealthReport.Instance.DirectoryHealthMappings[config.DirectoryService.BaseDN];
            ManagerGuidForSyncQueueEntry = managerGuidForSyncQueueEntry;

            _stopEvent = new ManualResetEvent(false);
            _changeEventHandler = new EventHandler<DirectoryEntryChangeEventArgs>(OnObjectChanged);
            _errorEventHandler = new EventHandler<DirectoryChangeNotificationErrorEventArgs>(OnNotificationError);

            _lastNotification = DateTime.MinValue;
            _state = WorkerState.Unknown;
            _retryCount = 0;
            // These defaults can be changed through the public properties at any time, since
            // NextRetry reads them on every call.
            MinRetryBackoff = TimeSpan.FromSeconds(10);
            MaxRetryBackoff = TimeSpan.FromMinutes(60);
            DeltaRetryBackoff = TimeSpan.FromSeconds(60);
        }

        #region Protected Methods
        /// <summary>
        /// Guards Initialize and Start only; Stop does not call it.
        /// </summary>
        private void CheckDisposed()
        {
            if (_state == WorkerState.Disposed)
                throw new ObjectDisposedException(String.Format("{0} - {1}", GetType().Name, Name));
        }

        /// <summary>
        /// Runs on whatever thread the directory raises DirectoryEntryChange on. Each call gets a
        /// new correlation GUID that prefixes every log line for that notification and is stored on
        /// any queued user. The finally increments the health event counter for every notification,
        /// including ones that throw; exceptions other than DirectoryException in the user branch
        /// propagate to the caller.
        /// </summary>
        protected virtual void OnObjectChanged(Object sender, DirectoryEntryChangeEventArgs e)
        {
            try
            {
                var entryDN = e.Entry.DistinguishedName;
                var correlationGUID = "";
                correlationGUID = Guid.NewGuid().ToString();

                _logger.InfoFormat("{1} => Received directory change notification for [{0}]", entryDN, correlationGUID);

                bool? isDeleted;

                // The suffix match is case-sensitive. An entry under the container whose deleted
                // flag is false or unknown falls through to the normal attribute lookup below.
                if (!String.IsNullOrEmpty(_deletedObjectsDN) && entryDN.EndsWith(_deletedObjectsDN))
                {
                    isDeleted = e.Entry.IsDeleted();
                    if (isDeleted.GetValueOrDefault(false))
                    {
                        // A deleted entry is matched to a stored user by its external id; if a
                        // user is found, only a Delete is queued and group handling is skipped.
                        var externalId = e.Entry.GetExternalId();
                        var user = _userRepository.Get(externalId);

                        if (user != null)
                        {
                            SyncUserAccount saUser = new SyncUserAccount(user);
                            saUser.debug_correlationid = correlationGUID;
                            _logger.InfoFormat("{1} => Queue Deleted User => {0}", user, correlationGUID);
                            saUser.UserRepositor = _userRepository;
                            saUser.Reason = SyncQueueOperation.Delete;
                            _userQueue.Enqueue(_searchRootDN, saUser, SyncQueueOperation.Delete);
                            return;
                        }
                        // When no stored user matches, the object GUID may belong to a group;
                        // Delete reports whether a group was removed, which only decides the log
                        // line since both paths return.
                        if (_config.ResolveNestedGroups)
                        {
                            #region Resolve Nested Groups (possible group delete notification)
                            var guid = e.Entry.GetObjectGuid();
                            if (guid.HasValue && _groupRepository.Delete(guid.Value))
                            {
                                _logger.DebugFormat("{1} => Group Delete Notification => {0}", entryDN, correlationGUID);
                                return;
                            }
                            #endregion
                        }
                        // Deleted entries never reach the attribute fetch, whether or not anything
                        // matched.
                        return;
                    }
                }

                // Classification below uses this fresh read with the configured attribute list,
                // not the notification payload.
                var entry = _directory.GetAttributes(e.Entry.DistinguishedName, _searchAttributeNames);

                // Only entries whose SAM account type reports a user object take this branch; an
                // unknown type counts as not a user.
                if (entry.IsOfSamAccountType(SamAccountType.SAM_USER_OBJECT).GetValueOrDefault(false))
                {
                    // Users outside the configured parent OUs go to the else branch, which acts
                    // only if the user is already stored.
                    if (_config.IsValidParentOU(entryDN))
                    {
                        #region Upsert/Update User - Process entry and add to sync queue

                        try
                        {
                            
                            // memberOf is read into a case-insensitive set so DN casing
                            // differences do not produce duplicates or missed matches later.
                            var newMembership = entry.GetAttributeOrDefault("memberOf").GetValues(typeof(String)).OfType<String>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                            
                            var parsedEntry = DirectoryUserAccount.ParseWithAllAttributes(entry, DateTime.Now, "OnObjectChanged", entry);

                            // The fresh set replaces the parsed value unless both are empty or
                            // null: if the parser gave null and the fresh set is empty, MemberOf
                            // stays null.
                            if (parsedEntry.MemberOf != null || newMembership.Count != 0)
                                parsedEntry.MemberOf = newMembership;

                            #region Resolve Primary Group

                            Group primaryGroup = null;
                            // A primary group is not listed in memberOf, so it is added by looking
                            // up the primary group id in the repository; nothing is added when
                            // IncludePrimaryGroup is off or the id is empty or not found.
                            if (_config.IncludePrimaryGroup
                                && !String.IsNullOrEmpty(parsedEntry.PrimaryGroupID)
                                && _groupRepository.TryGetGroupById(parsedEntry.PrimaryGroupID, out primaryGroup))
                            {
                                if (parsedEntry.MemberOf == null)
                                    parsedEntry.MemberOf = new HashSet<String>();
                                parsedEntry.MemberOf.Add(primaryGroup.DistinguishedName);
                            }

                            #endregion
                            
                            var user = new SyncUserAccount(parsedEntry, _directory.Connection.ToUriAuthority(), SyncQueueOperation.Upsert);
                            user.debug_correlationid = correlationGUID;

                            // Seed Active Directory Domain Name for Copying to AldaNex Account record
                            user.PopulateDefaultValueForMissingAttributes(_directory.Connection.DomainName, _directory.Connection.NTDomainName);

                            // Mark user as having been updated through the change notification endpoint
                            user.Account.IsUserUpdatedThroughChangeNotification = true;

                            #region Resolve Nested Groups

                            if (_config.ResolveNestedGroups)
                            {
                                // Resolution starts from newMembership, not parsedEntry.MemberOf,
                                // so the primary group added above takes no part in the resolved
                                // groups or the security group filter check.
                                user.ResolvedGroups = _groupRepository.ResolveNestedGroups(newMembership);
                            }

                            #endregion

                            // If groups were resolved while the repository is not yet populated,
                            // the notification is dropped; an empty or null resolution skips this
                            // check.
                            if (user.ResolvedGroups != null && user.ResolvedGroups.Count > 0 && !_groupRepository.Populated)
                            {
                                _logger.InfoFormat("{1} => Ignoring change notification for user [{0}] because the Group Repository has not yet been populated.", entryDN, correlationGUID);
                            }
                            else if (_config.TargetSecurityGroupsFilter.Count == 0
                                || user.ResolvedGroups.Select(g => g.DistinguishedName).Intersect(_config.TargetSecurityGroupsFilter, StringComparer.OrdinalIgnoreCase).Count() > 0)
                            {
                                // Reached when no security group filter is configured or at least
                                // one resolved group DN matches a filter entry ignoring case; for
                                // example a filter entry CN=Sync,OU=Groups matches a resolved
                                // cn=sync,ou=groups.
                                user.UserRepositor = _userRepository;
                                List<string> missingFieldNames = null;
                                
                                // On failure missingFieldNames carries the absent fields into the
                                // health warning below.
                                if (user.ValidateDirectoryAttributes(_config.UserCorrelationFields, _config.RequiredFields, _config.AuthAttribute, _config.syncDisabledUsers, _config.IsAdvancedDirectoryMode, Connector.Properties.Settings.Default.UserSyncIsMissingRequiredAttributesControlledByBackEnd, out missingFieldNames))
                                {
                                    _logger.DebugFormat("{1} => User Created/Updated Notification => {0}", user, correlationGUID);
                                    // special process of setting manager field for assuring manager's first and then its reports

                                    if (!_config.DisablePopulateManagers)
                                    {
                                        ManagerGuidForSyncQueueEntry(user);
                                    }
                                    bool missingManager = false;
                                    // DoesUserNeedToSync is given the repository and config; when
                                    // it returns false, missingManager separates a skip caused by
                                    // an absent manager, reported as a health warning, from a skip
                                    // because nothing changed.
                                    if (user.DoesUserNeedToSync(SyncQueueOperation.Upsert, _userRepository, _config, out missingManager))
                                    {
                                        _logger.DebugFormat("{1} => Queue Upsert User: [{0}]", user, correlationGUID);
                                        _userQueue.Enqueue(_searchRootDN, user, SyncQueueOperation.Upsert);
                                    }
                                    else if (missingManager)
                                    {
                                        _logger.InfoFormat("{1} => Skipped {0} entry due to missing manager", user, correlationGUID);
                                        _syncUserHealth.ReportWarning("Skipped entry due to missing manager.", user);
                                    }
                                    else
                                    {
                                        _logger.DebugFormat("{1} => Skipped {0} entry due to no changes", user, correlationGUID);
                                    }
                                }
                                else
                                {
                                    _logger.InfoFormat("{1} => Ignoring change notification for user [{0}] because the user is missing required attributes.", entryDN, correlationGUID);
                                    _syncUserHealth.ReportWarning("The user is missing required attributes.", user, missingFieldNames);
                                }
                            }
                            else if (_config.TargetSecurityGroupsFilter.Count > 0 && _userRepository.Get(entry.GetExternalId()) != null)
                            {
                                // Reached when a filter exists, none of the user's resolved groups
                                // match it, and the user is already stored, so a removal is queued
                                // instead of an upsert; users never stored are ignored.
                                user.Reason = SyncQueueOperation.DeleteOutOfSecurityScope;
                                _logger.InfoFormat("{1} => Queue Moved/Out-of-Security-Scope User => {0}", user, correlationGUID);
                                user.UserRepositor = _userRepository;
                                // special process of setting manager field for assuring manager's first and then its reports
                                if (!_config.DisablePopulateManagers)
                                {
                                    ManagerGuidForSyncQueueEntry(user);
                                }
                                _userQueue.Enqueue(_searchRootDN, user, user.Reason);
                            }
                        }
                        catch (DirectoryException de)
                        {
                            // Only DirectoryException from this branch is absorbed; it is logged
                            // and reported against the DN, and the notification is dropped.
                            _logger.Warn(String.Format("{2} => Ignoring change notification for user [{0}] due to directory service error '{1}' retrieving group memberships", entryDN, de.Message, correlationGUID), de);
                            _syncUserHealth.ReportWarning(String.Format("Ignoring change notification for user due to directory service error '{0}' retrieving group memberships", de.Message), entryDN);
                            return;
                        }
                        #endregion
                        return;
                    }
                    else
                    {
                        // A user outside the parent OUs is acted on only if it is already stored;
                        // unknown users produce no work.
                        if (_userRepository.Get(entry.GetExternalId()) != null)
                        {
                            #region Clean up no-longer-in-scope User
                            // Uses Parse instead of ParseWithAllAttributes and does no group or
                            // validation work before queueing the removal.
                            var user = new SyncUserAccount(DirectoryUserAccount.Parse(entry, DateTime.Now, "OnObjectChanged"), _directory.Connection.ToUriAuthority(), SyncQueueOperation.DeleteMovedOutOfScope);
                            user.debug_correlationid = correlationGUID;
                            _logger.InfoFormat("{1} => Queue Moved/Out-of-Scope User => {0}", user, correlationGUID);
                            // special process of setting manager field for assuring manager's first and then its reports
                            if (!_config.DisablePopulateManagers)
                            {
                                ManagerGuidForSyncQueueEntry(user);
                            }
                            user.UserRepositor = _userRepository;
                            _userQueue.Enqueue(_searchRootDN, user, user.Reason);
                            #endregion
                            return;
                        }
                    }
                }
                else
                {
                    // For non-user entries, only non-system security groups are stored, and only
                    // when nested group resolution is on; otherwise group changes are ignored.
                    if (_config.ResolveNestedGroups && entry.IsNonSystemSecurityGroup().GetValueOrDefault(false))
                    {
                        #region Resolve Nested Groups

                        Group group = Group.Parse(entry);
                        // memberOf is read again with a separate directory call and applied with
                        // the same null-preserving rule used for users.
                        HashSet<string> memberOfAction = _directory.GetAttributes(entryDN, new string[] { "memberOf" }).GetAttributeOrDefault("memberOf").GetValues(typeof(String)).OfType<String>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                        if (group.MemberOf != null || memberOfAction.Count != 0)
                            group.MemberOf = memberOfAction;

                        _logger.DebugFormat("{1} => Group Created/Updated Notification => {0}", group, correlationGUID);
                        _groupRepository.Upsert(group);

                        return;
                        #endregion
                    }

                    // Any organizational unit change, not only additions, triggers the callback.
                    // It runs on a thread pool thread so this handler returns without waiting, and
                    // an exception thrown by the callback is not caught here.
                    if (entry.IsOfClass("organizationalUnit").GetValueOrDefault(false) && _OnnewOU != null)
                    {
                        ThreadPool.QueueUserWorkItem((s) =>
                           {
                               _OnnewOU();
                           });
                    }
                }
            }
            finally
            {
                _directoryHealth.IncrementADEventStatusCounter();
            }
        }

        /// <summary>
        /// Publishes a visible event only while the retry count is zero and the notification asks
        /// for an event; after any subscribe failure, errors are only logged at debug level. Both
        /// paths report the error to directory health.
        /// </summary>
        protected virtual void OnNotificationError(Object sender, DirectoryChangeNotificationErrorEventArgs e)
        {
            if (Thread.VolatileRead(ref _retryCount) < 1 && e.SendEvent)
            {
                var message = String.Format("Unable to receive directory change notification for directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), e.Error.Message);
                _eventService.Publish(ConnectorEventType.VisibleException, message);
                _directoryHealth.ReportError(message, isSync:false);
            }
            else
            {
                var message = String.Format("Directory Notification Error (NO EVENT SENT): [{0}]", e.Error.Message);
                _logger.Debug(message);
                _directoryHealth.ReportError(message, isSync:false);
            }
        }

        /// <summary>
        /// Loops until the stop event is set. Each pass registers only if the connection is not
        /// already used for subscription, so after a success later passes just wait NextRetry with
        /// a zero count. Example: the first failure raises the count to 1 and publishes an event;
        /// the second raises it to 2 and only logs; a success resets it to 0.
        /// </summary>
        protected virtual void Subscribe()
        {
            do
            {
                try
                {

                    if (!_directory.Connection.IsCurrentConnectionUsedForSubscription)
                    {
                        LastTimeExeucted = DateTime.Now;
                        _logger.InfoFormat("Subscribing to directory change notifications for directory partition [{0}] on directory server [{1}|{2}] (Attempt #{3})...", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), Thread.VolatileRead(ref _retryCount));
                        _directory.RegisterDefaultNamingContextChanges();
                        _directoryHealth.ADEventStatus.subscribed = true;
                        // Reset after a successful registration so the next failure is treated as
                        // the first again and backoff restarts from the minimum.
                        Interlocked.Exchange(ref _retryCount, 0);
                        _logger.InfoFormat("Watching directory partition [{0}] for change notifications on directory server [{1}|{2}]...", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority());
                    }
                }
                catch (ThreadAbortException)
                {
                    // A thread abort ends the loop without reporting anything.
                    return;
                }
                catch (Exception e)
                {
                    int rc = Interlocked.Increment(ref _retryCount);
                    _directoryHealth.ADEventStatus.subscribed = false;
                    _directoryHealth.ADEventStatus.subscribeErrorCountRate++;
                    var message = String.Format("Unable to subscribe to directory change notifications for directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), e.Message);
                    _directoryHealth.ReportError(message, isSync:false);
                    // NextRetry here already reflects the incremented count, the same value the
                    // loop condition waits on next.
                    _logger.Error(String.Format("{0}. Will retry in {1} seconds...\r\n{2}", message, NextRetry.TotalSeconds, e));
                    if (rc <= 1)
                    {
                        _eventService.Publish(ConnectorEventType.VisibleException, message);
                    }
                }
            } while (!_stopEvent.WaitOne(NextRetry));
        }

        /// <summary>
        /// Failures are logged but not rethrown, so Stop's caller never sees them.
        /// </summary>
        protected virtual void UnSubscribe()
        {
            try
            {
                _directory.UnregisterDefaultNamingContextChanges();
                _directoryHealth.ADEventStatus.subscribed = false;
                _logger.DebugFormat("Unsubscribed from directory change notifications for directory partition [{0}] on directory server [{1}|{2}]", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority());
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Unable to unsubscribe to directory change notifications for directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'", _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), e.Message);
            }
        }

        /// <summary>
        /// From the finalizer, disposing is false and Stop is skipped, so only the state changes;
        /// the stop event and directory handlers are left as they are on that path.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (_state != WorkerState.Disposed)
            {
                if (disposing)
                    Stop(0);

                    
                _state = WorkerState.Disposed;
                _logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
            }
        }
        #endregion

        #region IWorker Implementation
        public String Name
        {
            get
            {
                return "DirectoryChangeNotification";
            }
        }

        public Boolean CanPauseAndResume
        {
            get
            {
                return false;
            }
        }

        public WorkerState Status
        {
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Does its work only from Unknown; in any other state it just logs. The deleted-objects DN
        /// is optional, since the result of TryGetWellKnownDN is ignored. A DirectoryException is
        /// published, reported and rethrown, leaving the state Unknown so a later call can try
        /// again.
        /// </summary>
        public void Initialize()
        {
            CheckDisposed();

            _logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
            if(_state == WorkerState.Unknown)
            {
                try
                {
                    _directory.ValidateConnection();
                    _searchRootDN = _directory.GetNamingContextDN(NamingContext.DefaultNamingContext);

                    #region Get the distinguished name of the deleted objects container

                    _directory.TryGetWellKnownDN(WellKnownGuid.DeletedObjectsContainer, out _deletedObjectsDN);

                    #endregion
                }
                catch (DirectoryException e)
                {
                    var message = String.Format("Unable to initialize worker [{0}] due to directory service error '{1}' => Administrative corrective action is required.", Name, e.Message);
                    _logger.Error(message, e);
                    _eventService.Publish(ConnectorEventType.VisibleException, message);
                    _directoryHealth.ReportError(message, isSync:false);
                    throw;
                }

                _state = WorkerState.Ready;
            }
        }

        /// <summary>
        /// From Unknown it initializes first; if that throws, Start returns silently and the worker
        /// stays Unknown. Only a Ready or Stopped worker is started; calling Start while Running
        /// changes nothing.
        /// </summary>
        public void Start()
        {
            CheckDisposed();

            if (_state == WorkerState.Unknown)
            {
                try
                {
                    Initialize();
                }
                catch
                {
                    return;
                }

                if (_state != WorkerState.Ready)
                    throw new InvalidOperationException(String.Format("Unable to start worker [{0}] because the worker is not initialized", Name));
            }

            _logger.DebugFormat("Worker [{0}] State => {1}  [START]", Name, _state);

            if (_state == WorkerState.Ready || _state == WorkerState.Stopped)
            {
                _logger.InfoFormat("Starting worker [{0}] ...", Name);
                _directory.DirectoryEntryChange += _changeEventHandler;
                _directory.DirectoryChangeNotificationError += _errorEventHandler;
                // Resetting matters after an earlier Stop; otherwise the new Subscribe loop would
                // exit after its first pass.
                _stopEvent.Reset();
                ThreadPool.QueueUserWorkItem((s) => Subscribe());
                // State becomes Running at once, before Subscribe has registered; subscription
                // success shows only in the health status.
                _state = WorkerState.Running;
            }

            _logger.DebugFormat("Worker [{0}] State => {1}  [COMPLETE]", Name, _state);
        }
        
        /// <summary>
        /// The timeout is only written to the log; Stop does not wait for the Subscribe loop to
        /// exit. Any state below Running, or Stopped, is simply set to Stopped.
        /// </summary>
        public void Stop(Int32 millisecondsTimeout)
        {
            _logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);

            if (_state < WorkerState.Running || _state == WorkerState.Stopped)
            {
                _logger.DebugFormat("Unable to stop worker [{0}] because the worker in not running.", Name, _state);                
                _state = WorkerState.Stopped;
            }
            else if (_state == WorkerState.Running)
            {
                _logger.InfoFormat("Stopping worker [{0}] with timeout of {1} ms...", Name, millisecondsTimeout);
                // Setting the event first lets the Subscribe loop end at its next wait even if
                // unregistering fails.
                _stopEvent.Set();
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    _directory.DirectoryEntryChange -= _changeEventHandler;
                    _directory.DirectoryChangeNotificationError -= _errorEventHandler;
                    UnSubscribe();
                }
                finally
                {
                    // Marks the worker Stopped even if detaching or unsubscribing throws, so Start
                    // can run again.
                    _state = WorkerState.Stopped;
                    _logger.DebugFormat("Worker [{0}] State => {1}", Name, _state);
                    stopwatch.Stop();
                }

                _logger.InfoFormat("Successfully stopped worker [{0}] in {1} ms", Name, stopwatch.ElapsedMilliseconds);
            }
        }

        public void Pause(Int32 millisecondsTimeout)
        {
            // Always throws, in line with CanPauseAndResume returning false; Resume behaves the
            // same.
            throw new InvalidOperationException();
        }

        public void Resume()
        {
            throw new InvalidOperationException();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DirectoryChangeNotificationWorker()
        {
            Dispose(false);
        }
        #endregion
    }
}
