/*
 * Serializes a connector health report to XML and sends it to the API server with an HTTP PUT. It
 * sends only when outbound communication is enabled. Errors raised while serializing or sending
 * are logged and passed to the injected event service as a VisibleException event rather than
 * thrown, so a failed health report turns into an event post.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Web;


namespace AldaNex.Enterprise.Connector.Services
{
    public class ConnectorHealthWebService : ConnectorWebService, IConnectorHealthService
    {
        private IConnectorEventService _eventService;
        private static readonly ILog _logger = LogManager.GetLogger(typeof (ConnectorHealthWebService));

        public ConnectorHealthWebService(ConnectorConfiguration connectorConfig, IConnectorEventService eventService) : base(connectorConfig)
        {
            _eventService = eventService;
        }

        #region IConnectorService Members

        /// <summary>
        /// Publishes the specified health report.
        /// </summary>
        /// <param name="report">The report.</param>
        public void Publish(HealthReport report)
        {
            // The request is built before the try, so a failure in CreateApiRequest reaches the
            // caller instead of being reported as an event.
            HttpWebRequest request = CreateApiRequest("api/adc/v4/health/")
                .WithMethod(HttpMethod.Put)
                .WithContentType(ContentType.Xml)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.None);

            try
            {
                // serialize payload
                string payload = Utils.Serialization.SerializeToXml(report);
                _logger.DebugFormat("HealthgReport Sending => {0}{1}", Environment.NewLine, payload);
                if(IncludeOutboundComms)
                {
                    // send report
                    request.SendAsyncRequestWith(payload, System.Text.Encoding.UTF8);
                }
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("{0}\r\n{1}", ex.Message, ex.ToString());
                // The event service is expected to have been built with its own History, because
                // its Publish calls History.ShouldProcess.
                _eventService.Publish(ConnectorEventType.VisibleException, ex.ToString());
                // eat error since we can't do anything about it
            }
            finally
            {
                request = null;
            }
        }
        #endregion
    }
}
