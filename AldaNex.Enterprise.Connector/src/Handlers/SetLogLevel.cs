/*
 * Changes the log4net repository threshold at run time from the level line of a set_log_level
 * command, then tells the repository its configuration changed. The reply echoes the command name
 * and request id. It is Ok unless changing the level throws; in that case the error is logged,
 * published as a visible exception and answered with Failed.
 */
using AldaNex.Enterprise.Hosting;
using System;
using System.Security.Policy;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class SetLogLevel : CommandHandler
    {
        // Contructor injected
        private readonly IConnectorEventService _eventService;
        private readonly IEventAggregator _hostEvents;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SetLogLevel));

        public SetLogLevel(IConnectorEventService eventService, IEventAggregator connectorEvents)
        {
            if (eventService == null)
            {
                throw new ArgumentNullException("eventService");
            }
            if (connectorEvents == null)
            {
                throw new ArgumentNullException("connectorEvents");
            }
            _eventService = eventService;
            _hostEvents = connectorEvents;

        }

        public override string CommandName
        {
            get { return "set_log_level"; }
        }

        /// <summary>
        /// Defers entirely to the base check.
        /// </summary>
        protected override bool CanHandle(CommandMessage request)
        {
            return base.CanHandle(request);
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

            try
            {
                var level = request.ReadLine("level");
                if (string.IsNullOrEmpty(level))
                {
                    // A missing or empty level means all, so a bare request enables every level.
                    level = "all";
                }
                // Matching ignores case and surrounding spaces, so " Warn " selects Warn. The
                // threshold drops events below the chosen level: with info, Debug events are
                // discarded while Info, Warn and Error still pass. A value outside these five,
                // such as fatal, leaves the threshold unchanged.
                switch (level.Trim().ToLower())
                {
                    case "all":
                        LogManager.GetLoggerRepository().Threshold = Level.All;
                        break;
                    case "debug":
                        LogManager.GetLoggerRepository().Threshold = Level.Debug;
                        break;
                    case "info":
                        LogManager.GetLoggerRepository().Threshold = Level.Info;
                        break;
                    case "warn":
                        LogManager.GetLoggerRepository().Threshold = Level.Warn;
                        break;
                    case "error":
                        LogManager.GetLoggerRepository().Threshold = Level.Error;
                        break;
                }
                ((Hierarchy)LogManager.GetLoggerRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                // Ok is also returned for an unrecognised level, since nothing in the switch
                // throws.
                result.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception ex)
            {
                var msg = String.Format("Unable to set logging level due to error '{0}'", ex.Message);
                _logger.Error(string.Format("{0}\r\n{1}", msg, ex));
                _eventService.Publish(ConnectorEventType.VisibleException, msg);
                result.WriteResult(CommandMessageResult.Failed);

            }
            return result;
        }
    }
}
