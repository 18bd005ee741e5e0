/*
 * Handles a restart request by writing a restart.dat marker into the current version folder on a
 * thread-pool thread, then publishing a notification of the outcome. A static busy flag, shared by
 * every instance, turns away further requests while one is in flight. Handle sets the flag, and
 * the queued work or the queueing-failure path clears it. Handle answers Ok as soon as the work is
 * queued, so the reply does not say whether the file was written; that outcome reaches listeners
 * only through the event service.
 */
using System;
using System.IO;
using System.Threading;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using static AldaNex.Enterprise.Connector.Helpers;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Connector.Validators;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class SelfRestartCommandHandler : CommandHandler
    {
        public const string MyName = "restart_req";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SelfRestartCommandHandler));
        private readonly IConnectorEventService _eventService;

        /// <summary>
        /// Static, so all handler instances share one guard. It is true from the moment Handle
        /// accepts a request until the background work finishes.
        /// </summary>
        private static bool _Busy = false;

        public SelfRestartCommandHandler(IConnectorEventService eventService)
        {
            if (eventService == null)
            {
                throw new ArgumentNullException("eventService");
            }
            _eventService = eventService;
        }

        public override string CommandName
        {
            get { return MyName; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            if (request == null)
            {
                return null;
            }
            var result = new CommandMessage();
            result.WriteLine("cmd", CommandName);
            result.WriteLine("id", request.ReadLine("id"));

            // A request that arrives while a restart is pending gets Failed and queues nothing.
            if (_Busy)
            {
                result.WriteResult(CommandMessageResult.Failed);
            }
            else
            {
                _Busy = true;
                try
                {
                    StartSelfRestartProcess(request);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    _eventService.Publish(ConnectorEventType.Exception, ex.ToString());
                }
                // Ok is written even when StartSelfRestartProcess threw, because that exception is
                // only logged and published above.
                result.WriteResult(CommandMessageResult.Ok);
            }
            return result;
        }

        private void StartSelfRestartProcess(CommandMessage request)
        {
            // The marker has a fixed name in the current version folder, so repeated restarts
            // overwrite the same file.
            var localFilName = Path.Combine(Folders.CurrentVersoinFolder, "restart.dat");
            try
            {
                // The path is passed in as the work item state and read back as o inside the
                // callback.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // On success listeners are told the restart is underway. On failure Cleanup
                    // runs first and then AutoUpdate Failed is published.
                    if (WriteNotificationFile((string) o))
                    {
                        _eventService.Publish(ConnectorEventType.Notification, "Download update completed. Unpacking, updating and restarting underway");
                    }
                    else
                    {
                        Cleanup((string)o);
                        _eventService.Publish(ConnectorEventType.Notification, "AutoUpdate Failed");
                    }
                    // Clearing the flag here, after publishing, is what lets the next restart
                    // request through.
                    _Busy = false;
                }, localFilName);
            }
            catch (Exception ex)
            {
                // Reached only if queueing the work itself throws. Cleanup errors are swallowed so
                // that the flag below is still cleared.
                try
                {
                    if (!string.IsNullOrEmpty(localFilName))
                    {
                        Cleanup(localFilName);
                    }
                }
                catch
                {
                }
                _Busy = false;
            }
        }
        
        private bool WriteNotificationFile(string localFileName)
        {
            try
            {
                // The content is the current local time in the default culture format.
                File.WriteAllText(localFileName, DateTime.Now.ToString());
                _logger.InfoFormat("restart.dat written");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }
        
        /// <summary>
        /// Removes AutoUpdate.bat from the current version folder if it is present and ignores any
        /// error.
        /// </summary>
        private void Cleanup(string localFilName)
        {
            try
            {
                if (File.Exists(Path.Combine(Folders.CurrentVersoinFolder, "AutoUpdate.bat")))
                {
                    File.Delete(Path.Combine(Folders.CurrentVersoinFolder, "AutoUpdate.bat"));
                }
            }
            catch
            {
                
            }
        }
    }
}
