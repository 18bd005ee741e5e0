/*
 * Turns a health_check_req command into a HealthCheck operation message sent on the host's event
 * aggregator, and replies with health_check_rsp carrying the request id. If sending fails, the
 * error is logged, published as a visible exception and reported to the shared command-handler
 * health entry, and the reply is Failed.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class SendHealthCheckCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SendHealthCheckCommandHandler));
        /// <summary>
        /// Taken once from the health report singleton when the type is initialised, so every
        /// instance reports to the same entry.
        /// </summary>
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;

        // Contructor injected
        private readonly IConnectorEventService _eventService;
        private readonly IEventAggregator _hostEvents;
        private readonly ConnectorOperationMessage _operationMessage;
        
        public SendHealthCheckCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents)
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
            // One message object is built here and sent again on every request.
            _operationMessage = new ConnectorOperationMessage { Operation = ConnectorOperation.HealthCheck };

        }

        public override string CommandName
        {
            get {  return "health_check_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            var result = new CommandMessage();
            // The reply command name differs from the request name this handler is registered
            // under.
            result.WriteLine("cmd", "health_check_rsp");
            result.WriteLine("id", request.ReadLine("id"));

            try
            {
                _hostEvents.SendMessage<ConnectorOperationMessage>(_operationMessage);
                // Ok means the message was handed to the aggregator without an exception.
                result.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception ex)
            {
                var msg = String.Format("Unable to process healthcheck command due to error '{0}'", ex.Message);
                _logger.Error(string.Format("{0}\r\n{1}", msg, ex));
                _eventService.Publish(ConnectorEventType.VisibleException, msg);
                result.WriteResult(CommandMessageResult.Failed);
                _commandHandlerHealth.ReportError(msg);
            }
            return result;
        }
    }
}
