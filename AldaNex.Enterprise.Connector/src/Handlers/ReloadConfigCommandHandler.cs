/*
 * Answers reload_config with conf_reload_rsp echoing the request id. The current configuration is
 * read synchronously, then handed to the host in a new ConfigurationUpdateMessage on a thread-pool
 * thread. An Ok reply therefore means the configuration was read and the update queued, not
 * applied. Errors while reading or queueing give a Failed reply and a visible exception event
 * carrying the raw error message, while errors during the host update are only logged and
 * published.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using System.Threading;
    using Models;
    using Contracts;
    using Messages;
    using AldaNex.Enterprise.Hosting;

    public class ReloadConfigCommandHandler : CommandHandler {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(UpdateUsersCommandHandler));

        private readonly IConnectorEventService _eventService;

        private readonly IConnectorConfigurationService _configService;

        private readonly IEventAggregator _hostEvents;

        public ReloadConfigCommandHandler(IConnectorEventService eventService, IConnectorConfigurationService configService, IEventAggregator connectorEvents) {
            if (eventService == null) throw new ArgumentNullException("eventService");
            if (configService == null) throw new ArgumentNullException("configService");
            if (connectorEvents == null) throw new ArgumentNullException("connectorEvents");
            _eventService = eventService;
            _configService = configService;
            _hostEvents = connectorEvents;
        }

        public override string CommandName {
            get { return "reload_config"; }
        }

        public override CommandMessage Handle(CommandMessage request) {
            CommandMessage response = new CommandMessage();
            response.WriteLine(command: "conf_reload_rsp");
            response.WriteLine(@"id", request.ReadLine(@"id"));
            try {
                // Read before queueing, so a failure to get the configuration reaches the outer
                // catch and yields Failed; the lambda then captures this already-read value.
                Configuration updatedConfig = _configService.GetCurrent();

                // The inner catch is needed because an exception on a pool thread would otherwise
                // go unhandled and end the process.
                ThreadPool.QueueUserWorkItem(state => {
                    try {
                        _hostEvents.SendMessage(new ConfigurationUpdateMessage {
                            UpdatedConfig = updatedConfig
                        });
                    }
                    catch(Exception error) {
                        var msg = String.Format("The connector was unable to update configuration due to error '{0}'", error.Message);
                        _logger.Error(String.Format("{0}\r\n{1}", msg, error));
                        _eventService.Publish(ConnectorEventType.VisibleException, msg);
                    }
                });
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception unhandledException) {
                _logger.Error(unhandledException.Message, unhandledException);
                _eventService.Publish(ConnectorEventType.VisibleException, unhandledException.Message);
                response.WriteResult(CommandMessageResult.Failed);
            }
            return response;
        }
    }
}
