/*
 * Answers a promote command by asking the host, through the event aggregator, to promote this
 * worker, and replies promote_rsp echoing the request id. The operation message is built once in
 * the constructor and reused for every request. The host call runs on a thread-pool thread, so an
 * Ok reply means only that the work was queued; a later failure is logged and published as a
 * visible exception but never reaches the reply.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using System.Threading;
    using Contracts;
    using Messages;
    using AldaNex.Enterprise.Hosting;

    public class PromoteCommandHandler : CommandHandler {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(PromoteCommandHandler));

        private readonly IConnectorEventService _eventService;

        private readonly ConnectorOperationMessage _operationMessage;

        private readonly IEventAggregator _hostEvents;

        public PromoteCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents) {
            if (eventService == null) throw new ArgumentNullException("eventService");
            if (connectorEvents == null) throw new ArgumentNullException("connectorEvents");
            _eventService = eventService;
            _hostEvents = connectorEvents;
            _operationMessage = new ConnectorOperationMessage() { 
                Operation = Models.ConnectorOperation.PromoteWorker 
            };
        }

        public override string CommandName {
            get { return "promote"; }
        }

        public override CommandMessage Handle(CommandMessage request) {
            CommandMessage response = new CommandMessage();
            response.WriteLine(command: "promote_rsp");
            response.WriteLine(@"id", request.ReadLine(@"id"));
            try {
                // QueueUserWorkItem returns before SendMessage runs; the inner catch keeps an
                // exception from escaping on the pool thread, where .NET would treat it as
                // unhandled and end the process.
                ThreadPool.QueueUserWorkItem(state => {
                    try {
                        _hostEvents.SendMessage(_operationMessage);
                    }
                    catch(Exception error) {
                        var msg = String.Format("The connector was unable to be promoted due to error '{0}'", error.Message);
                        _logger.Error(String.Format("{0}\r\n{1}", msg, error));
                        _eventService.Publish(ConnectorEventType.VisibleException, msg);
                    }
                });
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch(Exception unhandledException) {
                var msg = String.Format("Unable to process promote command due to error '{0}'", unhandledException.Message);
                _logger.Error(msg, unhandledException);
                _eventService.Publish(ConnectorEventType.VisibleException, msg);
                response.WriteResult(CommandMessageResult.Failed);
            }
            return response;
        }
    }
}
