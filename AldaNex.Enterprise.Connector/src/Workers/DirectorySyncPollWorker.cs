/*
 * Runs one synchronization pass over a directory partition. It turns directory users, deleted
 * users and stored users the pass did not see into sync queue entries. StartSync checks the
 * connection first. It then loads groups when nested groups are resolved, and polls users, adding
 * each external id to a HashSet shared with the deleted-user poll. Only when both polls finish
 * does it compare repository keys against that set to find unaccounted users. Entries go either to
 * the persistent queue or into a local buffer that a processor drains in batches. Counts and
 * errors are written to the shared partition health object as the pass goes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using AldaNex.Enterprise.Global;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Connector.Extensions;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Connector.Workers.Processors;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Connector.Workers
{
    /// <summary>
    /// Signal-driven worker for one partition. The constructor already runs a full group search, so
    /// the group repository is filled before the first loop runs.
    /// </summary>
    public class DirectorySyncPollWorker: AbstractSignalWorker
    {
        // Each instance represents a partition and its health.
        DirectoryHealth _directoryHealth;
        /// <summary>
        /// Progress counter reset at the start of each StartSync. Both the queue path and the batch
        /// flush path advance it, so the logged totals mix entries queued and batches flushed.
        /// </summary>
        UInt64 _entryCount = 0;

        /// <summary>
        ///     Indicates how long the working thread should wait to be signaled.
        /// </summary>
        public TimeSpan MinWaitTimeout { get; set; }

        /// <summary>
        /// Upper bound for LoopSignalTimeout. The computed wait is cut down to this value once it
        /// grows past it.
        /// </summary>
        public TimeSpan MaxWaitTimeout { get; set; }

        /// <summary>
        ///     The time to wait between retry attempts when the directory connection cannot be established.
        /// </summary>
        public TimeSpan DirectoryConnectRetryTimeout { get; set; }

        /// <summary>
        /// Page size for every LazyPageSearch call. The end of each page is also where buffered
        /// entries are force-flushed.
        /// </summary>
        public int DirectorySearchPageSize { get; set; }

        /// <summary>
        ///     Limits memory allocation for heavy directory searches.
        /// </summary>
        public int DirectorySearchSizeLimit { get; set; }

        /// <summary>
        /// Not readonly because UpdateConfig swaps it. A pass that is already running reads
        /// whichever instance is current at each access.
        /// </summary>
        private DirectorySyncConfiguration _config;

        private readonly DirectoryService _directory;

        private readonly IConnectorEventService _eventService;

        private readonly IUserDigestRepository _userRepository;

        private readonly ISyncUserAccountQueue _userQueue;

        private readonly IGroupRepository _groupRepository;

        /// <summary>
        /// Built once in the constructor from the configuration. UpdateConfig does not rebuild this
        /// array or the deleted-user attribute array.
        /// </summary>
        private readonly string[] _searchAttributeNames;

        private readonly string[] _deletedUserSearchAttributeNames;

        /// <summary>
        /// Set to zero at the start of each pass and raised with Interlocked for each user that
        /// yields a queue entry. StartSync copies it into the health status after the user poll,
        /// even when that poll failed.
        /// </summary>
        private long _potentialUserCount;

        public long PotentialUserCount
        {
            get { return _potentialUserCount; }
        }

        public const string NAME = "DirectorySyncPoll";

        /// <summary>
        /// Cache from manager distinguished name to external id. It is filled only in
        /// PopulateManagers under _managersLock, and nothing in this class clears it, so entries
        /// carry over between passes.
        /// </summary>
        Dictionary<string, string> _Managers = new Dictionary<string, string>();
        object _managersLock = new object();

        /// <summary>
        /// Runs the steps in a fixed order: validate, groups, users, deleted users, then
        /// unaccounted users. A null processor sends every entry that needs syncing to the
        /// persistent queue instead of the batch buffer.
        /// </summary>
        public void StartSync(EventWaitHandle stopHandle, ISyncQueueEntryProcessor syncQueueEntryProcessor)
        {
            Logger.InfoFormat("# {0} [Start] on {1}", Name, _directory.GetNamingContextDN(NamingContext.Default));
            _entryCount = 0;
            _potentialUserCount = 0;
            var timer = Stopwatch.StartNew();

            string searchRootDN = null;
            // Besides checking the connection, this sets PauseMillisecondsBetweenLoop: zero on
            // success, or the retry timeout after a connection error.
            if (ValidateDirectoryServer(_directory))
            {
                searchRootDN = _directory.GetNamingContextDN(NamingContext.Default);
                Logger.InfoFormat("# ValidateDirectoryServer and got [{0}] ", searchRootDN);
            }

            // Ends the pass when validation failed or no default naming context was returned. No
            // elapsed time is recorded and the health status is not marked successful.
            if (string.IsNullOrEmpty(searchRootDN))
            {
                return;
            }

            try
            {
                // Groups must be loaded first, because ProcessDirectoryUser resolves primary and
                // nested groups from _groupRepository.
                if (_config.ResolveNestedGroups)
                {
                    Logger.Info("# ResolveNestedGroups");
                    if (!PollGroups(stopHandle, searchRootDN))
                    {
                        var msg =
                            $"Unable to execute directory synchronization because the directory forest group search did not complete successfully for DN [{searchRootDN}].";
                        _directoryHealth.ReportError(msg, true);
                        Logger.Error(msg);
                        _eventService.Publish(ConnectorEventType.VisibleException, msg);
                        return;
                    }
                }

                // Ordinal comparison, so an external id counts as seen only if its case matches
                // the repository key exactly. Both the user and deleted-user polls add to this set
                // before it is used to find unaccounted users.
                var hashSet = new HashSet<string>(StringComparer.Ordinal);
                var pollOK = PollDirectoryUsers(stopHandle, searchRootDN, hashSet, syncQueueEntryProcessor);

                _directoryHealth.SyncStatus.potentialUserCount = _potentialUserCount;
                // A stop request ends the pass at once. Timing and the success mark are skipped,
                // but the potential user count above is already stored.
                if (stopHandle.NonBlockIsSet())
                {
                    return;
                }

                // Without access to deleted objects, no delete entries are made and no
                // unaccounted-user check runs. A deleted user would then be missing from the set
                // and look unaccounted.
                if (_config.HasAccessToDeletedObjectsContainer)
                {
                    var deletedUsersOk = PollDeletedUsers(stopHandle, searchRootDN, hashSet, syncQueueEntryProcessor);

                    if (stopHandle.NonBlockIsSet())
                    {
                        return;
                    }

                    // Only run this if all other queries succeeded.
                    if (pollOK && deletedUsersOk)
                    {
                        // The set is complete only if both searches enumerated every page. A
                        // partial set would make every unseen stored user look unaccounted.
                        ProcessMissingUsers(stopHandle, searchRootDN, hashSet, syncQueueEntryProcessor);
                    }
                    else
                    {
                        var failure =
                            "Directory synchronization was unable to process unaccounted/orphaned AldaNex Users because the directory search for users and/or deleted users did not complete successfully.";
                        Logger.Warn(failure);
                        _directoryHealth.ReportError(failure, true);
                    }
                }
                else
                {
                    var skip =
                        "Skipping processing of deleted and unaccounted users as the connector service account does not have access to the deleted objects container.";
                    Logger.InfoFormat(skip);
                    _directoryHealth.ReportError(skip, true);
                }

                // Only the user poll decides success. A pass whose deleted-user poll failed, or
                // was skipped for lack of access, is still marked successful when the user poll
                // completed.
                if (pollOK)
                {
                    _directoryHealth.SuccessfulSync();
                }
            }
            catch (Exception ex)
            {
                // Errors thrown inside the try, including a failed bulk manager load that
                // PollDirectoryUsers does not catch, end up here. Elapsed time below is still
                // recorded.
                var error =
                    string.Format(
                        "Unable to execute directory synchronization due to an unexpected error '{0}'",
                        ex.Message);
                _directoryHealth.ReportError(error, true);
                Logger.Error(error, ex);
                _eventService.Publish(ConnectorEventType.VisibleException, error);
            }

            timer.Stop();

            _directoryHealth.SyncStatus.timeTakenToPoll = timer.Elapsed;
            Logger.InfoFormat("# {0} [Complete] | Elapsed Seconds: [{1}] on {2}", Name, timer.Elapsed.TotalSeconds, _directory.GetNamingContextDN(NamingContext.Default));
        }

        /// <summary>
        /// Decides per entry whether anything needs to sync. When QueueSyncUsers is set, or no
        /// processor is given (the worker's own loop), the entry goes to the persistent queue;
        /// otherwise it is buffered in lst and the batch overload
        /// flushes it once throughput is reached. Entries with no change are dropped, and entries
        /// with a missing manager are dropped with a warning.
        /// </summary>
        private void QueueOrBufferEntry(ref List<SyncQueueEntry<string, SyncUserAccount>> lst, ref SyncQueueEntry<string, SyncUserAccount> item, ISyncQueueEntryProcessor syncQueueEntryProcessor, bool runanyway = false, string searchRootDN = "")
        {
            bool errMissingManager = false;
            // DoesUserNeedToSync compares the entry with the stored digest and configuration. When
            // it returns false, errMissingManager tells a missing manager apart from "no change".
            if (item.Entry.DoesUserNeedToSync(item.Operation, _userRepository, _config, out errMissingManager))
            {
                // The queue path is taken whenever queueing is configured or no processor was
                // given, so a null processor is never called.
                if (_config.QueueSyncUsers || syncQueueEntryProcessor == null)
                {
                    Logger.InfoFormat("Queue Sync User: [{0}] on [{1}]", item.Entry, searchRootDN);
                    _userQueue.Enqueue(searchRootDN, item.Entry, item.Operation);
                    // _entryCount is shared with the batch overload, so the "Added" count also includes
                    // batch flushes done in the same cycle.
                    _entryCount++;
                    if ((_entryCount % 1000) == 0)
                    {
                        Logger.InfoFormat("Added {0} entries to the queue", _entryCount);
                    }
                }
                else
                {
                    // The entry is buffered, and the flush check runs right after, so a batch
                    // leaves as soon as updateUserThroughput entries have piled up.
                    lst.Add(item);
                    ProcessBufferedEntries(ref lst, syncQueueEntryProcessor, runanyway, searchRootDN);
                }
            }
            else
            {
                // Entries skipped for a missing manager are reported as warnings against the user;
                // unchanged entries are only logged at debug level.
                if (errMissingManager)
                {
                    Logger.InfoFormat("Skipped {0} entry due to missing manager", item.Entry);
                    _syncUserHealth.ReportWarning("Skipped entry due to missing manager.", item.Entry, null);
                }
                else
                {
                    Logger.DebugFormat("Skipped {0} entry due to no changes", item.Entry);
                }
            }
        }

        /// <summary>
        /// Flushes when the buffer reaches updateUserThroughput, or when runanyway is set and
        /// anything is buffered. Example: with a throughput of 50 and 120 syncable users in one
        /// page, batches of 50 go at the 50th and 100th adds, and the last 20 go with the
        /// end-of-page runanyway call.
        /// </summary>
        private void ProcessBufferedEntries(ref List<SyncQueueEntry<string, SyncUserAccount>> lst, ISyncQueueEntryProcessor syncQueueEntryProcessor, bool runanyway = false, string searchRootDN = "")
        {
            if (lst.Count >= _config.updateUserThroughput || (runanyway && lst.Count > 0))
            {
                // Advances the shared counter once per batch, not once per entry, and logs every
                // hundredth batch.
                if ((++_entryCount % 100) == 0)
                {
                    Logger.InfoFormat("Processing {0} entries on {1}. {2} been processed this cycle",
                                   lst.Count, searchRootDN, _entryCount);
                }

                //Integer roll-over test.
                if (_entryCount >= 9223372036854775707) _entryCount = 0;

                // Each buffered entry is handed to the processor through a new ThreadPoolEx. The
                // entries are then cleaned and removed, so the caller's list starts empty for the
                // next batch.
                ThreadPoolEx pool = new ThreadPoolEx();

                pool.Work(lst, entry =>
                {
                    syncQueueEntryProcessor.ProcessQueueEntry(entry);
                });
                lst.Each(q => q.Entry.Clean());
                lst.Clear();
            }
        }

        /// <summary>
        /// Fills ManagerGuid from the manager cache. On a cache miss it runs a single-name search
        /// first. If the name is still not cached, ManagerGuid becomes "Unknown", so a manager that
        /// cannot be found never leaves the field empty.
        /// </summary>
        public void ManagerGuidForSyncQueueEntry(SyncUserAccount account)
        {
            if (account != null && account.Account != null && !String.IsNullOrEmpty(account.Account.Manager))
            {
                try
                {
                    // The single-name search logs and swallows its own errors. The catch below
                    // reports anything else that fails here as a warning against the user, so one
                    // bad manager does not stop the poll.
                    if (_Managers == null || !_Managers.ContainsKey(account.Account.Manager))
                        PopulateManagers(_directory.GetNamingContextDN(NamingContext.Default), account.Account.Manager);
                    account.Account.ManagerGuid= _Managers.ContainsKey(account.Account.Manager) ?
                        _Managers[account.Account.Manager] : "Unknown";
                }
                catch (Exception ex)
                {
                    string exstr = String.Format("Could not get Manager GUID due to error '{0}'.", ex);
                    Logger.Error(exstr);
                    _syncUserHealth.ReportWarning(exstr, account, null);
                }
            }
        }

        /// <summary>
        /// Returns true only if every user page was read without an exception or a stop request.
        /// Found, synced and removed counts are written to health on both success and failure, but
        /// not when a stop request ends the poll early.
        /// </summary>
        protected virtual bool PollDirectoryUsers(EventWaitHandle stopHandle, string searchRootDN, HashSet<string> processedExternalIdSet, ISyncQueueEntryProcessor syncQueueEntryProcessor)
        {
            Logger.InfoFormat("# Querying Directory Users [Start] - DN: [{0}]", searchRootDN);

            int syncCount = 0, removeCount = 0, foundCount = 0;
            var allSucceeded = false;
            var lst = new List<SyncQueueEntry<string, SyncUserAccount>>();

            var tp = new ThreadPoolEx();

            try
            {
                // A bulk manager load must finish before users are read. It rethrows on failure,
                // which skips the whole user search and returns false through the catch below.
                if (! _config.DisablePopulateManagers)
                {
                    PopulateManagers(searchRootDN, "");
                }

                // Searches the whole subtree for user account objects, fetching only the
                // configured attributes, with the size limit and page size above.
                var pages = _directory.LazyPageSearch(searchRootDN, QueryComparison.GetAccountType(SamAccountType.UserObject), SearchScope.Subtree, _searchAttributeNames, DirectorySearchSizeLimit, DirectorySearchPageSize);               

                foreach (var page in pages)
                {
                    // Every user in the same page gets the same creation timestamp.
                    var createat = DateTime.Now;

                    foreach (var userResultEntry in page)
                    {
                        // Stopping returns false at once. Entries still buffered in lst are not
                        // flushed, and the counts below are not recorded.
                        if (stopHandle.NonBlockIsSet())
                        {
                            Logger.DebugFormat("{0} aborting due to stop request.", Name);
                            return allSucceeded;
                        }

                        foundCount += 1;

                        var externalId = userResultEntry.GetExternalId();
                        // Every found user is recorded before evaluation, including ones that end
                        // up skipped. A user found here is therefore never treated as unaccounted
                        // later.
                        processedExternalIdSet.Add(externalId);

                        // Returns null when nothing is to be done, so only users that need
                        // handling get manager and context data attached.
                        var item = ProcessDirectoryUser(userResultEntry, createat, "sync2");
                        if (item != null)
                        {
                            if (! _config.DisablePopulateManagers)
                            {
                                ManagerGuidForSyncQueueEntry(item.Entry);
                            }

                            item.Entry.UserRepositor = _userRepository;
                            item.Context = searchRootDN;
                            Interlocked.Increment(ref _potentialUserCount);
                            // Create/update entries count as synced. Move and out-of-scope entries
                            // count as removals; both go through the same queue-or-buffer path.
                            if (item.Operation == SyncQueueOperation.CreateUpdate)
                            {
                                QueueOrBufferEntry(ref lst, ref item, syncQueueEntryProcessor, false, searchRootDN);
                                syncCount += 1;
                            }
                            else
                            {
                                if (item.Operation == SyncQueueOperation.Move ||
                                    item.Operation == SyncQueueOperation.OutOfScope)
                                {
                                    QueueOrBufferEntry(ref lst, ref item, syncQueueEntryProcessor, false, searchRootDN);
                                    removeCount += 1;
                                }
                                else
                                {
                                    this.Logger.ErrorFormat("Queue operation is not valid for {0}", item);
                                    _syncUserHealth.ReportError(String.Format("Queue operation {0} is not valid for user.", item.Operation), item.Entry, null);
                                }

                                }
                        }
                    }

                    //kill anything in the lst since we came from a page

                    ProcessBufferedEntries(ref lst, syncQueueEntryProcessor, true, searchRootDN); //Force run anyway.
                }

                allSucceeded = true;

                pages.Each(e => e.Clear());
                pages = null;
            }
            catch (Exception ex)
            {
                // The message names the partition, the domain and the server authority, so the
                // visible event shows which connection failed.
                string failure = string.Format(
                        "Unable to query users from Active Directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'",
                                searchRootDN,
                                _directory.Connection.DomainName,
                                _directory.Connection.ToUriAuthority(),
                                ex.Message);

                Logger.Error(failure, ex);
                _eventService.Publish(ConnectorEventType.VisibleException, failure);
                _directoryHealth.ReportError(failure, false);
            }

            Logger.InfoFormat("## {1} Directory User Query Results => Directory Users [{0}]", foundCount, searchRootDN);
            Logger.InfoFormat("## {1} Directory User Query Results => Created/Updated AldaNex Users [{0}]", syncCount, searchRootDN);
            Logger.InfoFormat("## {1} Directory User Query Results => Moved/Out-of-Scope AldaNex Users [{0}]", removeCount, searchRootDN);
            Logger.InfoFormat("## {1} Directory User Query Results => User Queue is null [{0}]", _userQueue == null, searchRootDN);
            Logger.InfoFormat("# {0} Querying Directory Users [Complete]", searchRootDN);

            _directoryHealth.DirectoryQueryResult.DirectoryUserCount = foundCount;
            _directoryHealth.DirectoryQueryResult.CreatedUpdatedUserCount = syncCount;
            _directoryHealth.DirectoryQueryResult.MovedOrOutOfScopeUserCount = removeCount;

            // Cleans and drops anything still buffered, for example after an exception partway
            // through a page.
            lst.Each(q => q.Entry.Clean());
            lst.Clear();

            return allSucceeded;
        }

        /// <summary>
        /// Static, so every worker instance reports user-level warnings and errors into the same
        /// object.
        /// </summary>
        private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;

        /// <summary>
        /// Returns false when the deleted objects container cannot be searched, which also stops
        /// the unaccounted-user check. Every deleted entry's id goes into the shared set, even when
        /// no stored user matches it.
        /// </summary>
        protected virtual bool PollDeletedUsers(EventWaitHandle stopHandle, string searchRootDN, HashSet<string> processedExternalIdSet, ISyncQueueEntryProcessor syncQueueEntryProcessor)
        {
            Logger.InfoFormat("# Find Deleted AldaNex Users [Start]");

            int foundCount = 0;
            int deleteCount = 0;
            bool allSucceeded = false;
            var lst = new List<SyncQueueEntry<string, SyncUserAccount>>();

            try
            {
                if (!_directory.CanSearchWellKnown(WellKnownGuid.DeletedObjectsContainer))
                {
                    var skip =
                        string.Format(
                            "Unable to process deleted users because the connector service account does not have access to the deleted objects container in naming context [{0}] for directory server [{1}|{2}].",
                            _directory.GetNamingContextDN(NamingContext.Default),
                            _directory.Connection.DomainName,
                            _directory.Connection.ToUriAuthority());
                    Logger.Warn(skip);
                    _directoryHealth.ReportError(skip, false);
                    return false;
                }

                // Searches the well-known deleted objects container using the separate
                // deleted-user attribute list.
                var pages = _directory.LazyPageSearchWellKnown(WellKnownGuid.DeletedObjectsContainer, QueryFilter.DeletedUsers, SearchScope.Subtree, _deletedUserSearchAttributeNames, DirectorySearchSizeLimit, DirectorySearchPageSize);

                foreach (var page in pages)
                {
                    foreach (var deletedUserResultEntry in page)
                    {
                        if (stopHandle.NonBlockIsSet())
                        {
                            Logger.DebugFormat("{0} aborting due to stop request.", Name);
                            return allSucceeded;
                        }

                        foundCount += 1;
                        //this is used for filtering 

                        var externalId = deletedUserResultEntry.GetExternalId();
                        processedExternalIdSet.Add(externalId);

                        // ProcessDeletedUser yields an entry only for ids already in the user
                        // repository, so deleted objects never seen before are counted as found
                        // but not as deleted.
                        var item = ProcessDeletedUser(deletedUserResultEntry);
                        if (item != null)
                        {
                            item.Entry.UserRepositor = _userRepository;
                            item.Context = searchRootDN;
                            if (item.Operation == SyncQueueOperation.Delete)
                            {
                                QueueOrBufferEntry(ref lst, ref item, syncQueueEntryProcessor, false, searchRootDN);
                                deleteCount += 1;
                            }
                        }
                    }

                    // Flushes whatever the page left in the buffer; the call does nothing when the
                    // queue path was used and the buffer is empty.
                    ProcessBufferedEntries(ref lst, syncQueueEntryProcessor, true, searchRootDN); //Force run anyway.
                }

                allSucceeded = true;
            }
            catch (Exception ex)
            {
                string failure = String.Format(
                                "Unable to query deleted users from Active Directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'",
                                searchRootDN,
                                _directory.Connection.DomainName,
                                _directory.Connection.ToUriAuthority(),
                                ex.Message);

                Logger.Error(failure, ex);
                _eventService.Publish(ConnectorEventType.VisibleException, failure);
                _directoryHealth.ReportError(failure, false);

            }

            Logger.InfoFormat("## {1} Directory User Delete Results => Deleted Directory Users [{0}]", foundCount, searchRootDN);
            Logger.InfoFormat("## {1} Directory User Delete Results => Deleted AldaNex Users [{0}]", deleteCount, searchRootDN);
            Logger.InfoFormat("# {0} Find Deleted AldaNex Users  [Complete]", searchRootDN);

            _directoryHealth.DirectoryQueryResult.DeletedDirectoryUserCount = foundCount;
            _directoryHealth.DirectoryQueryResult.DeletedDirectoryUserCount = deleteCount;

            lst.Clear();
            lst = null;

            return allSucceeded;
        }

        /// <summary>
        ///     Find any unaccounted for users in the digest repository and submit them for processing.
        /// </summary>
        protected virtual void ProcessMissingUsers(EventWaitHandle stopHandle, string searchRootDN, HashSet<string> processedExternalIdSet, ISyncQueueEntryProcessor syncQueueEntryProcessor)
        {
            // Skips the flush, the count logs and the health update when a stop request arrives.
            Logger.InfoFormat("# Find Unaccounted AldaNex Users [Start]");

            int foundCount = 0;
            var lst = new List<SyncQueueEntry<string, SyncUserAccount>>();

            // Where is deferred, so the filtering happens while the ids are read in the loop. That
            // works only because the set is no longer changed at this point.
            var unaccountedUserIds = _userRepository.GetKeys().Where(id => !processedExternalIdSet.Contains(id));

            foreach (var id in unaccountedUserIds)
            {
                // Checks for a stop request only when the count before the increment is a multiple
                // of 100: first at item 0, then at item 100, item 200 and so on. foundCount
                // includes ids whose digest comes back null.
                if ((foundCount++ % 100) == 0 && stopHandle.NonBlockIsSet())
                {
                    Logger.DebugFormat("{0} aborting due to stop request.", Name);
                    return;
                }

                var digest = _userRepository.Get(id);
                if (digest != null)
                {
                    // Built from the stored digest, since no directory entry exists for this user.
                    // The Unknown operation leaves it to DoesUserNeedToSync to decide what, if
                    // anything, happens.
                    var unaccountUser = new SyncUserAccount(digest);
                    unaccountUser.UserRepositor = _userRepository;
                    unaccountUser.Reason = SyncQueueOperation.Unknown;
                    var unaccountedEntry = new SyncQueueEntry<string, SyncUserAccount>
                    {
                        Entry = unaccountUser, 
                        Operation = SyncQueueOperation.Unknown,
                        Context = searchRootDN
                    };

                    QueueOrBufferEntry(ref lst, ref unaccountedEntry, syncQueueEntryProcessor, false, searchRootDN);
                }
            }
            ProcessBufferedEntries(ref lst, syncQueueEntryProcessor, true, searchRootDN); //Force run anyway.

            lst.Clear();
            lst = null;

            Logger.InfoFormat("## {1} Unaccounted AldaNex User Results => AldaNex Users [{0}]", foundCount, searchRootDN);
            Logger.InfoFormat("# {0} Find Unaccounted AldaNex Users [Complete]", searchRootDN);

            _directoryHealth.DirectoryQueryResult.UnAccountedAldaNexUserCount = foundCount;
        }

        /// <summary>
        ///     Validates the directory server and gracefully handles all errors and health reporting.
        /// </summary>
        /// <param name="directory">A reference to the initialized directory service</param>
        /// <returns>A flag indicating whether the directory connection is valid.</returns>
        private bool ValidateDirectoryServer(DirectoryService directory)
        {
            // Only the three directory exception types are caught. Any other exception leaves this
            // method, and StartSync calls it outside its try block.
            string errorMessage = null;
            Exception exException = null;

            try
            {
                directory.ValidateConnection();
                // A good connection clears any retry pause left over from an earlier connection
                // failure.
                PauseMillisecondsBetweenLoop = 0;
            }
            catch (DirectoryConnectionException e)
            {
                exException = e;
                errorMessage = String.Format("{0} => {1} will retry in [{2}] minutes", e.Message, Name, DirectoryConnectRetryTimeout.TotalMinutes);
                // Example: a retry timeout of 5 minutes sets the pause to 300000 milliseconds
                // before the next loop.
                PauseMillisecondsBetweenLoop = (int) DirectoryConnectRetryTimeout.TotalMilliseconds;
                //connection issues shouldn't stop the service.
            }
            catch (DirectoryInvalidCredentialException e)
            {
                exException = e;
                // Unlike a connection error, this leaves PauseMillisecondsBetweenLoop as it was.
                errorMessage = String.Format("{0} => {1} will stop, administrative corrective action is required.", e.Message, Name);
            }
            catch (DirectoryException e)
            {
                exException = e;
                errorMessage = String.Format("{0} => {1} will stop, administrative corrective action is required.", e.Message, Name);
            }
            finally
            {
                // Logging and publishing happen in one place for all caught types. errorMessage is
                // always set alongside exException, so the fallback to the raw message is only
                // defensive.
                if (exException != null)
                {
                    Logger.Error(errorMessage ?? exException.Message, exException);
                    _eventService.Publish(ConnectorEventType.VisibleException, errorMessage ?? exException.Message);
                }
                if (!String.IsNullOrEmpty(errorMessage)) {_directoryHealth.ReportError(errorMessage, false);}
            }

            return exException == null;
        }

        /// <summary>
        ///     Transforms a Directory User into a AldaNex User and evaluates it for submission to the sync queue.
        /// </summary>
        protected virtual SyncQueueEntry<string, SyncUserAccount> ProcessDirectoryUser(SearchResultEntry userResultEntry, DateTime createat, string internalorigin)
        {
            // Three outcomes. An in-scope user with valid attributes gives CreateUpdate. An
            // out-of-scope user who is already stored gives OutOfScope or Move. Anything else
            // gives null, including an in-scope user missing required attributes and an
            // out-of-scope user never stored.
            SyncQueueEntry<string, SyncUserAccount> result = null;
            Logger.DebugFormat("ProcessDirectoryUser [{0}]", userResultEntry.DistinguishedName);

            var externalId = userResultEntry.GetExternalId();
            // Parsed with CreateUpdate as the reason; missing attributes then get default values
            // from the connection's domain names.
            SyncUserAccount userAccount = new SyncUserAccount(DirectoryUserAccount.Parse(userResultEntry, createat, internalorigin), _directory.Connection.ToUriAuthority(), SyncQueueOperation.CreateUpdate);
            userAccount.PopulateDefaultValueForMissingAttributes(_directory.Connection.DomainName, _directory.Connection.NTDomainName);

            bool addPrimGrp = _config.IncludePrimaryGroup;
            Group group = null;

            // The primary group is added to MemberOf only if the group repository knows its id,
            // which depends on PollGroups having succeeded.
            if (addPrimGrp && !String.IsNullOrEmpty(userAccount.Account.PrimaryGroupID) && _groupRepository.TryGetGroupById(userAccount.Account.PrimaryGroupID, out group))
            {
                if (userAccount.Account.MemberOf == null)
                    userAccount.Account.MemberOf = new HashSet<string>();
                userAccount.Account.MemberOf.Add(group.DistinguishedName);
            }

            // Scope starts as the target-OU check on the user's distinguished name; the
            // security-group filter can only narrow it.
            var isTargetOU = _config.IsValidParentOU(userResultEntry.DistinguishedName);

            try
            {
                if (_config.ResolveNestedGroups)
                {
                    userAccount.ResolvedGroups =
                            _groupRepository.ResolveNestedGroups(userResultEntry
                                                                    .GetAttributeOrDefault("memberOf")
                                                                    .GetValues(typeof(string))
                                                                    .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase));
                }

                // With a group filter, the user stays in scope only if a resolved group's name
                // matches a filter entry, ignoring case. Example: a filter of "CN=Sales,DC=corp"
                // keeps a user resolved into "cn=sales,dc=corp"; a user in no listed group becomes
                // OutOfScope.
                if (_config.TargetSecurityGroupsFilter.Count > 0)
                {
                    isTargetOU &= userAccount.ResolvedGroups.Select(g => g.DistinguishedName).Intersect(_config.TargetSecurityGroupsFilter, StringComparer.OrdinalIgnoreCase).Count() > 0;
                    if (!isTargetOU)
                    {
                        //track newly out-of-scope users
                        userAccount.Reason = SyncQueueOperation.OutOfScope;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while resolving or filtering is reported against the user. The method
                // then goes on with the scope value it had reached so far.
                Logger.Debug(e);
                _syncUserHealth.ReportError(String.Format("An unknown error '{0}' occurred while processing directory User", e.Message), userAccount);
            }

            if (isTargetOU)
            {
                userAccount.UserRepositor = _userRepository;
                List<string> missing;
                if (userAccount.ValidateDirectoryAttributes(
                        _config.UserCorrelationFields,
                        _config.RequiredFields,
                        _config.AuthAttribute,
                        _config.syncDisabledUsers,
                        _config.IsAdvancedDirectoryMode,
                        // This setting is controlled by the backend
                            Connector.Properties.Settings.Default.UserSyncIsMissingRequiredAttributesControlledByBackEnd,
                            out missing))
                {
                    // Resolved again from MemberOf, which by now may include the primary group
                    // added above; the first resolution used only the raw memberOf attribute.
                    if (_config.ResolveNestedGroups)
                    {
                        userAccount.ResolvedGroups = _groupRepository.ResolveNestedGroups(userAccount.Account.MemberOf);
                    }

                    result = new SyncQueueEntry<string, SyncUserAccount>
                    {
                        Entry = userAccount,
                        Operation = SyncQueueOperation.CreateUpdate
                    };

                }
                else
                {
                    Logger.InfoFormat("Ignoring found user '{0}' because the user is missing required attributes.", userAccount);
                    _syncUserHealth.ReportWarning("The user is missing required attributes.", userAccount, missing);
                }
            }
            else if (_userRepository.Get(externalId) != null)
            {
                //if user was out of scope by security filter
                var reason = ((userAccount != null) && (userAccount.Reason == SyncQueueOperation.OutOfScope)) ? SyncQueueOperation.OutOfScope : SyncQueueOperation.Move;

                // A freshly parsed account is used here, without the defaults or resolved groups
                // added to userAccount above.
                var moveUserAccount = new SyncUserAccount(DirectoryUserAccount.Parse(userResultEntry, createat, internalorigin), _directory.Connection.ToUriAuthority(), reason);

                result = new SyncQueueEntry<string, SyncUserAccount>
                {
                    Entry = moveUserAccount,
                    Operation = moveUserAccount.Reason
                };
             }

            return result;
        }

        /// <summary>
        ///     Transforms a deleted Directory User into a AldaNex User and evaluates it for submission to the sync queue.
        /// </summary>
        protected virtual SyncQueueEntry<string, SyncUserAccount> ProcessDeletedUser(SearchResultEntry deletedUserResultEntry)
        {
            // The delete entry is built from the stored digest, not from the deleted directory
            // entry, so it carries the last synced values.
            SyncQueueEntry<string, SyncUserAccount> result = null;

            var externalId = deletedUserResultEntry.GetExternalId();            
            var account = _userRepository.Get(externalId);

            if (account != null)
            {
                var deletedUser = new SyncUserAccount(account);
                deletedUser.UserRepositor = _userRepository;
                deletedUser.Reason = SyncQueueOperation.Delete;
                result = new SyncQueueEntry<string, SyncUserAccount>
                {
                    Entry = deletedUser,
                    Operation = SyncQueueOperation.Delete
                };
            }
            return result;
        }

        /// <summary>
        ///     Populates the groups repository for this collection sync.
        /// </summary>
        protected virtual bool PollGroups(EventWaitHandle stopHandle, string searchRootDN)
        {
            // Returns true only after every page was read and the repository was reset with the
            // full group list.
            Logger.InfoFormat("# Querying Directory Forest Groups [Start]");

            // An empty root falls back to the default naming context; the constructor relies
            // on this.
            if (string.IsNullOrEmpty(searchRootDN))
            {
                searchRootDN = _directory.GetNamingContextDN(NamingContext.Default);
            }

            bool allSucceeded = false;
            int foundCount = 0;

            var groups = new List<Group>();
            try
            {
                // A stop request is checked once per page, not per group. It returns false before
                // Populated and the group count are updated.
                foreach (var page in _directory.LazyPageSearch(searchRootDN, QueryFilter.NonSystemSecurityGroups, SearchScope.Subtree, Group.AttributeNames, DirectorySearchSizeLimit, DirectorySearchPageSize))
                {
                    if (stopHandle.NonBlockIsSet())
                    {
                        Logger.DebugFormat("{0} aborting due to stop request.", Name);
                        return allSucceeded;
                    }

                    foreach (var groupResultEntry in page)
                    {
                        foundCount += 1;
                        groups.Add(Group.Parse(groupResultEntry));
                    }
                }
                // Reset runs only after all pages are read, so a failed or stopped search never
                // hands over a partial group list.
                _groupRepository.Reset(groups);
                allSucceeded = true;
                TryUpdateGroupStatusReport();
            }
            catch (Exception ex)
            {
                TryUpdateGroupStatusReport(ex);

                var failure = String.Format(
                        "Unable to query groups from Active Directory Forest partition [{0}] on directory server [{1}|{2}] due to error '{3}'",
                        searchRootDN,
                        _directory.Connection.DomainName,
                        _directory.Connection.ToUriAuthority(),
                        ex.Message);

                Logger.ErrorFormat(failure, ex);
                _eventService.Publish(ConnectorEventType.VisibleException, failure);
                _directoryHealth.ReportError(failure, false);
            }

            Logger.InfoFormat("## Directory Group Query Results => Forest Groups [{0}]", foundCount);
            Logger.InfoFormat("# Querying Directory Forest Groups [Complete]");

            // Marks whether the group data can be trusted for this pass. A failed search leaves it
            // false.
            _groupRepository.Populated = allSucceeded;
            _directoryHealth.DirectoryQueryResult.DirectoryGroupCount = foundCount;
            return allSucceeded;
        }

        private void TryUpdateGroupStatusReport(Exception ex = null)
        {
            try
            {
                // Picks the status entry whose BaseDN exactly matches this partition's default
                // naming context. Any error here is swallowed so status reporting cannot break the
                // group poll.
                var statusReport = Helpers.StatusReport.Domains.FirstOrDefault(d => d.BaseDN == _directory.GetNamingContextDN(NamingContext.Default));
                if (statusReport != null)
                {
                    if (ex != null)
                    {
                        statusReport.groupError = ex.Message;
                    }
                    else
                    {
                        statusReport.GroupCountFound = _groupRepository.Count();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        ///     Computes the wait timeout to signal the working thread.
        /// </summary>
        public override TimeSpan LoopSignalTimeout
        {
            get
            {
                // Example: 100 queued users, 1000 stored users and a 60-second minimum give 50 +
                // 200 + 60 = 310 seconds; with a 300-second maximum the wait becomes 300 seconds.
                var approximateSyncSeconds = (int)Math.Floor(
                    _userQueue.Count() * .5 +
                        _userRepository.Count() * .2 +
                            MinWaitTimeout.TotalSeconds);
                return approximateSyncSeconds > MaxWaitTimeout.TotalSeconds
                     ? MaxWaitTimeout
                     : TimeSpan.FromSeconds(approximateSyncSeconds);
            }
        }

        /// <summary>
        /// With no name, loads every user who has direct reports and rethrows on failure. With a
        /// name, it looks up only that entry, skips names already cached, and only logs failures.
        /// The lock is held throughout, so two loads cannot write the cache at once.
        /// </summary>
        private void PopulateManagers(string searchRootDN,string DistinguishedName = "")
        {
            lock (_managersLock)
            {
                QueryExpression expression = new QueryExpression(ExpressionOperator.And);
                expression.Add(QueryComparison.GetClass("user"));

                if (String.IsNullOrEmpty(DistinguishedName))
                {
                    try
                    {
                        Logger.InfoFormat("# Querying Directory User's Managers [Start]");

                        // directReports=* matches only users with at least one direct report, so
                        // plain users are not loaded into the cache.
                        expression.Add(QueryComparison.GetDirectReports("*"));

                        var pages = _directory.LazyPageSearch(searchRootDN, expression, SearchScope.Subtree,
                            new string[] {"objectGUID"}, DirectorySearchSizeLimit, DirectorySearchPageSize);

                        foreach (var page in pages)
                        {
                            foreach (var datum in page)
                            {
                                var externalId = datum.GetExternalId();
                                if (!String.IsNullOrEmpty(externalId))
                                {
                                    // Keyed by the name the directory returns; a later load
                                    // overwrites an existing entry for the same name.
                                    _Managers[datum.DistinguishedName] = externalId;
                                }
                                else
                                {
                                    Logger.InfoFormat("PopulateManagers - BLANK ObjectGuid for [{0}]-[{1}]-[{2}]", searchRootDN,
                                        datum.DistinguishedName, "objectGUID");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("PopulateManagers - {0}", e);
                        throw e;
                    }
                    finally
                    {
                        Logger.InfoFormat("# Querying Directory User's Managers [End]");
                    }
                }
                else
                {
                    // Already cached names cause no search, so repeated lookups of the same
                    // manager cost one directory query at most.
                    if (!_Managers.ContainsKey(DistinguishedName))
                    {
                        try
                        {
                            expression.Add(new QueryComparison
                            {
                                AttributeName = "distinguishedName",
                                AttributeValue = DistinguishedName,
                                Operator = QueryComparisonOperator.Equal
                            });

                            // Exact match on distinguishedName under the search root, asking only
                            // for objectGUID.
                            var one = _directory.SearchForOne(searchRootDN,
                                expression, 
                                SearchScope.Subtree, 
                                new string[] {"objectGUID" } );

                            var 
                            externalId = one == null ? String.Empty : one.GetExternalId();

                            if (!String.IsNullOrEmpty(externalId))
                            {
                                _Managers[one.DistinguishedName] = externalId;
                            }
                            else
                            {
                                if (one == null )
                                    Logger.InfoFormat("PopulateManager - Manager not found with [{0}]-[{1}]-[{2}]", searchRootDN,
                                    expression, "objectGUID");
                                else
                                    Logger.InfoFormat("PopulateManager - BLANK ObjectGuid for [{0}]-[{1}]-[{2}]", searchRootDN,
                                    expression, "objectGUID");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorFormat("PopulateManager - {0}", e);
                        }
                    }
                    
                }

            }

        }


        /// <summary>
        /// Runs one pass, then sets stopHandle to signal completion to whoever waits on it. This is
        /// the same handle the pass checks for stop requests, so it must be set only after the pass
        /// ends.
        /// </summary>
        public void OneLoop(EventWaitHandle stopHandle)
        {
            OnLoopAction(stopHandle);

            string sep = "\r\n************************************************************************\r\n";
            Logger.InfoFormat(
                            "{0}\r\n\t{1} has completed loopone\r\n{0}",
                            sep,
                            _directory.GetNamingContextDN(NamingContext.Default));

            //signal that we have completed successfully.
            stopHandle.Set();
        }

        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            // A null processor makes every entry that needs syncing go to the persistent queue.
            StartSync(stopHandle, null);
        }

        /// <summary>
        /// Counts target containers whose domain part equals this partition's default naming
        /// context. With none, it returns Int32.MaxValue if a pure domain entry is a suffix of the
        /// partition name, otherwise 0. Example: two OUs under "DC=corp,DC=example" give 2; with
        /// only "DC=example" listed, the result is Int32.MaxValue.
        /// </summary>
        public int OUCount
        {
            get
            {
                string DName = _directory.GetNamingContextDN(NamingContext.Default);

                // An entry equals its own ExtractDC result when it starts with "dc=" or has no
                // "dc=" at all; such entries are compared as case-insensitive suffixes of the
                // partition name.
                bool isFGroup = _config.TargetUserContainers
                    .Where(ou => ou == ExtractDC(ou))
                    .ToList().FirstOrDefault(f => DName.Trim().ToLower().EndsWith(f.Trim().ToLower())) != null;

                var OUCNT = _config.TargetUserContainers.Count(ou => DName.Trim().ToLower().Equals(ExtractDC(ou).Trim().ToLower()));
                if (OUCNT <= 0)
                {

                    if (!isFGroup)
                    {
                        return 0; // Never sync
                    }
                    return Int32.MaxValue;   // Always sync
                }
                else
                {
                    return OUCNT;
                }
            }
        }

        /// <summary>
        /// Returns the part from the first "dc=" on, ignoring case. Example:
        /// "OU=Sales,DC=corp,DC=example" gives "DC=corp,DC=example". An input that starts with
        /// "dc=" or has no "dc=" comes back unchanged.
        /// </summary>
        string ExtractDC(string dn)
        {
            int idx = dn.ToLower().IndexOf("dc=");
            return (idx > 0
                ? dn.Substring(idx)
                : dn);
        }

        /// <summary>
        /// Rejects null dependencies, takes the user-sync part of the configuration and the health
        /// entry for this base DN, and reads timeouts and search limits from application settings.
        /// It then loads groups before returning.
        /// </summary>
        public DirectorySyncPollWorker(
            IConnectorUserService userService,
            Configuration config,
            DirectoryService directory,
            IConnectorEventService eventService,
            IUserDigestRepository userRepository,
            ISyncUserAccountQueue userQueue,
            IGroupRepository groupRepository,
            EventWaitHandle loopSignal)
                : base(NAME, loopSignal, WorkerType.DirectoryPoll)
        {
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

            _config = config.UserSync;
            _directory = directory;
            _eventService = eventService;
            _userRepository = userRepository;
            _userQueue = userQueue;
            _groupRepository = groupRepository;

            // The health entry is looked up by the configured base DN, so that base DN must
            // already be registered in the health report's mappings.
            _directoryHealth = HealthReport.Instance.DirectoryHealthMappings[config.DirectoryService.BaseDN];

            MinWaitTimeout = Connector.Properties.Settings.Default.MinSyncPollWorkerWaitTimeout;
            MaxWaitTimeout = Connector.Properties.Settings.Default.MaxSyncPollWorkerWaitTimeout;
            DirectoryConnectRetryTimeout = Connector.Properties.Settings.Default.WorkerDirectoryConnectRetryTimeout;
            DirectorySearchPageSize = Connector.Properties.Settings.Default.DirectoryServiceSearchPageSize;
            DirectorySearchSizeLimit = Connector.Properties.Settings.Default.DirectoryServiceSearchSizeLimit;

            // The user attribute list comes from GetAllAttributeNames(false); the deleted-user
            // list is kept separate because tombstones are searched with their own attributes.
            _searchAttributeNames = _config.GetAllAttributeNames(false).ToArray();
            _deletedUserSearchAttributeNames = _config.DeletedUserAttributeNames.ToArray();

            // Passes an event nobody signals, so this load cannot be stopped, and an empty root
            // that falls back to the default naming context. PollGroups catches its own errors, so
            // construction finishes even if the search fails, with Populated left false.
            PollGroups(new AutoResetEvent(false), "");
        }

        protected override bool OnBeforeStop()
        {
            try
            {
                // Empties the persistent queue before stopping; any error is ignored so the base
                // stop logic still runs.
                _userQueue.Clear();
            }
            catch { }

            return base.OnBeforeStop();
        }

        public void UpdateConfig(DirectorySyncConfiguration newConfig)
        {
            // Takes effect from the next configuration read, including mid-pass; the cached
            // attribute name arrays are not rebuilt.
            _config = newConfig;
        }

        public HashSet<string> TargetUserContainers
        {
            get { return _config.TargetUserContainers; }
        }
    }
}
