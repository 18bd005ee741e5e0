/*
 * Answers update_users by sending a prebuilt Upsert directory operation to the host and replying
 * update_user_rsp, singular, with the request id. SendMessage runs on the calling thread, so Ok is
 * written only after it returns without throwing. A thrown error is logged with its stack,
 * published as a visible exception, answered as Failed and recorded in the shared command-handler
 * health. The message instance is built once in the constructor and shared by all requests.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using Models;
    using Contracts;
    using Messages;
    using AldaNex.Enterprise.Hosting;

    public class UpdateUsersCommandHandler : CommandHandler {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(UpdateUsersCommandHandler));
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;

        private readonly IConnectorEventService _eventService;

        private readonly DirectoryOperationMessage _operationMessage;

        private readonly IEventAggregator _hostEvents;

        public UpdateUsersCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents) {
            if (eventService == null) throw new ArgumentNullException("eventService");
            if (connectorEvents == null) throw new ArgumentNullException("connectorEvents");
            _eventService = eventService;
            _hostEvents = connectorEvents;
            _operationMessage = new DirectoryOperationMessage() { 
                Operation = DirectoryOperation.Upsert 
            };
        }

        public override string CommandName {
            get { return "update_users"; }
        }

        public override CommandMessage Handle(CommandMessage request) {
            CommandMessage response = new CommandMessage();
            response.WriteLine(command: "update_user_rsp");
            response.WriteLine(@"id", request.ReadLine(@"id"));
            try {
                // Synchronous: any exception raised inside SendMessage turns this reply into
                // Failed.
                _hostEvents.SendMessage(_operationMessage);
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception unhandledException) {
                var msg = String.Format("Unable to process update users (provisioning) command due to error '{0}'", unhandledException.Message);
                _logger.Error(String.Format("{0}\r\n{1}", msg, unhandledException));
                _eventService.Publish(ConnectorEventType.VisibleException, msg);
                response.WriteResult(CommandMessageResult.Failed);
                _commandHandlerHealth.ReportError(msg);
            }
            return response;
        }
    }
}
