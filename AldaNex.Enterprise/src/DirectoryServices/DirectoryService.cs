/*
 * Performs LDAP directory work over a single connection manager: naming-context lookup,
 * single-entry, paged and DirSync searches, creating, updating, moving and deleting entries,
 * password and account-status changes, and change-notification subscriptions. Most operations
 * build a System.DirectoryServices.Protocols request and send it through GetResponse. GetResponse
 * logs the request, resends once when the connection manager signals a server switch, retries busy
 * or time-limit failures a configured number of times, and turns unreachable-server failures into
 * InvalidConnectionStateException. Naming contexts are read from the RootDSE on first use and
 * cached for the life of the instance. Change events reach subscribers through
 * DirectoryEntryChange, raised either by the asynchronous notification callback or by the DirSync
 * polling loop.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using log4net;

using System.Collections;
using System.Text;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Threading;

namespace AldaNex.Enterprise.DirectoryServices {
    /// <summary>
    /// Owns the connection manager and the poll-delay event, and releases both in Dispose. The
    /// retry settings given to the constructor apply to every request sent through the
    /// single-argument GetResponse.
    /// </summary>
    public class DirectoryService : IDisposable {

        #region Instance Variables

        /// <summary>
        /// These four RootDSE attributes are read together, both to fill the naming-context cache
        /// and to probe connectivity in Connected.
        /// </summary>
        private readonly static string[] _namingContextAttributeNames = new[] { "defaultNamingContext", "configurationNamingContext", "rootDomainNamingContext", "schemaNamingContext" };
        private readonly static ILog _logger = LogManager.GetLogger(typeof(DirectoryService));

        /// <summary>
        /// Volatile so that a thread reading Connection sees the latest assigned manager. In the
        /// code shown it is assigned only in the constructor.
        /// </summary>
        private volatile LdapConnectionManager _connection;
        
        /// <summary>
        /// Lazily filled by GetNamingContexts. The first GetNamingContextDN call, including through
        /// BaseDN or any well-known or naming-context search, triggers the RootDSE query. Later
        /// calls reuse the cached dictionary.
        /// </summary>
        private readonly LazyInit<IDictionary<NamingContext, string>> _namingContexts;
        /// <summary>
        /// Run in registration order by ValidateConnection. Each validator receives this service,
        /// so it can issue its own queries.
        /// </summary>
        private readonly List<IConnectionValidator> _validators;

        /// <summary>
        /// Taken only in AbortSubscription, around the unsubscribe issued from the notification
        /// callback thread.
        /// </summary>
        private readonly object _changeNotificationLock;
        /// <summary>
        /// Handle returned by SubscribeForChanges. Both AbortSubscription and
        /// UnregisterDefaultNamingContextChanges need it to cancel the pending notification search.
        /// </summary>
        private IAsyncResult _changeNotificationsResult;
        
        /// <summary>
        /// Starts unsignalled, so each wait in FetchAllChangesIncrementally lasts the full poll
        /// interval. Because it is manual-reset, once it is set every later wait returns at once
        /// until it is reset.
        /// </summary>
        protected readonly ManualResetEvent _pollDelayEvent;

        /// <summary>
        /// Number of extra attempts GetResponse makes for Busy, TimeLimitExceeded or busy-service
        /// failures. Zero means the first such failure is thrown.
        /// </summary>
        private readonly Int32 _requestRetryCount;
        /// <summary>
        /// Milliseconds slept before each of those retries, passed straight to Thread.Sleep.
        /// </summary>
        private readonly Int32 _requestRetryDelay;
        #endregion

        #region Instance Properties

        public LdapConnectionManager Connection {
            // Returns the manager that requests are sent through. FetchAllChangesIncrementally
            // reads its CurrentDirectoryServer to detect a server switch.
            get { return this._connection; }
        }

        public String BaseDN {
            // The default naming context, read from the RootDSE defaultNamingContext attribute.
            // The first access performs the RootDSE query.
            get { return this.GetNamingContextDN(NamingContext.Default); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised once per changed entry. Entries from a notification subscription carry the
        /// subscription's Id, while entries from FetchAllChangesIncrementally carry Guid.Empty.
        /// </summary>
        public event EventHandler<DirectoryEntryChangeEventArgs> DirectoryEntryChange;

        /// <summary>
        /// Raised from OnNotification when reading partial results fails. The subscription is
        /// aborted right after.
        /// </summary>
        public event EventHandler<DirectoryChangeNotificationErrorEventArgs> DirectoryChangeNotificationError;

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves every field unassigned.
        /// </summary>
        public DirectoryService() { }

        /// <summary>
        /// Uses zero retries and zero delay, so busy or time-limit failures are thrown on the first
        /// occurrence.
        /// </summary>
        public DirectoryService(LdapConnectionConfiguration settings) : this(settings, 0, 0) { }

        public DirectoryService(LdapConnectionConfiguration ldapConnectionConfig, Int32 requestRetryCount, Int32 requestRetryDelay) {
            
            // The connection manager is created here, but no request is sent until the first
            // operation. The naming contexts are not loaded until first use either.
            this._connection = new LdapConnectionManager(ldapConnectionConfig);
            this._namingContexts = new LazyInit<IDictionary<NamingContext, String>>(
                () => this.GetNamingContexts()            
            );
            this._validators = new List<IConnectionValidator>();

            this._changeNotificationLock = new Object();
            this._changeNotificationsResult = null;

            _requestRetryCount = requestRetryCount;
            _requestRetryDelay = requestRetryDelay;

            // Created unsignalled, so FetchAllChangesIncrementally waits the full poll interval
            // between rounds.
            this._pollDelayEvent = new ManualResetEvent(false); 
        }

        public DirectoryService(LdapConnectionConfiguration ldapConnectionConfig, Int32 requestRetryCount, Int32 requestRetryDelay, params IConnectionValidator[] validators) : this(ldapConnectionConfig, requestRetryCount, requestRetryDelay) {
            // Validators are appended after the base constructor has created the list. A null
            // array here makes AddRange throw.
            this._validators.AddRange(validators);
        }

        /// <summary>
        /// Rejects null or empty DNs before any request is built. A whitespace-only string passes
        /// this check and goes to the server.
        /// </summary>
        void ValidateDN(string distinguishedName) {
            if (string.IsNullOrEmpty(distinguishedName))
                throw new ArgumentNullException("A distinguished name of a valid directory object is required.", "distinguishedName");
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Reads the RootDSE by passing a null DN, which GetAttributes turns into the empty base.
        /// Each of the four attributes is taken from its first value. If any attribute is missing
        /// from the response, the indexer throws, and the LazyInit value is not produced.
        /// </summary>
        private IDictionary<NamingContext, String> GetNamingContexts() {
            var searchResultEntry = this.GetAttributes(null, _namingContextAttributeNames);
            // Capacity 4 matches the four NamingContext keys filled below. Any other key makes
            // GetNamingContextDN throw KeyNotFoundException.
            return new Dictionary<NamingContext, String>(4) {  
                { NamingContext.Configuration, Convert.ToString(searchResultEntry.Attributes["configurationNamingContext"][0]) }, 
                { NamingContext.Default, Convert.ToString(searchResultEntry.Attributes["defaultNamingContext"][0]) }, 
                { NamingContext.Root, Convert.ToString(searchResultEntry.Attributes["rootDomainNamingContext"][0]) },
                { NamingContext.Schema, Convert.ToString(searchResultEntry.Attributes["schemaNamingContext"][0]) }
            };
        }

        /// <summary>
        /// Sends a fresh RootDSE query on every read instead of using the cached naming contexts,
        /// so it reflects the current server. Any exception, including a missing attribute, yields
        /// false. Only a non-empty defaultNamingContext value yields true.
        /// </summary>
        public Boolean Connected {
            get {
                try {
                    return !String.IsNullOrEmpty(Convert.ToString(this.GetAttributes(null, _namingContextAttributeNames).Attributes["defaultNamingContext"][0]));
                }
                catch {
                    return false;
                }
            }
        }

        #endregion

        #region Directory Change Notification

        /// <summary>
        /// Callback for the notification search started by RegisterDefaultNamingContextChanges. The
        /// async state is the subscription object passed there. While the search is still open,
        /// each call drains the new entries and raises one event per entry. Completion or any
        /// failure marks the subscription as no longer in progress, and the finally block then
        /// cancels it. The callback never re-registers, so notifications stop until
        /// RegisterDefaultNamingContextChanges is called again.
        /// </summary>
        void OnNotification(IAsyncResult asyncResult) {

            var subscription = (asyncResult.AsyncState as DirectoryNotificationSubscription);

            try {              
                
                // IsCompleted stays false while the long-running notification search is live. That
                // is the normal state in which partial results arrive.
                if (!asyncResult.IsCompleted) {
                    try {
                        
                        // Only entries not yet handed out are returned, so each change is reported
                        // once. Exceptions thrown by event handlers are swallowed so that one
                        // faulty subscriber cannot end the subscription.
                        foreach (SearchResultEntry searchResultEntry in this._connection.GetPartialResults(asyncResult)) {
                            DirectoryService._logger.DebugFormat("Directory Change Notification => [{0}]", searchResultEntry.DistinguishedName);
                            if (this.DirectoryEntryChange != null) {
                                try {
                                    this.DirectoryEntryChange(this, new DirectoryEntryChangeEventArgs(subscription.Id, searchResultEntry));
                                }
                                catch { }
                            }
                        }
                        // Returning here leaves Status as InProgress, so the finally block keeps
                        // the subscription open.
                        return;
                    }
                    catch (LdapConnectionManager.RetryException e) {
                        // The connection manager throws RetryException while it switches servers.
                        // The subscription is marked Error so the finally block unsubscribes, and
                        // the error event is raised with false as its third argument.
                        DirectoryService._logger.Warn("Change notifications temporarily disabled due to switching ldap connections -- Inner");
                        subscription.Status = SubscriptionStatus.Error;
                        if (this.DirectoryChangeNotificationError != null) {
                            try {
                                this.DirectoryChangeNotificationError(this, new DirectoryChangeNotificationErrorEventArgs(subscription.Id, e, false));
                            }
                            catch { }
                        }

                    }
                    catch (Exception ex) {
                        // Any other failure also ends the subscription. The error event is raised
                        // with true as its third argument, and handler exceptions are swallowed.
                        subscription.Status = SubscriptionStatus.Error;
                        DirectoryService._logger.Error(String.Format("Unable to receive change notification for {0} due to error '{1}'.", subscription, ex.Message), ex);

                        if (this.DirectoryChangeNotificationError != null) {
                            try {
                                this.DirectoryChangeNotificationError(this, new DirectoryChangeNotificationErrorEventArgs(subscription.Id, ex, true));
                            }
                            catch { }
                        }
                    }
                }
                else {
                    // The search finished, either because the server ended it or because the
                    // one-day timeout given at registration expired. Marking it Completed makes
                    // the finally block release the handle.
                    subscription.Status = SubscriptionStatus.Completed;
                    DirectoryService._logger.DebugFormat("Change notification for {0} has completed", subscription);
                }
            }
            finally {
                // Runs on every path, including the early return above. Only an InProgress
                // subscription survives.
                if (subscription.Status != SubscriptionStatus.InProgress) {
                    this.AbortSubscription();
                }
            }
        }

        /// <summary>
        /// Cancels the pending notification search stored in _changeNotificationsResult. Any
        /// unsubscribe failure is swallowed, because this runs on the callback thread where there
        /// is no caller to report to. The field is not cleared here.
        /// </summary>
        void AbortSubscription() {
            lock (this._changeNotificationLock) {
                try {
                    this._connection.Unsubscribe(this._changeNotificationsResult);
                }
                catch { 
                }
            }
        }

        #endregion

        #region Directory Queries

        public void ValidateConnection() {
            // Calls each registered validator in order. The first validator that throws stops the
            // rest and propagates its exception.
            this._validators.Each(v => v.Validate(this));
        }

        public String GetNamingContextDN(NamingContext context) {
            // Indexes the lazily loaded dictionary. The first call queries the RootDSE, and any
            // failure from that query surfaces here.
            return this._namingContexts.Value[context];
        }

        /// <summary>
        /// Resolves a well-known container to its DN and objectGUID. The DN is assigned as soon as
        /// the search finds one entry. So when the entry has no GUID value, the method returns
        /// false but distinguishedName still holds that DN.
        /// </summary>
        public Boolean TryGetWellKnownDN(WellKnownGuid wkguid, out String distinguishedName, out String objectGUID) {
            
            distinguishedName = null; objectGUID = null;

            SearchResultEntry searchResultEntry = null;
            if (this.TryGetWellKnown(wkguid, ref searchResultEntry, "distinguishedName", "objectGUID")) {
                distinguishedName = searchResultEntry.DistinguishedName;
                var guids = searchResultEntry.GetAttributeOrDefault("objectGUID").ToGuidArray();
                if (!guids.Any()) return false;
                // ToGuidArray converts the raw objectGUID bytes. The first GUID is returned in its
                // default hyphenated string form.
                objectGUID = guids.First().ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same lookup as the three-argument overload, but succeeds whenever exactly one entry is
        /// found, whether or not a GUID value is present.
        /// </summary>
        public Boolean TryGetWellKnownDN(WellKnownGuid wkguid, out String distinguishedName) {
            
            distinguishedName = null;
                
            SearchResultEntry searchResultEntry = null;
            if (this.TryGetWellKnown(wkguid, ref searchResultEntry, "distinguishedName")) {
                distinguishedName = searchResultEntry.DistinguishedName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a WKGUID base of the form &lt;WKGUID=32-hex-digit guid,default naming context
        /// DN&gt; and reads that single object. Format "N" gives the 32 digits without hyphens that
        /// this syntax expects. The naming-context lookup runs before the try block, so its
        /// failures propagate. Every failure of the search itself yields false.
        /// </summary>
        Boolean TryGetWellKnown(WellKnownGuid wkguid, ref SearchResultEntry searchResultEntry, params String[] attributes) {
       
            String wkDN = String.Format("<WKGUID={0},{1}>", wkguid.ToGuid().ToString("N"), this.GetNamingContextDN(NamingContext.Default));
            searchResultEntry = null;
            try {
                
                var searchRequest = new SearchRequest(
                    wkDN,
                    QueryComparison.Default,               
                    SearchScope.Base,
                    "distinguishedName", "objectGUID");

               // The deleted-objects container is returned only when the ShowDeleted control is
               // present.
               if (wkguid == WellKnownGuid.DeletedObjects) 
                    searchRequest.Controls.Add(new ShowDeletedControl());
                
                var searchResponse = this.GetResponse<SearchResponse>(searchRequest);
                // Exactly one entry counts as success. A null response or any other count leaves
                // searchResultEntry null and returns false.
                if (searchResponse != null && searchResponse.Entries.Count == 1) {
                    searchResultEntry = searchResponse.Entries[0];
                    return true;
                }
            }
            catch (Exception) { }
            
            return false;
        }

        /// <summary>
        /// Polls for changes with DirSync until stopEvent is set, starting from objects whose
        /// whenChanged is at or after the moment of the call. The same request object is reused,
        /// and its DirSync cookie is advanced after each response, so each round returns only what
        /// changed since the previous one. Exceptions from GetResponse and from event handlers
        /// propagate out of the loop to the caller.
        /// </summary>
        public void FetchAllChangesIncrementally(TimeSpan pollInterval, ManualResetEvent stopEvent, DirectoryHealth directoryHealth) {

            // The server address at start is remembered. If the manager later fails over to
            // another server, the DirSync cookie no longer matches that server, so the loop throws
            // instead.
            var connectedDirectoryServerIP = Connection.CurrentDirectoryServer.IP;
            // LDAP generalized-time format in UTC with milliseconds and a Z suffix, as the
            // whenChanged comparison in the filter requires.
            var syncCutoff = DateTime.UtcNow.ToString("yyyyMMddHHmmss.fffZ");
            var searchRequest = new SearchRequest(
                GetNamingContextDN(NamingContext.Default),
                $"(&(objectClass=*)(whenChanged>={syncCutoff}))",
                SearchScope.Subtree, null);
            // A null cookie starts a fresh synchronization. IncrementalValues makes changed
            // multi-valued attributes report only the values that changed. Int32.MaxValue does not
            // cap the attribute count.
            var dirSyncControl = new DirSyncRequestControl(null, DirectorySynchronizationOptions.IncrementalValues, Int32.MaxValue);
            searchRequest.Controls.Add(dirSyncControl);

            while (true) {
                // The comparison ignores case, so only a real change of address counts as a
                // switch.
                if(!String.Equals(connectedDirectoryServerIP, Connection.CurrentDirectoryServer.IP, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Directory Server has been switched. Needs to resubscribe.");

                var searchResponse = GetResponse<SearchResponse>(searchRequest);

                foreach (SearchResultEntry searchResultEntry in searchResponse.Entries) {
                    // Entries with an empty DN are skipped. Each remaining entry is reported with
                    // Guid.Empty as its subscription id.
                    if (!String.IsNullOrWhiteSpace(searchResultEntry.DistinguishedName))
                        DirectoryEntryChange?.Invoke(this, new DirectoryEntryChangeEventArgs(Guid.Empty, searchResultEntry));

                    // Checked after each entry, so a stop request stops a large batch partway,
                    // without updating the cookie.
                    if (stopEvent != null && stopEvent.NonBlockIsSet())
                        return;
                }
                if (stopEvent != null && stopEvent.NonBlockIsSet()) {
                    return;
                }

                // Carrying the response cookie into the next request makes the next poll return
                // only later changes. First throws if the server returned no DirSync response
                // control.
                dirSyncControl.Cookie = searchResponse.Controls.OfType<DirSyncResponseControl>().First().Cookie;

                // Marks the health record as subscribed after the first successful round, and
                // leaves it alone afterwards.
                if (!directoryHealth.ADEventStatus.subscribed)
                    directoryHealth.ADEventStatus.subscribed = true;

                // Waits up to pollInterval between rounds. Setting _pollDelayEvent ends the wait
                // early.
                _pollDelayEvent.WaitOne(pollInterval);
            }
        }

        public T GetResponse<T>(DirectoryRequest request) where T : DirectoryResponse {
            // Uses the retry count and delay given to the constructor. Both are zero when the
            // two-argument constructor was used.
            return GetResponse<T>(request, _requestRetryCount, _requestRetryDelay);
        }

        /// <summary>
        /// Central send path for every query in this class. It logs a description of the request,
        /// sends it, and classifies failures. RetryException from the manager triggers one
        /// immediate resend. Busy and time-limit failures are retried recursively, with
        /// tryAgainCount lowered by one after sleeping retryWaitTimeout milliseconds.
        /// Unreachable-server failures become InvalidConnectionStateException. Everything collected
        /// in errors is logged once in the finally block. A null response or a non-success result
        /// code is logged as a warning but still returned.
        /// </summary>
        public T GetResponse<T>(DirectoryRequest request, int tryAgainCount, int retryWaitTimeout) where T : DirectoryResponse {

            if (request == null)
                throw new ArgumentNullException("request");

            // The caller's RequestId is kept when present, so one id ties together the request
            // log, the response log and the error log lines. Otherwise a new GUID is used.
            var requestId = !string.IsNullOrEmpty(request.RequestId) ? request.RequestId : Guid.NewGuid().ToString();
            var connectionId = _connection.ToUriAuthority();

            var queryDebugMessage = new StringBuilder();
            queryDebugMessage.AppendLine();
            queryDebugMessage.AppendLine($"[{request.GetType().Name}:{requestId} => {connectionId}]");

            // Only control type names are logged, not their contents.
            if (request.Controls.Count > 0) {
                queryDebugMessage.AppendLine("\tDirectory Controls:");
                request.Controls.OfType<DirectoryControl>().Each(c => queryDebugMessage.AppendLine($"\t\t=> {c.GetType().Name}"));
            }

            if (request is AddRequest addRequest) {
                queryDebugMessage.AppendLine($"\tAdding {addRequest.DistinguishedName} with {addRequest.Attributes.Count} attributes");
                foreach (DirectoryAttribute directoryAttribute in addRequest.Attributes) {
                    queryDebugMessage.Append("\t\t");
                    queryDebugMessage.AppendLine(directoryAttribute.ToDebugString());
                }
            }
            else if (request is SearchRequest searchRequest) {
                queryDebugMessage.AppendLine($"\tSearching [{searchRequest.Scope}] of [{searchRequest.DistinguishedName}] with filter [{searchRequest.Filter}] for attributes [{searchRequest.Attributes.OfType<string>().ToDelimitedString(";")}]");
                queryDebugMessage.AppendLine($"\t\tSizeLimit: [{searchRequest.SizeLimit}]");
                searchRequest.Controls.OfType<PageResultRequestControl>().Each(c => queryDebugMessage.AppendLine($"\t\tPageSize: [{c.PageSize}] | PageCookie: [{c.Cookie != null && c.Cookie.Length > 0}]"));
            }
            else if (request is ModifyRequest modifyRequest) {
                queryDebugMessage.AppendLine($"\tUpdating {modifyRequest.DistinguishedName} with {modifyRequest.Modifications.Count} modifications");
                foreach (DirectoryAttributeModification directoryAttributeModification in modifyRequest.Modifications) {
                    queryDebugMessage.Append("\t\t");
                    queryDebugMessage.AppendLine(directoryAttributeModification.ToDebugString());
                }
            }
            else if (request is DeleteRequest deleteRequest) {
                queryDebugMessage.AppendLine($"\tDeleting {deleteRequest.DistinguishedName}");
            }
            else if (request is ModifyDNRequest modifyDNRequest) {
                queryDebugMessage.AppendLine($"\tMoving {modifyDNRequest.DistinguishedName} to {modifyDNRequest.NewName},{modifyDNRequest.NewParentDistinguishedName}");
            }
            // The description is built whether or not debug logging is enabled. The request
            // branches match AddRequest, SearchRequest, ModifyRequest, DeleteRequest and
            // ModifyDNRequest, and any other type gets only the header line.
            DirectoryService._logger.Debug(queryDebugMessage);

            T directoryResponse = default(T);
            var errors = new StringBuilder();
            try {
                try {
                    // The as-cast gives null when the server's response is not of type T.
                    directoryResponse = _connection.SendRequest(request) as T;
                } catch (LdapConnectionManager.RetryException) {
                    // RetryException means the manager has switched servers. The same request is
                    // resent exactly once, without sleeping and without using tryAgainCount. A
                    // second failure of any type is recorded and rethrown.
                    DirectoryService._logger.InfoFormat($"Retrying Send Request");
                    
                    try {
                        directoryResponse = _connection.SendRequest(request) as T;
                    } 
                    catch (Exception ex) {
                        errors.AppendLine($"Error Processing Directory Request: {ex.Message} {queryDebugMessage}");
                        throw;
                    }
                } catch (Exception ex) {
                    errors.AppendLine($"Error Processing Directory Request: {ex.Message} {queryDebugMessage}");
                    // These rethrows stay inside the outer try, so DirectoryOperationException and
                    // LdapException still reach the classification handlers below. Their message
                    // is then recorded in errors a second time.
                    throw;
                }

                // Response details are built only when debug logging is on. Search responses
                // report their entry count, and write operations report the target DN of the
                // request.
                if (DirectoryService._logger.IsDebugEnabled) {
                    var responseDescription = new StringBuilder();
                    responseDescription.AppendLine();
                    responseDescription.AppendLine($"\t[{directoryResponse.GetType().Name}:{requestId}:{directoryResponse.ResultCode} <= {connectionId}]");
                    if (directoryResponse is SearchResponse response) {
                        responseDescription.AppendLine($"\t\tResults: [{response.Entries?.Count ?? 0}]");
                    }
                    else if (request is AddRequest addedRequest) {
                        responseDescription.AppendLine($"\t\tDN: [{addedRequest.DistinguishedName}]");
                    }
                    else if (request is ModifyRequest modifiedRequest) {
                        responseDescription.AppendLine($"\t\tDN: [{modifiedRequest.DistinguishedName}]");
                    }
                    else if (request is DeleteRequest deletedRequest) {
                        responseDescription.AppendLine($"\t\tDN: [{deletedRequest.DistinguishedName}]");
                    }
                    else if (request is ModifyDNRequest movedRequest) {
                        responseDescription.AppendLine($"\t\tDN: [{movedRequest.DistinguishedName}]");
                    }

                    DirectoryService._logger.Debug(responseDescription);
                }
            } catch (DirectoryOperationException doe) {
                //The IP Address of the Connection Server seems to be considered 
                // as a referral by certain Directory Service Providers -- just 
                // return the search result that was already received...
                
                errors.AppendLine(doe.ToWin32ErrorMessageWithCode());

                // Each branch below either resolves the failure, throws a new exception, or leaves
                // rethrow true so the original exception is rethrown.
                var rethrow = true;
                // This case supports SearchForOne and other SizeLimit = 1 searches. When three
                // entries match, the server returns one entry and SizeLimitExceeded, and that
                // response is returned as a success. If T is not SearchResponse, the cast fails,
                // the failure is swallowed, and the original exception is rethrown.
                if (request is SearchRequest paramsRequest && paramsRequest.SizeLimit == 1 && doe.Response != null
                    && doe.Response.ResultCode == ResultCode.SizeLimitExceeded
                    && doe.Response is SearchResponse resultsResponse
                    && resultsResponse.Entries != null && resultsResponse.Entries.Count == 1) {
                    try {
                        directoryResponse = (T)(object)resultsResponse;
                        rethrow = false;
                    }
                    catch { }
                }
                else if (doe != null && doe.Response != null) {
                    errors.AppendLine($"DirectoryOperationException - ResultCode: [{doe.Response.ResultCode}], ErrorMessage: [{doe.Response.ErrorMessage}]");
                    switch (doe.Response.ResultCode) {
                        // Example: tryAgainCount 2 and retryWaitTimeout 1000. A Busy reply sleeps
                        // one second and calls again with count 1. A second Busy reply sleeps and
                        // calls with count 0. A third Busy reply throws. That makes at most three
                        // sends and two seconds of sleep. A successful nested call replaces the
                        // failed response.
                        case ResultCode.TimeLimitExceeded:
                        case ResultCode.Busy:
                            if (tryAgainCount > 0) {
                                DirectoryService._logger.Info($"Attempting Directory Query Retry -- Busy or TimeoutExceeded");
                                Thread.Sleep(retryWaitTimeout);
                                directoryResponse = this.GetResponse<T>(request, tryAgainCount - 1, retryWaitTimeout);
                                rethrow = false;
                            } else {
                                // The result code and the original exception are kept on the new
                                // exception, so callers such as LazyPageSearch can catch it and
                                // reconnect.
                                throw new InvalidConnectionStateException($"[{doe.Message}] - {connectionId}") { ResultCode = doe.Response.ResultCode, OriginalException = doe };
                            }
                            break;
                        case ResultCode.Unavailable:
                        case ResultCode.UnavailableCriticalExtension:
                        case ResultCode.UnwillingToPerform:
                            // UnwillingToPerform on a modify usually reflects the data rather than
                            // the server's state, so the original exception is rethrown instead of
                            // being reported as a bad connection.
                            if (doe.Response.ResultCode == ResultCode.UnwillingToPerform && doe.Response is ModifyResponse) throw;
                            // Result codes not listed in this switch fall out of it with rethrow
                            // still true, which rethrows the original exception. SizeLimitExceeded
                            // on searches larger than one entry is one such code.
                            throw new InvalidConnectionStateException($"[{doe.Message}] - {connectionId}") { ResultCode = doe.Response.ResultCode, OriginalException = doe };
                    }
                } else {
                    // A DirectoryOperationException without a response cannot be classified. It is
                    // only logged here, then rethrown below.
                    DirectoryService._logger.Debug($"[{doe.Response?.GetType().Name}:{requestId}:{doe.Response?.ResultCode} <= {connectionId}]", doe);
                }

                if (rethrow) {
                    throw;
                }
            } catch(LdapException le) {

                errors.AppendLine(le.ToWin32ErrorMessageWithCode());
                errors.AppendLine($"[{request.GetType().Name}:{requestId}:{le.ErrorCode} <= {connectionId}]\r\n{le}");

                // The LDAP error code is mapped to a reason. Unavailable or unspecified service
                // errors become InvalidConnectionStateException, and a busy service is retried
                // like the Busy result code above. Any other reason leaves the switch without
                // throwing, so the method continues and returns the response it holds, which is
                // null when the send itself failed.
                var errorReason = le.ToSecurityOperationErrorReason();
                switch (errorReason) {
                    case SecurityOperationErrorReason.DirectoryServiceUnavailable:
                    case SecurityOperationErrorReason.DirectoryServiceUnspecifiedError:
                        throw new InvalidConnectionStateException($"[{le.Message}] - {connectionId}");
                    case SecurityOperationErrorReason.DirectoryServiceBusy:
                        if (tryAgainCount > 0) {
                            DirectoryService._logger.Info($"Attempting Directory Query Retry -- DirectoryServiceBusy");
                            Thread.Sleep(retryWaitTimeout);
                            directoryResponse = this.GetResponse<T>(request, tryAgainCount - 1, retryWaitTimeout);
                        } else {
                            throw new InvalidConnectionStateException($"[{le.Message}] - {connectionId}");
                        }
                        break;
                }
            } finally {
                // Runs on success and on failure. The accumulated text is logged as a single error
                // entry that includes the domain name of the connection.
                if (errors.Length > 0) {
                    DirectoryService._logger.Error($"{requestId}: [{connectionId}] [{_connection?.DomainName}] - {errors}");
                }
            }

            // Reached when nothing was thrown. A null or non-success response is only warned
            // about, so callers must check the result themselves.
            if (directoryResponse == null) {
                DirectoryService._logger.Warn($"{requestId}: {connectionId} Directory response is empty.");
            }
            else if (directoryResponse.ResultCode != ResultCode.Success) {
                DirectoryService._logger.Warn($"{requestId}: {connectionId} Response: [{directoryResponse.ResultCode}] {directoryResponse.ErrorMessage}");
            }
            
            return directoryResponse;
        }

        /// <summary>
        /// Searches the default naming context for at most one entry matching the DN-based filter.
        /// Requesting just distinguishedName keeps the reply small. A DN outside the default naming
        /// context is never found.
        /// </summary>
        public Boolean Exists(String distinguishedName) {
            ValidateDN(distinguishedName);
            return this.SearchNamingContextForOne(NamingContext.Default, QueryComparison.GetDN(distinguishedName), "distinguishedName") != null;
        }

        public Boolean CanSearchWellKnown(WellKnownGuid wkGuid) {
            // Base-scope search of the well-known container with size limit 1. Success requires
            // exactly one entry that carries a name value.
            var wkResults = this.SearchWellKnown(wkGuid, QueryComparison.Default, SearchScope.Base, new[] { "name" }, 1);
            return wkResults != null && wkResults.Count == 1 && wkResults.First().HasAttributeValue("name");
        }

        public void CreateEntry(String distinguishedName, params DirectoryAttribute[] attributes) {

            ValidateDN(distinguishedName);
            // Building a dictionary keyed by attribute name also makes duplicate attribute names
            // throw ArgumentException before anything is sent. The objectClass name check is
            // case-sensitive.
            if(!attributes.ToDictionary(a => a.Name).ContainsKey("objectClass"))
                throw new ArgumentException(String.Format("Attribute {0} is required to create an entry.", "objectClass"), "attributes");           

            var addRequest = new AddRequest(distinguishedName, attributes);
            // Failures surface as exceptions from GetResponse. The response object is not
            // inspected.
            var response = this.GetResponse<AddResponse>(addRequest);
        }

        public virtual SearchResultEntry GetAttributes(Guid objectId, params String[] attributes) {
            // ToDN turns the GUID into a DN string that the server resolves to the object with
            // that objectGUID.
            return this.GetAttributes(objectId.ToDN(), attributes);
        }

        /// <summary>
        /// Reports a missing object as false. Every other directory failure propagates.
        /// </summary>
        public Boolean TryGetAttributes(string distinguishedName, string[] attributes, out SearchResultEntry resultEntry) {
       
            ValidateDN(distinguishedName);
            
            resultEntry = null;
            try {
                resultEntry = this.GetAttributes(distinguishedName, attributes);
                return true;
            }
            catch (DirectoryOperationException doex) {
                // Only NoSuchObject is treated as absence, and resultEntry stays null in that
                // case.
                if (doex.Response.ResultCode == ResultCode.NoSuchObject)
                    return false;
                throw;
            }
        }

        public SearchResultEntry GetAttributes(String distinguishedName, params String[] attributes) {

            // The RootDSE is the empty DN; libldap drops the requested attributes for a null one.
            var searchRequest = new SearchRequest(distinguishedName ?? String.Empty, QueryComparison.Default, SearchScope.Base, attributes);
            // A base-scope search returns the single named entry, and the code takes that entry
            // from index 0.
            var searchResults = this.GetResponse<SearchResponse>(searchRequest).Entries;
            return searchResults[0];
        }

        public String ConvertUserAccountIdentifier(String sourceId, UserAccountIdentifierType sourceIdType, UserAccountIdentifierType targetIdType) {
            
            SearchResultEntry resultEntry = null;
            // Discards the matched entry and returns only the converted identifier.
            return ConvertUserAccountIdentifier(sourceId, sourceIdType, targetIdType, out resultEntry);
        }

        /// <summary>
        /// Finds the account by sourceId in the default naming context and reads the attribute for
        /// targetIdType. The result is null when no account matches or that attribute has no value.
        /// The extra attributes requested beside the target let callers reuse resultEntry without
        /// another query.
        /// </summary>
        public string ConvertUserAccountIdentifier(String sourceId, UserAccountIdentifierType sourceIdType, UserAccountIdentifierType targetIdType, out SearchResultEntry resultEntry) {
            
            if (String.IsNullOrEmpty(sourceId))
                throw new ArgumentNullException("sourceId");
            
            String retVal = null;

            var whereClause = QueryExpression.GetAccountIdentifier(sourceId, sourceIdType);
            var attributeName = targetIdType.ToAttributeName();

            resultEntry = this.SearchForOne(this.GetNamingContextDN(NamingContext.Default), whereClause, SearchScope.Subtree, attributeName, "distinguishedName", "objectCategory", "objectClass", "objectGUID",
                "objectSid", "sAMAccountName", "userAccountControl", "pwdLastSet", "userPrincipalName");

            if (resultEntry != null && resultEntry.HasAttributeValue(attributeName)) {
                var attribute = resultEntry.GetAttributeOrDefault(attributeName);
                if (attribute.Count > 0) {
                    switch (targetIdType) {
                        case UserAccountIdentifierType.ObjectIdentifier:
                            // objectGUID and objectSid are binary, so they are converted to a GUID
                            // string or a SID string. Every other target is read as a string
                            // value.
                            retVal = attribute.ToGuidArray().First().ToString();
                            break;
                        case UserAccountIdentifierType.SecurityIdentifier:
                            retVal = attribute.ToSidArray().First().ToString();
                            break;
                        default:
                            retVal = attribute.GetValues(typeof(string)).OfType<string>().First();
                            break;
                    }
                }
            }

            return retVal;
        }

        public DirectoryUserPrincipal GetUserPrincipal(UserAccountIdentifierType idType, String id) {

            if (String.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            SearchResultEntry resultEntry = null;

            // GUID and DN identifiers are read directly by base search. The other supported
            // identifiers are found by a subtree search of the default naming context. Any other
            // type throws NotSupportedException.
            switch (idType) {
                case UserAccountIdentifierType.ObjectIdentifier:
                    // new Guid throws FormatException when id is not a GUID string.
                    var objectDN = new Guid(id).ToDN();
                    // When the object does not exist, TryGetAttributes leaves resultEntry null, so
                    // the method returns null instead of throwing.
                    this.TryGetAttributes(objectDN, DirectoryUserPrincipal.AttributeNames, out resultEntry);
                    break;
                case UserAccountIdentifierType.DistinguishedName:
                    this.TryGetAttributes(id, DirectoryUserPrincipal.AttributeNames, out resultEntry);
                    break;
                case UserAccountIdentifierType.SamAccountName:
                case UserAccountIdentifierType.UserPrincipalName:
                case UserAccountIdentifierType.Email:
                    resultEntry = this.SearchNamingContextForOne(NamingContext.Default, QueryExpression.GetAccountIdentifier(id, idType), DirectoryUserPrincipal.AttributeNames);
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Null means no account was found. Parse runs only on a real entry.
            return resultEntry != null ? DirectoryUserPrincipal.Parse(resultEntry) : null;
        }

        public virtual void UpdateEntry(String distinguishedName, params DirectoryAttributeModification[] attributes) {

            ValidateDN(distinguishedName);
            
            // A null or empty modification list is rejected before anything is sent.
            if (attributes == null || attributes.Length < 1) 
                throw new ArgumentException("At least one modification attribute is required.", "attributes");

            var modifyRequest = new ModifyRequest(distinguishedName, attributes);
            // With permissive modify, adding a value that already exists or deleting a value that
            // is absent succeeds instead of failing the whole request.
            modifyRequest.Controls.Add(new PermissiveModifyControl());
            this.GetResponse<ModifyResponse>(modifyRequest);
        }

        /// <summary>
        /// Failures of type DirectoryException, which includes DirectoryOperationException and
        /// LdapException, become false. An empty DN still throws ArgumentNullException from the
        /// validation in DeleteEntry.
        /// </summary>
        public bool TryDeleteEntry(String distinguishedName, Boolean deleteTree = true) {
            try {
                this.DeleteEntry(distinguishedName, deleteTree);
                return true;
            }
            catch (DirectoryException) {
                return false;
            }
        }

        public void DeleteEntry(String distinguishedName, Boolean deleteTree = true) {

            ValidateDN(distinguishedName);

            var deleteRequest = new DeleteRequest(distinguishedName);
            // With the tree-delete control, the entry is removed together with all of its
            // children. Without it, deleting an entry that has children fails on the server.
            if(deleteTree) deleteRequest.Controls.Add(new TreeDeleteControl());
            this.GetResponse<DeleteResponse>(deleteRequest);
        }

        /// <summary>
        /// Moves and renames in one request. The target DN supplies both the new parent and the new
        /// leaf RDN.
        /// </summary>
        public void MoveEntry(String distinguishedName, String targetDistinguishedName) {

            ValidateDN(distinguishedName);
            if (String.IsNullOrEmpty(targetDistinguishedName))
                throw new ArgumentNullException("targetDistinguishedName");

            var targetDN = new DN(targetDistinguishedName);

            // For a target of CN=Item1,OU=Target,DC=corp, the request moves the entry under
            // OU=Target,DC=corp with the new name CN=Item1.
            var modifyDNRequest = new ModifyDNRequest(distinguishedName, targetDN.Parent, targetDN.RDNs.OfType<RDN>().First().ToString());
            this.GetResponse<ModifyDNResponse>(modifyDNRequest);
        }

        public SearchResultEntry SearchNamingContextForOne(NamingContext namingContext, String ldapFilter, params String[] attributes) {
            // Subtree search of the chosen naming context, limited to one entry.
            return this.SearchForOne(GetNamingContextDN(namingContext), ldapFilter, SearchScope.Subtree, attributes);
        }

        public SearchResultEntry SearchForOne(String baseDistinguishedName, String ldapFilter, SearchScope scope, params String[] attributes) {
            var searchRequest = new SearchRequest(baseDistinguishedName, ldapFilter, scope, attributes);
            // A limit of 1 is what lets GetResponse accept a SizeLimitExceeded reply that carries
            // one entry. So when several objects match, one of them is returned instead of an
            // exception.
            searchRequest.SizeLimit = 1;
            var searchResponse = this.GetResponse<SearchResponse>(searchRequest);
            // No match returns null, not an exception.
            return searchResponse.Entries.Count > 0 ? searchResponse.Entries[0] : null;
        }

        public ICollection<SearchResultEntry> SearchNamingContext(NamingContext namingContext, String ldapFilter, ICollection<string> attributes, int sizeLimit = 2000, ICollection<DirectoryControl> controls = null) {
            return this.Search(this.GetNamingContextDN(namingContext), ldapFilter, SearchScope.Subtree, attributes, sizeLimit, controls);
        }

        /// <summary>
        /// Uses the same WKGUID base form as TryGetWellKnown. Adds ShowDeleted only for the
        /// deleted-objects container.
        /// </summary>
        public ICollection<SearchResultEntry> SearchWellKnown(WellKnownGuid wkguid, String ldapFilter, SearchScope scope, ICollection<string> attributes, int sizeLimit = 2000) {
            var baseDN = String.Format("<WKGUID={0},{1}>", wkguid.ToGuid().ToString("N"), this.GetNamingContextDN(NamingContext.Default));
            var controls = new List<DirectoryControl>();
            if (wkguid == WellKnownGuid.DeletedObjects)
                controls.Add(new ShowDeletedControl());
            return this.Search(baseDN, ldapFilter, scope, attributes, sizeLimit, controls);
        }

        /// <summary>
        /// The controls argument is not forwarded, so these searches use only the paging and
        /// domain-scope controls that LazyPageSearch adds.
        /// </summary>
        public IEnumerable<ICollection<SearchResultEntry>> LazyPageSearchNamingContext(NamingContext namingContext, String ldapFilter, SearchScope scope, ICollection<string> attributes, int sizeLimit = 1000000, int pageSize = 500, ICollection<DirectoryControl> controls = null) {

            foreach (var results in this.LazyPageSearch(GetNamingContextDN(namingContext), ldapFilter, scope, attributes, sizeLimit, pageSize))
                yield return results;
        }

        /// <summary>
        /// Uses the same WKGUID base and ShowDeleted rule as SearchWellKnown, but returns results
        /// lazily, one page at a time.
        /// </summary>
        public IEnumerable<ICollection<SearchResultEntry>> LazyPageSearchWellKnown(WellKnownGuid wkguid, String ldapFilter, SearchScope scope, ICollection<string> attributes, int sizeLimit = 1000000, int pageSize = 500) {

            var baseDN = String.Format("<WKGUID={0},{1}>", wkguid.ToGuid().ToString("N"), this.GetNamingContextDN(NamingContext.Default));
            var controls = new List<DirectoryControl>();
            if (wkguid == WellKnownGuid.DeletedObjects)
                controls.Add(new ShowDeletedControl());

            foreach (var results in this.LazyPageSearch(baseDN, ldapFilter, scope, attributes, sizeLimit, pageSize, controls: controls))
                yield return results;
        }

        public IEnumerable<ICollection<SearchResultEntry>> LazyPageSearch(String baseDistinguishedName, String ldapFilter, SearchScope scope, ICollection<string> attributes, ICollection<DirectoryControl> controls, Func<Boolean> reconnectAttempt) {
            // Uses the default limit of 1,000,000 entries and pages of 500. The reconnect delegate
            // still applies.
            return LazyPageSearch(baseDistinguishedName, ldapFilter, scope, attributes, 1000000, 500, controls, reconnectAttempt);
        }

        /// <summary>
        /// An iterator: nothing is sent until the caller enumerates it. Each MoveNext sends one
        /// page request and yields that page as a list. The same request object is reused, and the
        /// paging cookie is copied onto it after every page, so paging continues until the server
        /// returns an empty cookie. On InvalidConnectionStateException, a reconnect delegate that
        /// returns true lets the current page be requested once more. Page timing is logged from a
        /// rolling window of the last ten pages.
        /// </summary>
        public IEnumerable<ICollection<SearchResultEntry>> LazyPageSearch(String baseDistinguishedName, String ldapFilter, SearchScope scope, ICollection<string> attributes, int sizeLimit = 1000000, int pageSize = 500, ICollection<DirectoryControl> controls = null, Func<Boolean> reconnectAttempt = null) {

            var searchRequest = new SearchRequest(baseDistinguishedName, ldapFilter, scope, attributes.ToArray());
            searchRequest.SizeLimit = sizeLimit;

            var pageRequest = new PageResultRequestControl(pageSize);
            searchRequest.Controls.Add(pageRequest);
            // The domain-scope option keeps the server from returning referrals to other domains,
            // so pages contain only local entries.
            searchRequest.Controls.Add(new SearchOptionsControl(SearchOption.DomainScope));

            if (controls != null) {
                // Caller controls that would clash with the paging and search-option controls
                // added above are dropped. Every other control is added to each page request.
                controls
                    .Where(c => !(c is SearchOptionsControl) && !(c is PageResultRequestControl) && !(c is PageResultResponseControl))
                    .Each(c => searchRequest.Controls.Add(c));
            }

            PageResultResponseControl pageResponse = null;
            long pageCount = 0; Stopwatch pageTimer = new Stopwatch();

            Queue<long> pageTimeHistory = new Queue<long>();

            // Logs the durations in the window and their mean. Example: a window of 120 and 80
            // milliseconds logs Avg: 100ms. Entries are always queued before this runs, so the
            // divisor is never zero.
            Action<long> logPageTimeQueue = (page) => {
                long totalTime = 0; int j = 0;
                var sb = new StringBuilder();
                sb.Append("Page Time History [ ");
                foreach (var pageTime in pageTimeHistory) {
                    totalTime += pageTime;
                    j++;
                    sb.Append(pageTime + "ms ");
                }
                sb.Append("]");
                sb.AppendFormat(" Avg: {0}ms | Page Count: {1}", (double)totalTime / (double)j, page);
                _logger.Info(sb.ToString());
            };

            // Keeps at most ten durations by dropping the oldest before adding the newest.
            Action<long> AddQueueTime = (time) => {
                if (pageTimeHistory.Count == 10) pageTimeHistory.Dequeue();
                pageTimeHistory.Enqueue(time);
            };

            do {

                pageTimer.Reset(); pageTimer.Start();

                SearchResponse searchResponse = null;
                try {
                    searchResponse = this.GetResponse<SearchResponse>(searchRequest);
                }
                catch (InvalidConnectionStateException) {
                    // The failed attempt's time is logged before retrying. The retry resends the
                    // same page, because the cookie has not changed, and a second failure
                    // propagates.
                    pageTimer.Stop(); AddQueueTime(pageTimer.ElapsedMilliseconds); logPageTimeQueue(pageCount);
                    if (reconnectAttempt != null && reconnectAttempt()) {
                        DirectoryService._logger.Info("Attempting Directory Query Retry After Reconnect");
                        searchResponse = this.GetResponse<SearchResponse>(searchRequest);
                    }
                    else throw;
                }
                catch (Exception) {
                    pageTimer.Stop(); AddQueueTime(pageTimer.ElapsedMilliseconds); logPageTimeQueue(pageCount);
                    throw;
                }

                // A paged response carries exactly one control, the page-result response. Its
                // cookie is copied to the request so the next iteration asks for the following
                // page.
                if (searchResponse.Controls.Length == 1 && searchResponse.Controls[0] is PageResultResponseControl) {
                    pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    pageRequest.Cookie = pageResponse.Cookie;
                }
                else
                {
                    // If the first page is not paged, pageResponse stays null, so the loop ends
                    // after yielding that single result set.
                    DirectoryService._logger.WarnFormat("The server cannot page the result set for query => DN: [{0}] | Filter: [{1}] | Scope: [{2}]", baseDistinguishedName, ldapFilter, scope);
                }

                pageTimer.Stop(); AddQueueTime(pageTimer.ElapsedMilliseconds);
                // pageCount is tested before it is incremented, so the timing summary is logged on
                // the 1st, 11th, 21st page and so on.
                if ((pageCount % 10) == 0) logPageTimeQueue(pageCount);

                pageCount++;

                yield return searchResponse.Entries.OfType<SearchResultEntry>().ToList();

            } while (pageResponse != null && pageResponse.Cookie.Length > 0) ;
        }

        public ICollection<SearchResultEntry> Search(String baseDistinguishedName, String ldapFilter, SearchScope scope, ICollection<string> attributes, int sizeLimit = 2000, ICollection<DirectoryControl> controls = null) {

            // A null attribute list sends a request for all user attributes.
            var searchRequest = new SearchRequest(baseDistinguishedName, ldapFilter, scope, attributes != null ? attributes.ToArray() : null);
            searchRequest.SizeLimit = sizeLimit;
            if (controls != null) searchRequest.Controls.AddRange(controls.ToArray());
            // The whole result is read in one response. More matches than sizeLimit cause a
            // SizeLimitExceeded error that GetResponse rethrows, except when sizeLimit is 1.
            return this.GetResponse<SearchResponse>(searchRequest).Entries.OfType<SearchResultEntry>().ToList();
        }

        /// <summary>
        /// Iterates DirSync batches from the default naming context. A null cookie starts a full
        /// synchronization, and a saved cookie resumes from it. Each yielded result carries the
        /// cookie that covers that batch, so a caller that stores it can resume from that point.
        /// Batches continue while the server reports more data.
        /// </summary>
        public IEnumerable<DirSyncResult> LazyDirSyncSearch(string ldapFilter, SearchScope scope, ICollection<string> attributes, DirectorySynchronizationOptions dirSyncOptions, byte[] cookie, int attributeCount = int.MaxValue, ICollection<DirectoryControl> controls = null) {

            var searchRequest = new SearchRequest(GetNamingContextDN(NamingContext.Default), ldapFilter, scope, attributes != null ? attributes.ToArray() : null);
            if (controls != null)
                controls.Where(c => !(c is DirSyncRequestControl) && !(c is DirSyncResponseControl)).Each(c => searchRequest.Controls.Add(c));

            var hasMoreData = false;
            do {
                // The first pass adds the DirSync control. Later passes update its cookie in
                // place, so the request never holds two DirSync controls.
                var dsControlRequest = searchRequest.Controls.OfType<DirSyncRequestControl>().FirstOrDefault();
                if (dsControlRequest == null)
                    searchRequest.Controls.Add(new DirSyncRequestControl(cookie, dirSyncOptions, attributeCount));
                else 
                    dsControlRequest.Cookie = cookie;
                
                var searchResponse = this.GetResponse<SearchResponse>(searchRequest);
                
                // The server's DirSync response control supplies both the MoreData flag and the
                // cookie for the next pass.
                var dsControlResponse = searchResponse.Controls.OfType<DirSyncResponseControl>().FirstOrDefault();

                hasMoreData = dsControlResponse.MoreData;
                cookie = dsControlResponse.Cookie;

                yield return new DirSyncResult(searchResponse.Entries.OfType<SearchResultEntry>().ToList(), new DirSyncState(dsControlResponse.Cookie));

            } while (hasMoreData);
        }

        /// <summary>
        /// Attribute-scoped query: a base search on distinguishedName that follows the DN values of
        /// attributeNameScope. It returns the referenced objects that match ldapFilter, for example
        /// the members named in a group's member attribute.
        /// </summary>
        public ICollection<SearchResultEntry> AttributeScopeSearch(String distinguishedName, String ldapFilter, String attributeNameScope, ICollection<string> attributes, int sizeLimit = 2000, ICollection<DirectoryControl> controls = null) {

            ValidateDN(distinguishedName);

            if (String.IsNullOrEmpty(ldapFilter))
                throw new ArgumentNullException("ldapFilter");

            if (String.IsNullOrEmpty(attributeNameScope))
                throw new ArgumentNullException("attribute");

            // The attribute-scoped query control requires base scope, so the scope is fixed here
            // instead of taken from the caller.
            var searchRequest = new SearchRequest(distinguishedName, ldapFilter, SearchScope.Base, attributes != null ? attributes.ToArray() : null);
            searchRequest.SizeLimit = sizeLimit;

            // Add AttributeScopeQuery Control

            searchRequest.Controls.Add(new AsqRequestControl(attributeNameScope));
            // A caller ASQ control is dropped so the request carries only the one built from
            // attributeNameScope.
            if (controls != null) controls.Where(c => !(c is AsqRequestControl)).Each(c => searchRequest.Controls.Add(c));
            return this.GetResponse<SearchResponse>(searchRequest).Entries.OfType<SearchResultEntry>().ToList();
        }

        #endregion

        #region Password Management

        /// <summary>
        /// Sends the delete of the old password and the add of the new one in a single modify
        /// request. The LDAP modify operation applies them together, so the change succeeds only if
        /// the old password matches. Unlike SetPassword, it does not clear lockoutTime.
        /// </summary>
        public void ChangePassword(String userDistinguishedName, String oldPassword, String newPassword) {
            
            if (String.IsNullOrEmpty(userDistinguishedName))
                throw new ArgumentNullException("userDistinguishedName");

            var oldPasswordAttr = DirectoryAttributeBuilder.CreatePasswordModification(DirectoryAttributeOperation.Delete, oldPassword);
            var newPasswordAttr = DirectoryAttributeBuilder.CreatePasswordModification(DirectoryAttributeOperation.Add, newPassword);

            var request = new ModifyRequest(userDistinguishedName, oldPasswordAttr, newPasswordAttr);
            this.GetResponse<ModifyResponse>(request);
        }

        public void SetPassword(String userDistinguishedName, String password) {

            ValidateDN(userDistinguishedName);

            var attributes = new List<DirectoryAttributeModification>();
            // Replace sets the password without requiring the old one.
            attributes.Add(DirectoryAttributeBuilder.CreatePasswordModification(DirectoryAttributeOperation.Replace, password));
            // Writing 0 to lockoutTime in the same request also unlocks the account.
            attributes.Add(DirectoryAttributeBuilder.CreateModification("lockoutTime", DirectoryAttributeOperation.Replace, "0"));

            var request = new ModifyRequest(userDistinguishedName, attributes.ToArray());
            this.GetResponse<ModifyResponse>(request);
        }

        public void SetUserAccountStatus(System.Guid userGuid, UserAccountStatus status) {
            this.SetUserAccountStatus(userGuid.ToDN(), status);
        }

        /// <summary>
        /// Reads the current userAccountControl flags, derives the modifications that produce the
        /// requested status, and writes them only when something changes. The computed control
        /// attribute is requested alongside the stored one.
        /// </summary>
        public void SetUserAccountStatus(String userDistinguishedName, UserAccountStatus status) {

            ValidateDN(userDistinguishedName);

            // Get the User's UserAccountControl values
            var searchResultEntry = this.GetAttributes(userDistinguishedName, "userAccountControl", "msDS-User-Account-Control-Computed");
            if (!searchResultEntry.HasAttributeValue("userAccountControl"))
                throw new DirectoryException(String.Format("Entry with distinguished name [{0}] does not have a [{1}] attribute value", userDistinguishedName, "userAccountControl"));

            var uac = searchResultEntry.GetUserAccountControlFlags(null).Value;

            // An expired-password status cannot be applied while the never-expires flag is set, so
            // that case throws before any write.
            if (status == UserAccountStatus.PasswordExpired && ((uac & UserAccountControlFlags.PasswordDoesNotExpire) == UserAccountControlFlags.PasswordDoesNotExpire))
                throw new DirectoryException("'Password never expires' has been selected for this user");

            var attrMods = uac.ApplyUserAccountStatus(status);
            // An empty modification list means the account already has the requested status, and
            // no request is sent.
            if (attrMods.Length > 0)
                this.UpdateEntry(userDistinguishedName, attrMods);
        }
        #endregion

        #region Directory Change Notification Handling

        /// <summary>
        /// Starts a change-notification search over the whole default naming context, requesting no
        /// specific attributes. Changes arrive asynchronously in OnNotification. The search ends on
        /// its own after one day, and OnNotification then unsubscribes. Calling this again
        /// overwrites the stored handle, so only the latest subscription can be cancelled through
        /// this class.
        /// </summary>
        public void RegisterDefaultNamingContextChanges() {

            var defaultNamingContext = this.GetNamingContextDN(NamingContext.Default);
            var searchRequest = new SearchRequest(defaultNamingContext, QueryComparison.Default, SearchScope.Subtree, null);

            // The subscription object travels as the async state, so OnNotification can tag events
            // with its Id and track its status.
            var subscription = new DirectoryNotificationSubscription() {
                SearchBaseDN = defaultNamingContext,
                Filter = QueryComparison.Default,
                AttributeNames = null
            };
            searchRequest.Controls.Add(new DirectoryNotificationControl());
            DirectoryService._logger.DebugFormat("Registering for change notifications to {0} on {1}...", subscription, _connection.ToUriAuthority());
            // Partial results trigger the callback as they arrive, instead of only when the search
            // completes.
            this._changeNotificationsResult = this._connection.SubscribeForChanges(searchRequest, TimeSpan.FromDays(1), PartialResultProcessing.ReturnPartialResultsAndNotifyCallback, this.OnNotification, subscription);
        }

        /// <summary>
        /// Cancels and forgets the current notification search. Failures are logged instead of
        /// thrown. The handle is cleared either way, so repeated calls do nothing.
        /// </summary>
        public void UnregisterDefaultNamingContextChanges() {
            if (this._changeNotificationsResult != null) {
                try {
                    this._connection.Unsubscribe(this._changeNotificationsResult);
                }
                catch (Exception ex) {
                    DirectoryService._logger.Error("Unable to unregister pending directory change notification due to an error.", ex);
                }

                this._changeNotificationsResult = null;
            }
        }

        #endregion

        /// <summary>
        /// Disposes the connection manager and the poll-delay event. Any notification subscription
        /// is not cancelled here.
        /// </summary>
        public void Dispose() {
            this._connection.Dispose();
            this._pollDelayEvent.Dispose();
        }

        /// <summary>
        /// State carried through a notification search. The Id is fixed at construction and
        /// identifies this subscription's events.
        /// </summary>
        private class DirectoryNotificationSubscription {
            public Guid Id { get; private set; }
            public String SearchBaseDN { get; set; }
            public String Filter { get; set; }
            public String[] AttributeNames { get; set; }
            public SubscriptionStatus Status { get; set; }
            
            /// <summary>
            /// A new subscription starts as InProgress, which OnNotification treats as the state to
            /// keep open.
            /// </summary>
            public DirectoryNotificationSubscription() {
                this.Id = Guid.NewGuid();
                this.Status = SubscriptionStatus.InProgress;
            }

            /// <summary>
            /// Used in log lines. A null attribute list prints as empty.
            /// </summary>
            public override string ToString() {
                return string.Format("DirectoryNotificationSubscription - ID: [{0}] | SearchBase: [{1}] | Filter: [{2}] | AttributeNames: [{3}]", Id, SearchBaseDN, Filter, AttributeNames != null ? AttributeNames.ToDelimitedString(";") : null);
            }
        }
        
        /// <summary>
        /// Only InProgress keeps a notification search open. Completed and Error both make
        /// OnNotification unsubscribe.
        /// </summary>
        private enum SubscriptionStatus {
            InProgress = 0,
            Completed = 1, 
            Error = 2
        }
    }
}
