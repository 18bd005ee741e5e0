/*
 * Handles the "demote" command by sending a fixed Demote operation message through the host event
 * aggregator. It replies with demote_rsp, which echoes the request id. The result is Ok if sending
 * returns normally. If it throws, the error is logged, published as a visible connector event and
 * the result becomes Failed.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class DemoteCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DemoteCommandHandler));
        private readonly IConnectorEventService _eventService;
        private readonly IEventAggregator _hostEvents;
        /// <summary>
        /// Built once in the constructor and reused for every demote request, since only its
        /// Operation is set and nothing in it depends on the request.
        /// </summary>
        private readonly ConnectorOperationMessage _operationMessage;

        public DemoteCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (connectorEvents == null) { throw new ArgumentNullException("connectorEvents"); }

            _eventService = eventService;
            _hostEvents = connectorEvents;
            _operationMessage = new ConnectorOperationMessage
            {
                Operation = ConnectorOperation.Demote
            };
        }

        public override string CommandName
        {
            get { return "demote"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            var response = new CommandMessage();

            response.WriteLine("cmd", "demote_rsp");
            // The echoed id lets the requester pair this reply with its request. The request is
            // read directly, so it must not be null here.
            response.WriteLine("id", request.ReadLine("id"));

            try
            {
                _hostEvents.SendMessage(_operationMessage);
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception ex)
            {
                var err = string.Format("Unable to process demote command due to error '{0}'", ex.Message);
                _logger.Error(string.Format("{0}\r\n{1}", err, ex));
                // Publishing a VisibleException event, besides writing the log, reports the
                // failure outside this process as well.
                _eventService.Publish(ConnectorEventType.VisibleException, err);
                response.WriteResult(CommandMessageResult.Failed);
            }

            return response;
        }
    }
}
