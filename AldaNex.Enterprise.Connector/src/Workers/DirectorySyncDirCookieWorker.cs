using System;
using System.Linq;
using System.Threading;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;

namespace AldaNex.Enterprise.Connector.Workers
{
    /// <summary>
    /// Monitors the directory for changes.
    /// </summary>
    public class DirectorySyncDirCookieWorker : DirectoryChangeNotificationWorker
    {
        /// <summary>
        /// Runs the directory-sync-cookie form of change monitoring. Retry timing, the stop event
        /// and health state come from the base worker.
        /// </summary>
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DirectorySyncDirCookieWorker));

        #region Constructor
        public DirectorySyncDirCookieWorker(Configuration config,
            DirectoryService directory,
            IConnectorEventService eventService,
            IUserDigestRepository userRepository,
            ISyncUserAccountQueue userQueue,
            IGroupRepository groupRepository,
            Action<SyncUserAccount> managerGuidForSyncQueueEntry,
            Action onOUAdded = null)
            : base(config, directory, eventService, userRepository, userQueue, groupRepository, managerGuidForSyncQueueEntry, onOUAdded)
        {
        }
        #endregion

        #region Protected Method
        /// <summary>
        /// Subscribe to directory change notifications.
        /// </summary>
        protected override void Subscribe()
        {
            // Subscribes, and after any failure waits NextRetry before trying again. The loop ends
            // as soon as _stopEvent is signaled, whether during the wait or before it.
            do
            {
                try
                {

                    // This records each attempt's start time, including retries.
                    this.LastTimeExeucted = DateTime.Now;

                    // The attempt number is read with VolatileRead because the catch block below
                    // changes _retryCount with Interlocked.
                    _logger.InfoFormat("Subscribing to directory sync cookie for directory partition [{0}] on directory server [{1}|{2}] (Attempt #{3})...",
                        _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), Thread.VolatileRead(ref _retryCount));

                    //
                    // subscribe to directory change notifications. this function will throw an exception if
                    // directory notifications could not be setup. this is treated as a fatal error and
                    // results in the connector being unable to provide optimal service.
                    //
                    _directory.FetchAllChangesIncrementally(Settings.Default.ChangeNotificationPollInterval, _stopEvent, _directoryHealth);

                    //
                    // unsubscribe will invoked when the worker is cancelled by the engine,
                    // so no need to unsubscribe explicitly
                    //
                }
                catch (ThreadAbortException) // ignore thread aborted exception, probably a shutdown or host upgrade/restore
                {
                    // Returning here skips the retry wait. The runtime re-raises
                    // ThreadAbortException at the end of the catch block anyway.
                    return;
                }
                catch (Exception ex)
                {
                    // increment the retry count
                    int retryCount = Interlocked.Increment(ref _retryCount);

                    // set the directory status state
                    _directoryHealth.ADEventStatus.subscribed = false;
                    // The failure counter grows on every failed attempt, not once per outage.
                    _directoryHealth.ADEventStatus.subscribeErrorCountRate++;

                    // unable to subscribe to directory change notification, oh well
                    string msg = String.Format("Unable to subscribe to directory sync cookie for directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'",
                        _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), ex.Message);

                    // report this error to AD health
                    _directoryHealth.ReportError(msg, false);

                    // log the failure, and we'll try this again in a bit
                    _logger.Error(String.Format("{0}. Will retry in {1} seconds...\r\n{2}", msg, NextRetry.TotalSeconds, ex));

                    // report failure to connector, using a visible exception for the first
                    // failure as this is an extremely critical error
                    if (retryCount <= 1)
                    {
                        // Only this condition controls when failures are published as a visible
                        // event. Every other failure is only logged and reported to directory
                        // health.
                        _eventService.Publish(ConnectorEventType.VisibleException, msg, null);
                    }
                }
            }
            while (!_stopEvent.WaitOne(this.NextRetry));
        }

        /// <summary>
        /// Unsubscribe from directory change notifications.
        /// </summary>
        protected override void UnSubscribe()
        {
            // This only updates health state and logs. No directory call is made here, since
            // stopping the poll is left to _stopEvent.
            try
            {
                // set the state of the sync cookie information
                _directoryHealth.ADEventStatus.subscribed = false;

                _logger.DebugFormat("Unsubscribed from directory sync cookie for directory partition [{0}] on directory server [{1}|{2}]", _searchRootDN,
                    _directory.Connection.DomainName, _directory.Connection.ToUriAuthority());
            }
            catch (ThreadAbortException) // ignore thread aborted exception, probably a shutdown or host upgrade/restore
            {
            }
            catch (Exception ex)
            {
                // problems unsubscribing
                _logger.ErrorFormat("Unable to unsubscribe to directory change notifications for directory partition [{0}] on directory server [{1}|{2}] due to error '{3}'",
                    _searchRootDN, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority(), ex.Message);
            }
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Finalizer path: passes false so only unmanaged cleanup in the base Dispose runs.
        /// </summary>
        ~DirectorySyncDirCookieWorker()
        {
            Dispose(false);
        }
        #endregion
    }
}
