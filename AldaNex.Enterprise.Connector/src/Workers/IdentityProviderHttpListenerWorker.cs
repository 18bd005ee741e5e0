/*
 * Wraps an IdentityProviderAppHost, built from the identity provider and directory configuration,
 * as a worker that the host can initialize, start, stop and dispose. The state moves from
 * Uninitialized to Initialized, then Running and Stopped. Start initializes on demand, so a
 * separate Initialize call is optional. Pause and Resume are not supported and throw. Directory
 * services are added to the app host through AddDirectory and cleared from it on Dispose.
 */
using System;
using System.Diagnostics;
using log4net;
using AldaNex.Enterprise.Connector.Hosts;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Hosting;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.Logging;
using ServiceStack.Logging.Log4Net;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Connector.Workers
{
    public class IdentityProviderHttpListenerWorker : IWorker
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(IdentityProviderHttpListenerWorker));

        private readonly IdentityProviderAppHost _appHost;
        private readonly IConnectorEventService _eventService;


        /// <summary>
        /// Volatile, so a state written by the thread that starts or stops the worker is seen by
        /// other threads reading Status.
        /// </summary>
        private volatile WorkerState _state;
        public DateTime LastTimeExeucted { get; set; }

        static IdentityProviderHttpListenerWorker()
        {
            // Runs once, before the type is first used, and routes ServiceStack's own logging into
            // log4net.
            ServiceStack.Logging.LogManager.LogFactory = new Log4NetFactory(false);
        }

        public IdentityProviderHttpListenerWorker(IdentityProviderConfiguration idpConfig, DirectoryServiceConfiguration directoryConfig, IConnectorEventService eventService)
        {
            if (idpConfig == null) { throw new ArgumentNullException("idpConfig"); }
            if (directoryConfig == null) { throw new ArgumentNullException("directoryConfig"); }
            if (eventService == null) { throw new ArgumentNullException("eventService"); }

            _eventService = eventService;
            _appHost = new IdentityProviderAppHost(idpConfig, directoryConfig, eventService);
            _state = WorkerState.Uninitialized;

            // When Kerberos is enabled under SSO, an HTTP service principal name for this machine
            // is registered during construction if it is absent. The boolean result of setspn is
            // not used here.
            if (idpConfig.UseKerberosUnderSSO)
            {
                AldaNex.Enterprise.Connector.Workers.SPN.setspn();
            }
        }

        public WorkerType Workertype
        {
            get { return WorkerType.IdentityProviderListener; }
        }

        public string Name
        {
            get { return "IdentityProviderHttpListener"; }
        }

        public bool CanPauseAndResume
        {
            get { return false; }
        }

        public WorkerState Status
        {
            get { return _state; }
        }

        public void Initialize()
        {
            // Relies on the WorkerState ordering: only states below Initialized call Init, so
            // repeated calls initialize the app host once.
            if (_state < WorkerState.Initialized)
            {
                _appHost.Init();

                _state = WorkerState.Initialized;
            }
        }

        public void Start()
        {
            // Recorded on every call, including the early return when the worker is already
            // running.
            LastTimeExeucted = DateTime.Now;

            if (_state == WorkerState.Running)
            {
                return;
            }

            if (_state < WorkerState.Initialized)
            {
                Initialize();
                if (_state != WorkerState.Initialized)
                {
                    throw new InvalidOperationException(string.Format("Unable to start worker [{0}] because the worker is not initialized", this.Name));
                }
            }

            _logger.DebugFormat("Worker [{0}] State => {1}", this.Name, _state);
            // Only Initialized or Stopped lead to a start; any other state reaching this point
            // returns without starting.
            if ((_state == WorkerState.Initialized) || (_state == WorkerState.Stopped))
            {
                _logger.InfoFormat("Starting worker [{0}] ...", this.Name);
                _appHost.Start();
                _state = WorkerState.Running;
            }
        }

        public void Stop(int millisecondsTimeout)
        {
            _logger.DebugFormat("Worker [{0}] State => {1}", this.Name, _state);
            // Stopping a worker that is not running only logs at debug level.
            if (_state != WorkerState.Running)
            {
                _logger.DebugFormat("Unable to stop worker [{0}] because the worker in not running.", this.Name, _state);
                return;
            }

            _logger.InfoFormat("Stopping worker [{0}] with timeout of {1} ms...", this.Name, millisecondsTimeout);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                _appHost.Stop();
                
            }
            finally
            {
                // The state becomes Stopped even if the app host throws. The exception then
                // propagates, and the success message below is not logged.
                _state = WorkerState.Stopped;
                _logger.DebugFormat("Worker [{0}] State => {1}", this.Name, _state);
                sw.Stop();
            }
            _logger.InfoFormat("Successfully stopped worker [{0}] in {1} ms", this.Name, sw.ElapsedMilliseconds);
        }

        public void Pause(int millisecondsTimeout)
        {
            // Consistent with CanPauseAndResume returning false.
            throw new InvalidOperationException();
        }

        public void Resume()
        {
            throw new InvalidOperationException();
        }

        public void Dispose()
        {
            // Directories are cleared before the app host is disposed, and the state ends as
            // Disposed.
            _appHost.ClearDirectories();
            _appHost.Dispose();
            _state = WorkerState.Disposed;
        }

        internal void AddDirectory(DirectoryService directoryService)
        {
            if (_appHost != null)
            {
                _appHost.AddDirectory(directoryService);
            }
        }
    }
}
