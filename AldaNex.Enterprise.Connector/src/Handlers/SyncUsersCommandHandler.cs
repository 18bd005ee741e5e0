/*
 * Answers synchronize_users by sending a prebuilt Sync directory operation to the host and
 * replying synchronize_users_rsp with the request id. Unlike the promote and reload handlers,
 * SendMessage runs on the calling thread, so the reply waits for it and Ok is written only after
 * it returns without throwing. A thrown error is logged with its stack, published as a visible
 * exception, recorded in the shared command-handler health and answered as Failed.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using Models;
    using Contracts;
    using Messages;
    using AldaNex.Enterprise.Hosting;

    public class SyncUsersCommandHandler : CommandHandler {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(UpdateUsersCommandHandler));
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;

        private readonly IConnectorEventService _eventService;

        private readonly DirectoryOperationMessage _operationMessage;

        private readonly IEventAggregator _hostEvents;

        public SyncUsersCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents) {
            if (eventService == null) throw new ArgumentNullException("eventService");
            if (connectorEvents == null) throw new ArgumentNullException("connectorEvents");
            _eventService = eventService;
            _hostEvents = connectorEvents;
            // Created once and reused for every request, so each sync command sends the same
            // message instance.
            _operationMessage = new DirectoryOperationMessage() { 
                Operation = DirectoryOperation.Sync 
            };
        }

        public override string CommandName {
            get { return "synchronize_users"; }
        }

        public override CommandMessage Handle(CommandMessage request) {
            CommandMessage response = new CommandMessage();
            response.WriteLine(command: "synchronize_users_rsp");
            response.WriteLine(@"id", request.ReadLine(@"id"));
            try {
                // Synchronous: any exception raised inside SendMessage turns this reply into
                // Failed.
                _hostEvents.SendMessage(_operationMessage);
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception unhandledException) {
                var msg = String.Format("Unable to process synchronize users command due to error '{0}'", unhandledException.Message);
                _logger.Error(String.Format("{0}\r\n{1}", msg, unhandledException));
                _eventService.Publish(ConnectorEventType.VisibleException, msg);
                _commandHandlerHealth.ReportError(msg);
                response.WriteResult(CommandMessageResult.Failed);
            }
            return response;
        }
    }
}
