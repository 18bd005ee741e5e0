/*
 * Answers "status_report_req" with the forest connector's report in a single status_report line.
 * Exceptions from building the report are logged and answered with Failed.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Messages;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class UploadStatusReportCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UploadLogsCommandHandler));
        private ForestConnectorController _forestConnector;
        

        public UploadStatusReportCommandHandler(ForestConnectorController forestConnector)
        {
            _forestConnector = forestConnector;
        }

        public override string CommandName
        {
            get { return "status_report_req"; }
        }

        protected override bool CanHandle(CommandMessage request)
        {
            return base.CanHandle(request);
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            CommandMessage response = new CommandMessage();

            response.WriteLine("cmd", CommandName);
            // The request is read directly, so it must be non-null. The base CanHandle check
            // requires this.
            response.WriteLine("id", request.ReadLine("id"));

            try
            {

                _logger.Info("Handling status_report_req");
                // CRLF pairs become "__" and tabs become spaces, so "A\r\n\tB" is sent as "A__ B".
                var status_report = _forestConnector.Report().Replace("\r\n", "__").Replace('\t',' ');
                _logger.InfoFormat("Sending: \r\n{0}\r\n", status_report);
                response.WriteLine("status_report", status_report);
                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception ex)
            {
                var err = string.Format("Unable to process synchronize users command due to error '{0}'", ex.Message);
                _logger.Error(string.Format("{0}\r\n{1}", err, ex));
                response.WriteResult(CommandMessageResult.Failed);
            }

            return response;
        }
    }
}
