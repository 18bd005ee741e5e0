/*
 * Hosts ServiceStack services on an HttpListener while capping how many requests run at once.
 * Start validates the prefixes, creates the semaphore and listener, refuses to start when any
 * prefix's port already has an active TCP listener, and arms the first asynchronous accept. Each
 * AcceptRequest callback ends one accept and arms the next at once, then waits on the shared
 * semaphore. A request that gets a slot is numbered, logged and passed to ProcessRequest; one that
 * times out gets a 503. ProcessRequest wraps the context for ServiceStack, attaches the Windows
 * principal and dispatches to the matched handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Funq;
using ServiceStack.Logging;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Extensions;
using ServiceStack.WebHost.Endpoints.Support;
using ServiceStack.ServiceInterface;

namespace AldaNex.Enterprise.Web
{
    public class ThrottledHttpListenerAppHost : AppHostHttpListenerBase
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ThrottledHttpListenerAppHost));

        /// <summary>
        /// Counts requests that obtained a throttle slot since start or the last ResetRequestCount;
        /// requests rejected as busy are not counted. It is read volatilely because AcceptRequest
        /// increments it on other threads.
        /// </summary>
        public int TotalRequestCount
        {
            get
            {
                return Thread.VolatileRead(ref _requestCount);
            }
        }

        private int _maxConcurrentRequests = 100;
        /// <summary>
        /// Size of the throttle semaphore. It is read only when Start first creates the listener,
        /// so changing it after that has no effect.
        /// </summary>
        public int MaxConcurrentRequests
        {
            get
            {
                return _maxConcurrentRequests;
            }
            set
            {
                _maxConcurrentRequests = value;
            }
        }

        /// <summary>
        /// Shared by all AcceptRequest callbacks; each successful WaitOne is paired with one
        /// Release in AcceptRequest's finally block.
        /// </summary>
        private Semaphore _requestThrottle;
        /// <summary>
        /// How long a request waits for a free slot before it is rejected with 503: five seconds,
        /// unless the constructor that takes a timeout sets another value.
        /// </summary>
        private TimeSpan _semaphoreTimeout = new TimeSpan(0, 0, 5);
        private int _requestCount = 0;

        /// <summary>
        /// Read by GetAuthenticationScheme to choose the scheme offered to clients.
        /// </summary>
        private bool _UseKerberosUnderSSO = false;

        public ThrottledHttpListenerAppHost()
            : base()
        {
        }

        public ThrottledHttpListenerAppHost(string serviceName, bool UseKerberosUnderSSO, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices)
        {
            _UseKerberosUnderSSO = UseKerberosUnderSSO;
        }

        public ThrottledHttpListenerAppHost(string serviceName, bool UseKerberosUnderSSO, TimeSpan SemaphoreTimeout, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices)
        {
            _UseKerberosUnderSSO = UseKerberosUnderSSO;
            _semaphoreTimeout = SemaphoreTimeout;
        }

        public ThrottledHttpListenerAppHost(string serviceName, string handlerPath, bool UseKerberosUnderSSO, params Assembly[] assembliesWithServices) :
            base(serviceName, assembliesWithServices)
        {
            _UseKerberosUnderSSO = UseKerberosUnderSSO;
        }

        /// <summary>
        /// Callback for HttpListener.BeginGetContext. It handles one accepted request and first
        /// re-arms the listener, so the next request can be accepted while this one is processed.
        /// </summary>
        private void AcceptRequest(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                return;
            }

            //Get out the HttpListener from async result. Return if the Listener is no longer Listening
            var listener = asyncResult.AsyncState as HttpListener;
            // A stopped listener means the host is shutting down; returning without re-arming ends
            // the accept loop.
            if (listener == null || !listener.IsListening)
            {
                return;
            }

            HttpListenerContext context = null;

            try
            {
                try
                {
                    context = listener.EndGetContext(asyncResult);
                }
                catch(Exception exContext)
                {
                    // EndGetContext failed, so there is no context to serve. The code tries once
                    // to re-arm the accept loop so that later requests are still received, then
                    // drops this one.
                    _logger.WarnFormat("EndGetContext exception.  - (ignore attempt) -  [{0}]", exContext.Message);

                    //
                    //  First Attempt to recover here
                    //
                    try
                    {
                        listener.BeginGetContext(new AsyncCallback(AcceptRequest), listener);

                        _logger.Info("BeginGetContext Success");
                    }
                    catch(Exception exBeginGetContext)
                    {
                        _logger.WarnFormat("exBeginGetContext exception.  - (ignore attempt) -  [{0}]", exBeginGetContext.Message);
                    }

                    return;
                }

                // fire off the next listener to handle another request at the same time
                listener.BeginGetContext(new AsyncCallback(AcceptRequest), listener);

                _logger.Info("BeginGetContext Success");
            }
            catch (HttpListenerException ex)
            {
                // Only the re-arm call can reach these handlers, because EndGetContext failures
                // are caught above. The code logs this error code as an abort requested by the
                // application, at info level; other listener errors are logged as warnings.
                if (ex.ErrorCode == -2147023901)
                {
                    _logger.InfoFormat("HttpListener on {0} has been aborted due to an application request", this.Listener.Prefixes.Aggregate((a, b) => a + ", " + b));
                    return;
                }

                _logger.Warn(String.Format("Unable to receive HttpRequest due to error '{0}'", ex.Message), ex);
                return;
            }
            
            catch (Exception ex)
            {
                _logger.Warn(String.Format("Unable to receive HttpRequest due to error '{0}'", ex.Message), ex);
                return;
            }

            // Blocks for up to _semaphoreTimeout waiting for a slot. Example: with
            // MaxConcurrentRequests at 100 and 100 requests in flight, the 101st waits up to 5
            // seconds. If none finishes in that time, it is logged, answered with 503 and closed,
            // and nothing is released because no slot was taken.
            if (!_requestThrottle.WaitOne(_semaphoreTimeout))
            {
                try
                {
                    // _requestCount here is the last number handed out, not a number for this
                    // request, since rejected requests are never numbered.
                    _logger.WarnFormat(
                        "Unable to process HttpRequest #{0} (Server Too Busy) => [{1} {2}] from [{3}] to [{4}] as user [{5}] ",
                            _requestCount,
                            SafeGetStringFrom(() => context.Request.HttpMethod, "ERROR"),
                            SafeGetStringFrom(() => context.Request.RawUrl, "ERROR"),
                            SafeGetStringFrom(() => context.Request.RemoteEndPoint, "ERROR"),
                            SafeGetStringFrom(() => context.Request.LocalEndPoint, "ERROR"),
                            SafeGetStringFrom(() => (context.User != null && context.User.Identity != null ? context.User.Identity.Name : String.Empty), "ERROR"));

                    HandleTooBusyError(context);

                    context.Response.Close();
                }
                catch
                {
                    // be quiet
                }

                return;
            }

            
            // After a reset, numbering starts again at 1. The counter is shared by concurrent
            // callbacks, so it is incremented atomically.
            var requestNumber = Interlocked.Increment(ref _requestCount);

            try
            {
                // These values are read once, before processing, so the completion log can reuse
                // them. Each one falls back to "ERROR" if reading the property throws.
                var httpMethod      = SafeGetStringFrom(() => context.Request.HttpMethod, "ERROR");
                var rawUrl          = SafeGetStringFrom(() => context.Request.RawUrl, "ERROR");
                var localEndPoint   = SafeGetStringFrom(() => context.Request.LocalEndPoint, "ERROR");
                var remoteEndPoint  = SafeGetStringFrom(() => context.Request.RemoteEndPoint, "ERROR");
                var userName        = SafeGetStringFrom(() => (context.User != null && context.User.Identity != null ? context.User.Identity.Name : String.Empty), "ERROR");

                _logger.DebugFormat("HttpRequest #{0} => [{1} {2}] from [{3}] to [{4}] as user [{5}] ",
                    requestNumber, httpMethod, rawUrl, localEndPoint, remoteEndPoint, userName);

                RaiseReceiveWebRequest(context);

                try
                {
                    ProcessRequest(context);

                    // Each response property read is guarded, so a read that fails after
                    // processing only shows "ERROR" in the log.
                    _logger.DebugFormat("HttpRequest #{0} <= [{1} - {2} ({3})] from [{4}] to [{5}] for user [{6}] ",
                        requestNumber,
                        SafeGetStringFrom(() => context.Response.StatusCode, "ERROR"),
                        SafeGetStringFrom(() => context.Response.StatusDescription, "ERROR"),
                        SafeGetStringFrom(() => context.Response.ContentType, "ERROR"),
                        localEndPoint,
                        remoteEndPoint,
                        userName);
                }
                catch (Exception ex)
                {
                    // Exceptions rethrown by ProcessRequest end up here and are answered with 500,
                    // including NotImplementedException when no handler matched. Failures while
                    // writing that reply are swallowed, so the finally block still releases the
                    // slot.
                    _logger.Error(String.Format("Unable to process HttpRequest #{0} => [{1} {2}] for user [{3}] due to error '{4}'", requestNumber, httpMethod, rawUrl, userName, ex.Message), ex);

                    try
                    {
                        HandleServerError(context);

                        context.Response.Close();
                    }
                    catch
                    {
                        // be quiet
                    }
                }
            }
            finally
            {
               // Runs for every request that acquired a slot, whatever happened during processing,
               // so a failed request still gives its slot back.
               _requestThrottle.Release();
            }
        }

        /// <summary>
        /// Evaluates the getter and returns its ToString(). A null getter keeps the default. A
        /// getter that throws, or one that returns null (so that ToString throws), is logged at
        /// info level and also yields the default.
        /// </summary>
        private string SafeGetStringFrom(Func<object> getObject, string defaultValue)
        {
            try
            {
                if (getObject != null)
                {
                    var localObject = getObject();
                    defaultValue    = localObject.ToString();
                }

            } 
            catch (Exception ex)
            {
                _logger.Info(String.Format("SafeGetString Error -- [{0}]", ex.Message), ex);
            }

            return defaultValue;
        }

        private Uri UriFromPrefix(string prefix)
        {
            try
            {
                return prefix.Contains("*:") ? new Uri(prefix.Replace("*:", "0.0.0.0:")) : new Uri(prefix);
            }
            catch
            {
            }
            
            return null;
        }

        /// <summary>
        /// True when any active TCP listener on this machine uses the port, on any local address.
        /// Only listeners are checked, not established connections.
        /// </summary>
        public static bool PortInUse(int port)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            return ipEndPoints.FirstOrDefault(f => f.Port == port) != null;
        }
        
        public override void Start(string urlBase)
        {
            // Sends a single base URL through the params overload, so both entry points share the
            // same validation.
            Start(new string[] { urlBase });
        }

        public override void Configure(Container container)
        {
        }

        /// <summary>
        /// Wraps the listener request and response in ServiceStack types and runs the handler the
        /// factory picks for the request.
        /// </summary>
        protected override void ProcessRequest(HttpListenerContext context)
        {
            // An empty raw URL is ignored, and the response is neither written nor closed.
            if (String.IsNullOrEmpty(context.Request.RawUrl))
            {
                return;
            }

            var operationName   = context.Request.GetOperationName();
            var httpReq         = new HttpListenerRequestWrapper(operationName, context.Request);
            // Stores the listener's authenticated user in the request Items, so services can read
            // it back with GetPrincipal.
            httpReq.SetPrincipal(context.User);

            var httpRes         = new HttpListenerResponseWrapper(context.Response);
            var handler         = ServiceStackHttpHandlerFactory.GetHandler(httpReq);
            var serviceStackHandler = handler as IServiceStackHttpHandler;

            if (serviceStackHandler != null)
            {
                var restHandler = serviceStackHandler as RestHandler;
                
                if (restHandler != null)
                {
                    // For REST routes, the operation name becomes the request DTO type name of the
                    // matched route, replacing the name derived from the URL.
                    httpReq.OperationName = operationName = restHandler.RestPath.RequestType.Name;
                }

                try
                {
                    serviceStackHandler.ProcessRequest(httpReq, httpRes, operationName);                    
                }
                catch (HttpListenerException ex)
                {
                    // The code logs this error code as the client closing the connection, at debug
                    // level. Other listener errors are logged as warnings. Both kinds are
                    // swallowed here.
                    if (ex.ErrorCode == 1229)
                    {
                        _logger.Debug("The connection was already closed because the other end of the connection terminated the connection", ex);
                    }
                    else
                    {
                        _logger.Warn(ex.Message, ex);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is rethrown, so AcceptRequest answers it with 500.
                    _logger.Error(ex.Message, ex);

                    throw (ex);
                }
                finally
                {
                    try
                    {
                        // Closes the response unless the handler already did; a failure here is
                        // only logged at debug level.
                        if (!httpRes.IsClosed)
                            Close(context.Response);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex.Message, ex);
                    }
                }

                return;
            }

            // Reached when the factory's handler is not a ServiceStack handler; AcceptRequest
            // turns this exception into a 500.
            throw new NotImplementedException("Cannot execute handler: " + handler + " at PathInfo: " + httpReq.PathInfo);
        }

        /// <summary>
        /// Flushes the output stream before closing it, then closes the response itself.
        /// </summary>
        private static void Close(HttpListenerResponse response)
        {
            response.OutputStream.Flush();
            response.OutputStream.Close();
            response.Close();
        }

        /// <summary>
        /// HttpListener calls this selector for each incoming request. The Kerberos flag selects
        /// integrated Windows authentication; otherwise only NTLM is offered. It is virtual, so a
        /// subclass can vary the scheme per request.
        /// </summary>
        protected virtual AuthenticationSchemes GetAuthenticationScheme(HttpListenerRequest request)
        {
            if (_UseKerberosUnderSSO)
            {
                return AuthenticationSchemes.IntegratedWindowsAuthentication;
            }
            else
            {
                return AuthenticationSchemes.Ntlm;
            }
        }

        /// <summary>
        /// Only sets the status; AcceptRequest closes the response afterwards.
        /// </summary>
        protected virtual void HandleTooBusyError(HttpListenerContext context)
        {
            context.Response.StatusCode         = 503;
            context.Response.StatusDescription  = "Service Unavailable";
        }

        /// <summary>
        /// Only sets the status; the caller in AcceptRequest closes the response.
        /// </summary>
        protected virtual void HandleServerError(HttpListenerContext context)
        {
            context.Response.StatusCode         = 500;
            context.Response.StatusDescription  = "Internal Server Error";
        }

        /// <summary>
        /// A null array throws, empty entries are dropped, and a list with no non-empty entry
        /// throws. If the host has already started, the call returns without adding any prefixes.
        /// </summary>
        public void Start(params string[] prefixes)
        {
            if (prefixes == null)
            {
                throw new ArgumentNullException("prefixes");
            }

            prefixes = prefixes.Where(p => !String.IsNullOrEmpty(p)).ToArray();

            if (prefixes.Length < 1)
            {
                throw new ArgumentException("At least one listener prefix is required", "prefixes");
            }

            if (IsStarted)
            {
                return;
            }

            // The semaphore and listener are created together, only on the first start, which is
            // the only time MaxConcurrentRequests is read.
            if (Listener == null)
            {
                _requestThrottle                            = new Semaphore(MaxConcurrentRequests, MaxConcurrentRequests);

                Listener                                    = new HttpListener();
                Listener.AuthenticationSchemeSelectorDelegate = GetAuthenticationScheme;
            }

            foreach (var p in prefixes)
            {
                Listener.Prefixes.Add(p);
            }
                    
            try
            {
                _logger.InfoFormat("Starting HttpListener on {0}...", this.Listener.Prefixes.Aggregate((a, b) => a + ", " + b));

                var anyPortInUse = Listener.Prefixes.Select(x => new { x, u = UriFromPrefix(x)}).Where(a => a.u != null)
                                        .Select(a => PortInUse(a.u.Port)).Any(b => b);

                if (anyPortInUse)
                {
                    throw new ArgumentException("Port already in use.");
                }

                Listener.Start();
            }
            catch (Exception ex)
            {
                // Logs the prefixes passed in, then rethrows, which leaves IsStarted false.
                _logger.Error(String.Format("Unable to start HttpListener on {0} due to error '{1}'", prefixes.Aggregate((a, b) => a + ", " + b), ex.Message), ex);
                throw;
            }

            IsStarted = true;

            // Arms the first accept; from then on, AcceptRequest re-arms itself for each request.
            Listener.BeginGetContext(new AsyncCallback(AcceptRequest), Listener);
        }

        public void ResetRequestCount()
        {
            // Resets numbering atomically; the next request that gets a slot is numbered 1.
            Interlocked.Exchange(ref _requestCount, 0);
        }

        protected override void Dispose(bool disposing)
        {
            // Closes the semaphore created by Start, if there is one, before deferring to the base
            // class.
            if (disposing && _requestThrottle != null)
            {
                _requestThrottle.Close();
            }

            base.Dispose(disposing);
        }
    }
}
