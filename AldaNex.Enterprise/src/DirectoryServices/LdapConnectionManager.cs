/*
 * Keeps a pool of LDAP connections to a domain's directory servers and hands requests to the first
 * bound one. A background worker thread finds the servers and merges them into the pool. It uses
 * configured IPs when DCIP is set, a located list of domain controllers otherwise, and a single
 * serverless connection when no domain name is set. It then binds the first usable connection. The
 * request methods borrow that bound connection through a Monitor on a shared reader-writer lock.
 * When none is bound, the caller gives up its upgradeable locks, wakes the worker and waits for it
 * to report an updated pool. Exception handlers mark failed connections as errors and, once the
 * worker recovers, throw RetryException so the caller can reissue the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Threading;
using AldaNex.Enterprise.Utils;
using log4net;

namespace AldaNex.Enterprise.DirectoryServices
{
    /// <summary>
    /// The constructor starts the worker at once, so the pool fills in the background and the first
    /// request may block until the worker reports a bind.
    /// </summary>
    public class LdapConnectionManager : IDisposable
    {
        /// <summary>
        /// Per-instance identifier put in front of this instance's log lines, so entries from
        /// several managers can be told apart.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LdapConnectionManager));
        private readonly LdapConnectionConfiguration _config;
        /// <summary>
        /// The pool itself; the worker changes it through a write-mode Monitor and callers read it
        /// through upgrade-mode Monitors, both built on readWriteLock.
        /// </summary>
        private readonly List<AldanexLdapConnection> _connections = new List<AldanexLdapConnection>();
        /// <summary>
        /// Keyed by controller name and filled only when MergeServerCollection adds a whitelisted
        /// server; the worker falls back to these entries when discovery throws.
        /// </summary>
        private Dictionary<string, DomainServerDTO> _domainControllersCache = new Dictionary<string, DomainServerDTO>();
        /// <summary>
        /// Created with SupportsRecursion so one thread can hold nested upgradeable read locks,
        /// which ReleaseAllUpgradeReadLocks counts and gives back before waiting.
        /// </summary>
        private ReaderWriterLockSlim readWriteLock = null;
        /// <summary>
        /// Null or empty accepts every discovered server; otherwise only servers whose Name matches
        /// an entry, ignoring case, get a connection.
        /// </summary>
        private String[] _dcWhiteList = null;
        /// <summary>
        /// When true, GetDomainControllerList adds every other controller of the domain to the one
        /// it located.
        /// </summary>
        private bool _isFindAllDomainControllersEnabled;
        /// <summary>
        /// Starts set, so the worker's first wait returns immediately and discovery begins at
        /// construction; WaitForValidConnection sets it and a successful pass resets it.
        /// </summary>
        private ManualResetEventSlim _signalPopulateServers = new ManualResetEventSlim(true);
        /// <summary>
        /// Auto-reset, so each Set by the worker releases at most one waiting caller.
        /// </summary>
        private AutoResetEvent _signalCollectionUpdated = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds; the worker waits this long for a signal before running a pass anyway, so a
        /// pass runs at least this often, and callers wait this long once the pool has been
        /// populated.
        /// </summary>
        private readonly int _signalWorkerTimeout = 30000;
        /// <summary>
        /// Milliseconds allowed in total for all per-controller address lookups in one discovery.
        /// </summary>
        private readonly int _waitForGetServerTimeout = 9000;
        /// <summary>
        /// Milliseconds the worker sleeps after a failed pass before looping again.
        /// </summary>
        private readonly int _waitCoolOffTimeout = 3000;

        private Thread _serverWorkerThread = null;
        /// <summary>
        /// Checked at the head of each worker iteration; a pass already under way runs to its end.
        /// </summary>
        private bool _isServerWorkerCanceled = false;
        /// <summary>
        /// Set after the first successful bind; this class never resets it, so later waits go
        /// through _signalCollectionUpdated instead.
        /// </summary>
        private ManualResetEventSlim _signalServersHaveBeenPopulatedOnce = new ManualResetEventSlim(false);

        /// <summary>
        /// Shared by all instances; when true and DCIP is empty, GetCurrentConnection asks the
        /// locator for a controller with DCLocatorOptions before throwing NoValidLdapConnection.
        /// </summary>
        public static bool ClearCacheOnBadConnection = false;
        /// <summary>
        /// Milliseconds a caller waits for the first population of the pool before giving up.
        /// </summary>
        public static int WaitForConnectionsTimeout = 20000;
        public static LocatorOptions DCLocatorOptions = LocatorOptions.ForceRediscovery;

        public string DomainName { get; }
        public string NTDomainName { get; }
        public string DCIP { get; }

        public LdapConnectionManager(LdapConnectionConfiguration config)
        {
            _logger.InfoFormat("{0}: LDAP Connection Manager Created", guid);

            _config = config;
            DomainName = config.DnsDomainName;
            NTDomainName = config.NTDomainName;
            DCIP = config.DomainControllerIp;

            // Copied into a new array so later changes to the configuration's array do not alter
            // the filter.
            if (config.DomainControllerWhiteList != null)
            {
                _dcWhiteList = new string[config.DomainControllerWhiteList.Length];
                Array.Copy(config.DomainControllerWhiteList, _dcWhiteList, config.DomainControllerWhiteList.Length);
            }
            else
            {
                _dcWhiteList = null;
            }

            _isServerWorkerCanceled = false;
            // Created before the thread starts, because the worker takes the lock on its first
            // pass.
            readWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            _serverWorkerThread = new Thread(ServerWorkerOnDoWork);
            // Background, so the worker does not keep the process alive on exit.
            _serverWorkerThread.IsBackground = true;
            _serverWorkerThread.Start();
        }

        /// <summary>
        /// Locates one controller, optionally adds the others, and resolves each name to an IPv4
        /// address on its own long-running task. Only controllers resolved within
        /// _waitForGetServerTimeout are returned. Errors from GetDomain or FindDomainController
        /// propagate to the worker, which then tries the cache.
        /// </summary>
        private List<DomainServerDTO> GetDomainControllerList()
        {
            var servers = new List<DomainServerDTO>();
            using (Domain Domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, DomainName)))
            {
                List<DomainController> controllers = new List<DomainController>();
                // The located controller always comes first, so it is also the first candidate
                // TryBind tries on a fresh pool.
                DomainController dc = Domain.FindDomainController();
                controllers.Add(dc);

                //FindAllDomainControllers may be not permitted by the policy
                try
                {
                    if (this._isFindAllDomainControllersEnabled)
                    {
                        foreach (DomainController controller in Domain.FindAllDomainControllers())
                        {
                            // Names are compared so the located controller is not added a second
                            // time.
                            if (controller.Name != dc.Name)
                            {
                                controllers.Add(controller);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.SmartErrorFormat("{1}: Unable to retrive the list of all domain controllers due to : {0}", e, guid);
                }

                _logger.DebugFormat("{2}: Number of Domain Controllers available in [Domain:{0}]: {1}", DomainName, controllers.Count, guid);

                // Each task is kept with its own cancellation source, so a slow lookup can be
                // cancelled on its own.
                var tasks = new List<Tuple<Task<DomainServerDTO>, CancellationTokenSource>>();
                foreach (var domainController in controllers)
                {
                    var source = new CancellationTokenSource();
                    var task = Task.Factory.StartNew(
                        () =>
                        {
                            var guid = Guid.NewGuid();
                            try
                            {
                                // The method group captures Thread.CurrentThread when Register
                                // runs inside the task, so cancelling aborts the task's own
                                // thread; leaving the using detaches the callback once the lookup
                                // is done.
                                using (var registration = source.Token.Register(Thread.CurrentThread.Abort))
                                {
                                    _logger.DebugFormat("{2}: Discovery Task [{0}] - [{1}] [START]", domainController.Name, guid, this.guid);
                                    var site = domainController.SiteName;
                                    // The first IPv4 address wins; a controller with only IPv6
                                    // addresses falls through and yields null.
                                    foreach (var address in Dns.GetHostAddresses(domainController.Name))
                                    {
                                        if (address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            return new DomainServerDTO()
                                            {
                                                Name = domainController.Name,
                                                Site = site,
                                                IP = address.ToString()
                                            };
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.DebugFormat("{3}: Discovery Task [{0}] - [{1}] [ERROR] due to {2}", domainController.Name, guid, e, this.guid);
                            }
                            finally
                            {
                                _logger.DebugFormat("{2}: Discovery Task [{0}] - [{1}] [END]", domainController.Name, guid, this.guid);
                            }
                            // Null means this controller is left out, whether the lookup failed or
                            // found no IPv4 address.
                            return null;
                        },
                        source.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    tasks.Add(new Tuple<Task<DomainServerDTO>, CancellationTokenSource>(task, source));
                }

                var monitors = tasks.Select(_in => _in.Item1).ToArray();
                // Returns false on timeout instead of throwing. For example, with three
                // controllers where one hangs in DNS, the other two are kept after at most 9
                // seconds and the hanging one is cancelled.
                Task.WaitAll(monitors, _waitForGetServerTimeout);
                foreach (var t in tasks)
                {
                    // Result is read only for completed tasks, so reading it never blocks.
                    if (t.Item1.IsCompleted)
                    {
                        // If the domain controller has been successfully resolved then return it
                        if (t.Item1.Result != null)
                            servers.Add(t.Item1.Result);
                    }
                    else
                    {
                        // If not, cancel the task
                        if (!t.Item1.IsCompleted)
                            t.Item2.Cancel();
                    }

                }
            }
            return servers;
        }

        /// <summary>
        /// Disposes and drops every connection in the ERROR state, so the merge and bind steps that
        /// follow see only NEW or BOUND connections.
        /// </summary>
        private void RemoveErrorConnections(Monitor<List<AldanexLdapConnection>> writeable)
        {
            writeable.Action(cons =>
            {
                cons.RemoveAll(con =>
                {
                    if (con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.ERROR)
                    {
                        _logger.DebugFormat("{1}: Disposing of LdapConnection [{0}]", con, this.guid);
                        con.Dispose();
                        return true;
                    }
                    return false;
                });
            });
        }

        /// <summary>
        /// Drops stale unbound connections and adds one connection per new, whitelisted server.
        /// When the list came from the cache, nothing is removed, so existing connections survive a
        /// discovery failure.
        /// </summary>
        private void MergeServerCollection(Monitor<List<AldanexLdapConnection>> writeable, List<DomainServerDTO> validServers, bool isCacheUsed)
        {
            writeable.Action(cons =>
            {
                if (!isCacheUsed)
                {
                    // If current list of servers is used that means that cache is not in use 
                    // or cache is in use but thses servers are more fresher
                    cons.RemoveAll(con =>
                    {
                        // A bound connection is kept even when its server is missing from the new
                        // list, so requests in flight keep their connection.
                        if (con.ldapConnectionState != AldanexLdapConnection.LdapConnectionState.BOUND
                            &&
                            !validServers.Contains(con.DomainServer))
                        {
                            con.Dispose();
                            return true;
                        }
                        return false;
                    });
                }

                // Whether a server already has a connection depends on DomainServerDTO's Equals,
                // which is also what Contains uses above.
                foreach (var server in validServers
                    .Where(server =>
                        !cons.Exists(con => con.DomainServer.Equals(server))))
                {
                    // Servers built from DCIP have an empty Name, so they pass this test only when
                    // the whitelist is null or empty.
                    if (this._dcWhiteList == null || this._dcWhiteList.Length == 0 || Array.Exists(this._dcWhiteList, s => string.Equals(s, server.Name, System.StringComparison.CurrentCultureIgnoreCase)))
                    {
                        cons.Add(CreateConnection(server));
                        //To be used as a cache in the case when all Domain controllers are not available
                        AddOrUpdateDomainControllerInfoToCache(server);
                        _logger.InfoFormat("{1}: Adding [{0}]", server, this.guid);
                    }
                    else
                    {
                        _logger.DebugFormat("{1}: Skipping Non-Whitelisted Server [{0}]", server, this.guid);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true at once if any connection is already bound. Otherwise it binds NEW
        /// connections one at a time in list order and returns true on the first success. It
        /// returns false when every NEW connection has failed, so callers keep at most one bind
        /// attempt per pass on each server.
        /// </summary>
        public bool TryBind(Monitor<List<AldanexLdapConnection>> writeable)
        {
            if (!writeable.Function(cons => cons.Any(con => con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.BOUND)))
            {
                while (writeable.Function(cons => cons.Exists(con => con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.NEW)))
                {
                    var newCon = writeable.Function(cons => cons.FirstOrDefault(con => con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.NEW));
                    try
                    {
                        _logger.InfoFormat("{1}: Trying to Bind to LDAP Server [{0}]", newCon, this.guid);
                        newCon.Bind();
                        _logger.InfoFormat("{1}: Bind Success to LDAP Server [{0}]", newCon, this.guid);
                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorFormat("{1}: Bind to LDAP Server [{2}] failed. LdapConnectionUseServerDnsName: [{3}]. Error: [{0}]", e.Message, this.guid, newCon, this._config.UseServerDnsName);
                        // Marking the failure is what ends the loop: without it FirstOrDefault
                        // would return the same connection forever.
                        newCon.SetError();
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keyed by name, so a rediscovered controller replaces its older entry, for example after
        /// its IP changed.
        /// </summary>
        private void AddOrUpdateDomainControllerInfoToCache(DomainServerDTO domainControllerInfo)
        {
            if (_domainControllersCache.ContainsKey(domainControllerInfo.Name))
            {
                _domainControllersCache[domainControllerInfo.Name] = domainControllerInfo;
            }
            else
            {
                _domainControllersCache.Add(domainControllerInfo.Name, domainControllerInfo);
            }
        }

        /// <summary>
        /// Each pass waits for a signal or the timeout, then rebuilds and binds the pool. A
        /// successful pass sets both completion signals and resets the populate signal. A failed
        /// bind skips that reset, so a pending caller's signal stays set and the next pass starts
        /// without waiting. Other errors are logged and followed by a cool-off sleep.
        /// </summary>
        private void ServerWorkerOnDoWork()
        {
            var force = Stopwatch.StartNew();//Force is a rediscovery every 5 minutes

            while (!_isServerWorkerCanceled)
            {
                try
                {
                    var forced = false;
                    // forced only decides whether the Waiting, Start and End lines are logged at
                    // Info; the pass itself runs whether or not it is set.
                    if (force.Elapsed.TotalMinutes >= 5)//Be sure that a rediscovery happens every 5 minute even if no network error.
                    {
                        force.Restart();//Restart the timer
                        forced = true;
                    }

                    if (forced)
                    {
                        _logger.InfoFormat("{0}: Server Populate Worker [Waiting]", this.guid);
                    }

                    var signaled = _signalPopulateServers.Wait(_signalWorkerTimeout);
                    if (forced | signaled)
                    {
                        _logger.InfoFormat("{1}: Server Populate Worker [Start] - [{0}]", signaled ? "Signal" : "NoSignal", this.guid);
                    }

                    // Without a domain name a single serverless connection is used, and a new one
                    // is added only when no bound connection remains after errors are cleared.
                    if (string.IsNullOrWhiteSpace(DomainName)) //If there is no domain then there is only 1 connection.
                    {
                        using (var writeable = GetWriteableCollection())
                        {
                            //Remove Any Error Connections
                            RemoveErrorConnections(writeable);
                            if (!HaveValidConnections(writeable))
                            {
                                _logger.InfoFormat("{0}: Populate Domain Servers Auto/Global", this.guid);
                                // A null server makes CreateConnection build a connection without
                                // a fixed host, on port 389 or 3268.
                                var newCon = CreateConnection(null);
                                writeable.Action(cons => { cons.Add(newCon); });
                            }

                            if (this.TryBind(writeable))
                            {
                                _signalServersHaveBeenPopulatedOnce.Set();
                                _signalCollectionUpdated.Set();
                            }
                            else
                            {
                                _logger.InfoFormat("{0}: Server Populate Worker [Try Again]", this.guid);
                                continue;
                            }
                        }
                    }
                    else
                    {
                        List<DomainServerDTO> controllers = null;
                        var cacheUsed = false;
                        try
                        {
                            // DCIP is a comma-separated list; for example "a,b" yields two servers
                            // with IPs "a" and "b" and empty Name and Site, and no discovery is
                            // done.
                            if (DCIP != null) //If there is a DCIP in web.config, connections are created only for those addresses.
                            {
                                controllers = new List<DomainServerDTO>();
                                DCIP.Split(',').ToList().ForEach(IPAddress => { controllers.Add(new DomainServerDTO { Name = string.Empty, IP = IPAddress, Site = string.Empty }); });
                            }
                            else
                            {
                                controllers = GetDomainControllerList();
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            _logger.InfoFormat("{0}: Server Populate Worker [Aborted]", this.guid);
                            break;
                        }
                        catch (Exception e)
                        {
                            // Discovery failed: the cached controllers are used instead. With an
                            // empty cache the rethrow reaches the outer handler, which logs and
                            // sleeps before the next try.
                            if (_domainControllersCache.Count > 0)
                            {
                                _logger.DebugFormat("{1}: Server Populate Worker [Domain Controller Error] Trying To Use Cache [{0}]", e.Message, this.guid);
                                controllers = _domainControllersCache.Values.ToList<DomainServerDTO>();
                                cacheUsed = true;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        // controllers is non-null here, because every path that leaves it null has
                        // already thrown or broken out.
                        _logger.DebugFormat("{1}: GetDomainControllers Returned Count: [{0}]", controllers.Count, this.guid);

                        //Pass in the controllers
                        //Create a connection for as many as needed
                        //Return false if there are not any usable connections.
                        using (var writeable = GetWriteableCollection())
                        {
                            //Remove Any Error Connections
                            RemoveErrorConnections(writeable);

                            //Based the servers that we have available
                            //Add New Connections
                            //Remove Bad Connections
                            MergeServerCollection(writeable, controllers, cacheUsed);

                            // Signals callers only after a connection is bound, so a woken caller
                            // is likely to find one.
                            if (this.TryBind(writeable))
                            {
                                _signalServersHaveBeenPopulatedOnce.Set();
                                _signalCollectionUpdated.Set();
                            }
                            else
                            {
                                _logger.InfoFormat("{0}: Server Populate Worker [Try Again]", this.guid);
                                continue;
                            }
                        }
                    }
                    // Reached only after a successful bind, so a caller's wake-up request is
                    // cleared only once it has been served.
                    _signalPopulateServers.Reset();
                    if (forced | signaled)
                    {
                        _logger.InfoFormat("{0}: Server Populate Worker [End]", this.guid);
                    }
                }
                catch (ThreadAbortException)
                {
                    _logger.InfoFormat("{0}: Server Populate Worker [Aborted]", this.guid);
                    break;
                }
                catch (Exception ex)
                {
                    if (_logger.IsDebugEnabled) _logger.DebugFormat("{2}: Server Populate Worker  [Domain: {0}] - [{1}]", DomainName, ex, this.guid);
                    else _logger.InfoFormat("{2}: Server Populate Worker [Error] [Domain: {0}] - [{1}]", DomainName, ex.Message, this.guid);
                    Thread.Sleep(_waitCoolOffTimeout);
                }
            }
        }

        /// <summary>
        /// Each request method follows the same pattern: GetCurrentConnection takes the first bound
        /// connection under an upgradeable lock and FunctionSafe runs the call with
        /// LdapExceptionHandled as its handler. That handler may throw RetryException after the
        /// pool recovers, and the Monitor is released by the using when the call returns or throws.
        /// </summary>
        public PartialResultsCollection GetPartialResults(IAsyncResult result)
        {
            using (var current = GetCurrentConnection())
            {
                return current.FunctionSafe(
                    con => con.GetPartialResults(result),
                    LdapExceptionHandled);
            }
        }

        public DirectoryResponse EndSendRequest(IAsyncResult result)
        {
            using (var current = GetCurrentConnection())
            {
                return current.FunctionSafe(
                    con => con.EndSendRequest(result),
                    LdapExceptionHandled);
            }
        }

        /// <summary>
        /// AbortExceptionHandled runs first, and the || stops LdapExceptionHandled from running
        /// when the async result is already invalid.
        /// </summary>
        public void Abort(IAsyncResult result)
        {
            using (var current = GetCurrentConnection())
            {
                current.ActionSafe(con => con.Abort(result), (o, e) => AbortExceptionHandled(o, e) || LdapExceptionHandled(o, e));
            }
        }

        public void Unsubscribe(IAsyncResult result)
        {
            using (var current = GetCurrentConnection())
            {
                current.ActionSafe(con => con.Unsubscribe(result), (o, e) => AbortExceptionHandled(o, e) || LdapExceptionHandled(o, e));
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            using (var current = GetCurrentConnection())
            {
                return current.FunctionSafe(
                    con => con.SendRequest(request),
                    LdapExceptionHandled);
            }
        }

        public IAsyncResult BeginSendRequest(DirectoryRequest directoryRequest, TimeSpan timeSpan, PartialResultProcessing partialResultProcessing, AsyncCallback asyncCallback, object o)
        {
            using (var current = GetCurrentConnection())
            {
                return current.FunctionSafe(
                    con => con.BeginSendRequest(directoryRequest, timeSpan, partialResultProcessing, asyncCallback, o),
                    LdapExceptionHandled);
            }
        }

        public IAsyncResult SubscribeForChanges(DirectoryRequest directoryRequest, TimeSpan timeSpan, PartialResultProcessing partialResultProcessing, AsyncCallback asyncCallback, object o)
        {
            using (var current = GetCurrentConnection())
            {
                return current.FunctionSafe(
                    con => con.Subscribe(directoryRequest, timeSpan, partialResultProcessing, asyncCallback, o),
                    LdapExceptionHandled);
            }
        }

        /// <summary>
        /// Used to build DirectoryEntry paths; gives "NULL" when no connection becomes valid in
        /// time or the connection reports null, after GetCurrentConnection may have waited up to
        /// WaitForConnectionsTimeout.
        /// </summary>
        public string ToUriAuthority()
        {
            try
            {
                using (var current = GetCurrentConnection())
                {
                    return current.FunctionSafe(
                        con => con.ToUriAuthority()) ?? "NULL";
                }
            }
            catch (NoValidLdapConnection)
            {
                return "NULL";
            }
        }

        /// <summary>
        /// True only when at least one connection in the pool is bound; the Count check also makes
        /// an empty pool false.
        /// </summary>
        private bool HaveValidConnections(Monitor<List<AldanexLdapConnection>> readable)
        {
            return readable.Function(cons => cons.Count > 0 && cons.Exists(con => con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.BOUND));
        }

        /// <summary>
        /// Exits every upgradeable read lock this thread holds so the worker can take the write
        /// lock while the caller waits. It returns how many were released, so the same number can
        /// be re-entered afterwards. For example, a count of 2 means two exits now and two enters
        /// later.
        /// </summary>
        private int ReleaseAllUpgradeReadLocks()
        {
            var count = readWriteLock.RecursiveUpgradeCount;
            for (var i = 0; i < count; ++i)
            {
                readWriteLock.ExitUpgradeableReadLock();
            }
            return count;
        }

        private void AcquireUpgradeReadLocks(int count)
        {
            for (var i = 0; i < count; ++i)
            {
                readWriteLock.EnterUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Wakes the worker and waits for it with no locks held. Before the first population it
        /// waits up to timeout on _signalServersHaveBeenPopulatedOnce; afterwards it waits up to
        /// _signalWorkerTimeout on the auto-reset event and ignores timeout. With that event,
        /// concurrent callers are released one per successful pass. The return value says whether a
        /// signal came, not that a connection is bound now.
        /// </summary>
        private bool WaitForValidConnection(int timeout)
        {
            _logger.DebugFormat("{0}: WaitForValidConnection [Start]", this.guid);
            var count = ReleaseAllUpgradeReadLocks();
            _logger.DebugFormat("{0}: WaitForValidConnection [Released Locks]", this.guid);
            // Discards a signal left from an earlier pass that no caller was waiting for.
            _signalCollectionUpdated.Reset();
            this._signalPopulateServers.Set();
            _logger.DebugFormat("{0}: WaitForValidConnection [Signaled Worker]", this.guid);

            var signaled = _signalServersHaveBeenPopulatedOnce.IsSet
                ? _signalCollectionUpdated.WaitOne(_signalWorkerTimeout)
                : _signalServersHaveBeenPopulatedOnce.Wait(timeout);
            _logger.DebugFormat("{0}: WaitForValidConnection [Timeout]", this.guid);
            // The locks are re-entered whatever the outcome, so the caller's Monitors release the
            // same count they took.
            AcquireUpgradeReadLocks(count);
            _logger.DebugFormat("{0}: WaitForValidConnection [Acquired Read Locks]", this.guid);
            return signaled;
        }

        /// <summary>
        /// The authority comes from the current connection, so this may block while the pool
        /// recovers; without any connection the path holds "NULL" as its host.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry(string target)
        {
            var path = string.Format("LDAP://{0}/{1}", ToUriAuthority(), target);
            _logger.InfoFormat("{1}: Generating DirectoryEntry [{0}]", path, this.guid);
            return new DirectoryEntry(path);
        }

        public DirectoryEntry GetDirectoryEntry(string target, string user, string password)
        {
            var path = string.Format("LDAP://{0}/{1}", ToUriAuthority(), target);
            // Only the user name is logged; the password is masked.
            _logger.InfoFormat("{2}: Generating DirectoryEntry [{0}] as [{1}:**********]", path, user, this.guid);
            return new DirectoryEntry(path, user, password);
        }

        /// <summary>
        /// Returns a Monitor whose getter picks the first bound connection when the Monitor
        /// evaluates it, not at this point. With no bound connection after waiting, it optionally
        /// refreshes the domain controller locator and then throws NoValidLdapConnection.
        /// </summary>
        private Monitor<AldanexLdapConnection> GetCurrentConnection()
        {
            using (var readable = GetReadableCollection())
            {
                if (HaveValidConnections(readable) || WaitForValidConnection(WaitForConnectionsTimeout))
                {
                    return new Monitor<AldanexLdapConnection>(readWriteLock,
                        () => _connections.FirstOrDefault(con => con.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.BOUND),
                        Monitor<AldanexLdapConnection>.Mode.UPGRADE);
                }
            }
			// Fix for the cached DC issue in .Net builtin DC cache: if there are no valid connections , when must clean .Net built-in DC cache
			// to ensure the .net builtin DC Locator and Rediscover the TCP/IP addresses for all DCs in the domain
			// Passing LocatorOptions.ForceRediscovery to FindDomainController () will delete ALL the domain information and rediscover all
			// domain controllers and globalC:
			// There are two variables to control the default behaviour since delete & rediscover everything also means performance
			// hit: 
			// 	ClearCacheOnBadConnection (for now, default is false to reserve the server's previous behavior)
			// 	DCLocatorOptions: for now defaults to LocatorOptions.ForceRediscovery
			// 	WaiteForconnectionsTimeout: for now, default is 20000 for waiting for domain controller rediscover, otherwise throws NoValidLdapConnection exception
			try
			{
				// Reached only after waiting failed; any error here is logged at Debug and the
				// exception below is still thrown.
				if (ClearCacheOnBadConnection && string.IsNullOrEmpty(this.DCIP))
				{
				  using (Domain Domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, this.DomainName)))
				  {
					  Domain.FindDomainController(DCLocatorOptions);
					  _logger.DebugFormat("{1}: Reset .Net built-in DC cache for domain {0}", this.DomainName, this.guid);
				  }
				}
			}
			catch (Exception earlier)
			{
				_logger.DebugFormat("{2}: Failed to reset .Net built-in DC cache for domain {0}: {1}", this.DomainName, earlier.Message, this.guid);
			}
            throw new NoValidLdapConnection("Unable to create a valid connection");
        }

        /// <summary>
        /// Write mode, used only by the worker while it rebuilds the pool.
        /// </summary>
        private Monitor<List<AldanexLdapConnection>> GetWriteableCollection()
        {
            return new Monitor<List<AldanexLdapConnection>>(readWriteLock, () => _connections, Monitor<List<AldanexLdapConnection>>.Mode.WRITE);
        }

        /// <summary>
        /// Upgrade mode, so a reader can move to writing and so WaitForValidConnection can count
        /// and release these locks.
        /// </summary>
        private Monitor<List<AldanexLdapConnection>> GetReadableCollection()
        {
            return new Monitor<List<AldanexLdapConnection>>(readWriteLock, () => _connections, Monitor<List<AldanexLdapConnection>>.Mode.UPGRADE);
        }

        /// <summary>
        /// Only an ArgumentException with exactly this message, ignoring case, counts as handled;
        /// any other exception is passed on to LdapExceptionHandled.
        /// </summary>
        private bool AbortExceptionHandled(AldanexLdapConnection connection, Exception e)
        {
            if (e is ArgumentException)
            {
                var converted = e as ArgumentException;
                if (converted.Message.Equals("The async result is invalid.", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Sorts failures into recoverable and fatal. A down server, or an Unavailable result,
        /// marks the connection ERROR, waits for the worker and throws RetryException if it reports
        /// a recovery. Bad credentials throw DirectoryInvalidCredentialException. Other LDAP errors
        /// wait and may retry without marking the connection. Returning false leaves the exception
        /// unhandled.
        /// </summary>
        private bool LdapExceptionHandled(AldanexLdapConnection connection, Exception e)
        {
            _logger.DebugFormat("{2}: Exception: [{1}] for Ldap Connection: [{0}]", connection, e.GetType(), this.guid);
            //https://msdn.microsoft.com/en-us/library/system.directoryservices.protocols.ldaperror(v=vs.110).aspx
            //https://msdn.microsoft.com/en-us/library/system.directoryservices.protocols.ldapexception(v=vs.110).aspx
            LdapException ldapException;
            DirectoryOperationException directoryOperationException;
            if ((ldapException = e as LdapException) != null)
            {
                var converted = ldapException.ToWin32Exception();
                if (ldapException.IsError(LdapError.ServerDown))
                {
                    connection.SetError();
                    if (WaitForValidConnection(WaitForConnectionsTimeout))
                        throw new RetryException("Recovered LDAP Connection");
                    return false;
                }
                if (ldapException.IsError(LdapError.InvalidCredentials))
                {
                    // The user name comes from the connection's credential read through
                    // reflection, falling back to the current Windows identity.
                    throw new DirectoryInvalidCredentialException(
                        string.Format("Unable to connect to directory server [{0}] because the service credentials for user [{1}] are not valid.",
                            connection.ToUriAuthority(),
                            GetUserNameFromNetworkCredential(VoidWarrantyGetCredential(connection))),
                        ldapException);
                }
                // Other LDAP errors also wait for the worker, but the connection keeps its state,
                // so a retry may land on the same connection.
                if (WaitForValidConnection(WaitForConnectionsTimeout))
                    throw new RetryException("Recovered LDAP Connection");
                return false;
            }
            if ((directoryOperationException = e as DirectoryOperationException) != null)
            {
                // Only these two result codes are treated as a lost server; any other directory
                // result is returned unhandled.
                if (directoryOperationException.Response.ResultCode == ResultCode.Unavailable || directoryOperationException.Response.ResultCode == ResultCode.UnavailableCriticalExtension)
                {
                    _logger.DebugFormat("{2}: Details [{0}] - [{1}]", e.GetType(), Enum.GetName(directoryOperationException.Response.ResultCode.GetType(), directoryOperationException.Response.ResultCode), this.guid);
                    connection.SetError();
                    if (WaitForValidConnection(WaitForConnectionsTimeout))
                        throw new RetryException("Recovered LDAP Connection");
                    return false;
                }
            }
            _logger.DebugFormat("{0}: Exception was NOT Handled by Ldap Exception Handler: {1}", this.guid, e);
            return false;
        }

        /// <summary>
        /// Any failure, including having no valid connection, yields false rather than an
        /// exception.
        /// </summary>
        public bool IsCurrentConnectionUsedForSubscription
        {
            get
            {
                try
                {
                    using (var current = GetCurrentConnection())
                    {
                        return current.Function(c => c.IsUsedForSubscription);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Throws NoValidLdapConnection when no connection becomes bound in time.
        /// </summary>
        public DomainServerDTO CurrentDirectoryServer
        {
            get
            {
                using (var current = GetCurrentConnection())
                {
                    return current.Function(c => c.DomainServer);
                }
            }
        }

        /// <summary>
        /// libldap has no DC locator, Negotiate credentials or several session options; off Windows
        /// the found server, the Kerberos ticket cache and libldap's defaults take their place.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// A global catalog requirement, a null server or a missing IP gives a connection without a
        /// fixed address: port 3268 for the global catalog, 389 otherwise. On Windows the locator
        /// then picks the host using LocatorFlag; elsewhere the server's name is used. For example,
        /// with GCRequired set, a server with an IP still gets a port 3268 connection. Otherwise
        /// the host is the DNS name or the IP, as UseServerDnsName says.
        /// </summary>
        private AldanexLdapConnection CreateConnection(DomainServerDTO server)
        {
            AldanexLdapConnection conn = null;
            var isGlobal = (this._config.LocatorFlags & LocatorFlags.GCRequired) == LocatorFlags.GCRequired;
            if (isGlobal || server == null || string.IsNullOrWhiteSpace(server.IP))
            {
                var port = isGlobal ? 3268 : 389;
                _logger.DebugFormat("{0}: Creating Ldap Connection with port: [{1}]. IsGlobalCatalog: [{2}]", this.guid, port, isGlobal);
                conn = new AldanexLdapConnection(new LdapDirectoryIdentifier(IsWindows || server == null ? null : server.Name, port));
                if (IsWindows)
                conn.SessionOptions.LocatorFlag = this._config.LocatorFlags;
            }
            else
            {
                var ip = this._config.UseServerDnsName ? server.Name : server.IP;
                _logger.DebugFormat("{0}: Creating Ldap Connection to Server: [{1}]", this.guid, ip);
                conn = new AldanexLdapConnection(new LdapDirectoryIdentifier(ip));
            }
            if (IsWindows)
            conn.Credential = this._config.Credential;
            // libldap chases all referrals or none; off Windows a partial choice means none.
            conn.SessionOptions.ReferralChasing = IsWindows || this._config.ReferralChasing == ReferralChasingOptions.All ? this._config.ReferralChasing : ReferralChasingOptions.None;
            // AutoBind lets the connection bind itself on its first request; TryBind still binds
            // it explicitly before it counts as bound.
            conn.AutoBind = true;
            conn.AuthType = AuthType.Negotiate;
            conn.SessionOptions.ProtocolVersion = 3;
            if (IsWindows)
            {
            conn.SessionOptions.AutoReconnect = true;
            conn.SessionOptions.RootDseCache = true;
            conn.SessionOptions.TcpKeepAlive = true;
            conn.SessionOptions.Signing = true;
            conn.SessionOptions.Sealing = true;
            }
            // The connection remembers its server so MergeServerCollection can match it against
            // later discovery results; it stays null for the serverless case.
            conn.Timeout = this._config.ConnectionTimeout;
            conn.DomainServer = server;
            _logger.DebugFormat("{1}: Created Ldap Connection: [{0}]", conn.ID, this.guid);
            return conn;
        }

        /// <summary>
        /// Reads the credential through reflection on a non-public instance method, because
        /// LdapConnection exposes Credential only as a setter; a result that is not a
        /// NetworkCredential comes back as null.
        /// </summary>
        private static System.Net.NetworkCredential VoidWarrantyGetCredential(System.DirectoryServices.Protocols.LdapConnection ofThis)
        {
            return typeof(System.DirectoryServices.Protocols.LdapConnection)
                    .GetMethod("GetCredential", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod)
                    .Invoke(ofThis, null) as System.Net.NetworkCredential;
        }

        /// <summary>
        /// Gives "Domain\User" when a domain is set, the bare user name when it is not, and the
        /// current Windows identity's name when the credential or its user name is missing; for
        /// example Domain "CORP" and UserName "svc" give "CORP\svc".
        /// </summary>
        private static string GetUserNameFromNetworkCredential(System.Net.NetworkCredential credential)
        {
            if (credential != null && string.IsNullOrEmpty(credential.UserName) == false)
            {
                if (string.IsNullOrEmpty(credential.Domain))
                {
                    return credential.UserName;
                }
                return string.Format("{0}\\{1}", credential.Domain, credential.UserName);
            }
            return WindowsIdentity.GetCurrent().Name;
        }

        #region IDisposable & Finalizer

        /// <summary>
        /// Thrown out of the request methods after the worker reports a recovered pool, so the
        /// caller can reissue the request on the new connection.
        /// </summary>
        public class RetryException : Exception
        {
            public RetryException() { }
            public RetryException(string message) : base(message) { }
            public RetryException(string message, Exception inner) : base(message, inner) { }
        }
        /// <summary>
        /// Thrown by GetCurrentConnection when no bound connection appears within the wait.
        /// </summary>
        public class NoValidLdapConnection : Exception
        {
            public NoValidLdapConnection() { }
            public NoValidLdapConnection(string message) : base(message) { }
            public NoValidLdapConnection(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// The explicit path stops the worker before the connections are disposed; the finalizer
        /// path skips that and only disposes connections. The isAlreadyDisposed flag makes repeated
        /// calls do nothing.
        /// </summary>
        public void Dispose(bool explicitCall)
        {
            if (!isAlreadyDisposed)
            {
                _logger.DebugFormat("{0}: Disposing LdapConnectionManager", this.guid);

                if (explicitCall)
                {
                    _logger.DebugFormat("{0}: Explicitly removing all managed resources", this.guid);
                    try
                    {
                        _isServerWorkerCanceled = true;
                        // An abort raises ThreadAbortException in the worker, which its loop
                        // catches and answers with break; where aborting is unsupported, the flag
                        // ends the loop at its next check, after up to _signalWorkerTimeout of
                        // waiting.
                        _serverWorkerThread.Abort();
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // .NET cannot abort threads; the worker leaves its loop on the cancel flag.
                    }
                    finally
                    {
                        _serverWorkerThread = null;
                    }

                    _logger.DebugFormat("{0}: Explicitly removed all managed resources", this.guid);
                }

                // Runs on both the explicit and finalizer paths, so each pooled connection is
                // disposed either way.
                if (_connections != null) _connections.ForEach(con => con.Dispose());

                _logger.DebugFormat("{0}: Disposed LdapConnectionManager", this.guid);
            }
            isAlreadyDisposed = true;
        }

        public void Dispose()
        {
            // Suppressing finalization after an explicit dispose stops the finalizer from
            // repeating this work.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called; it leaves the worker thread alone and disposes
        /// the pooled connections.
        /// </summary>
        ~LdapConnectionManager()
        {
            _logger.DebugFormat("{0}: Destructing LdapConnectionManager", this.guid);
            Dispose(false);
            _logger.DebugFormat("{0}: Destructed LdapConnectionManager", this.guid);
        }

        private bool isAlreadyDisposed = false;

        #endregion IDisposable
    }
}
