/*
 * Handles "upload_files_req". It validates a file name, decodes an optional Base64 url field, and
 * forwards an UploadLogs directory operation carrying the name, url and timespan through the host
 * event aggregator. The reply echoes the command name as cmd, plus the id. Any validation,
 * decoding or sending exception is logged, published as a visible event and answered with Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class UploadLogsCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UploadLogsCommandHandler));
        private readonly IConnectorEventService _eventService;
        private readonly IEventAggregator _hostEvents;
        /// <summary>
        /// Shared across requests. Its Params dictionary is replaced before each send, so each send
        /// carries only the current request's values.
        /// </summary>
        private readonly DirectoryOperationMessage _operationMessage;

        public UploadLogsCommandHandler(IConnectorEventService eventService, IEventAggregator connectorEvents)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (connectorEvents == null) { throw new ArgumentNullException("connectorEvents"); }

            _eventService = eventService;
            _hostEvents = connectorEvents;
            _operationMessage = new DirectoryOperationMessage
            {
                Operation = DirectoryOperation.UploadLogs
            };
        }

        public override string CommandName
        {
            get { return "upload_files_req"; }
        }

        /// <summary>
        /// Keeps the base rule: only a non-null request is required.
        /// </summary>
        protected override bool CanHandle(CommandMessage request)
        {
            return base.CanHandle(request);
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            if (request == null) { return null; }
            var response = new CommandMessage();

            response.WriteLine("cmd", CommandName);
            response.WriteLine("id", request.ReadLine("id"));

            try
            {
                var uploadFileName = request.ReadLine("fn");
                var uploadFileUrl = request.ReadLine("url");
                if (!string.IsNullOrEmpty(uploadFileUrl))
                {
                    // The url arrives Base64-encoded and is decoded as ASCII. Malformed Base64
                    // throws, and the catch turns that into Failed. An empty url is passed on
                    // unchanged.
                    uploadFileUrl = Encoding.ASCII.GetString(Convert.FromBase64String(uploadFileUrl));
                }
                if (string.IsNullOrEmpty(uploadFileName))
                {
                    throw new ArgumentException("upload file name may not be blank");
                }
                // Combining the name with the folder and comparing FileInfo.Name back to it
                // rejects any directory part. "app.log" passes, while "sub\app.log" or
                // "..\app.log" gives Name "app.log", which does not match, and throws.
                var file = new FileInfo(Path.Combine(Helpers.Folders.CurrentVersoinFolder, uploadFileName));
                if (file.Name != uploadFileName)
                {
                    throw new ArgumentException("upload file name is not valid");
                }
                var timespan = request.ReadLine("timespan");
                if (string.IsNullOrEmpty(timespan))
                {
                    // A missing timespan becomes "all".
                    timespan = "all";
                }

                // A fresh dictionary is needed: calling Add on the previous request's dictionary
                // would throw on the duplicate keys.
                _operationMessage.Params = new Dictionary<string, string>();
                _operationMessage.Params.Add("uploadFileName", uploadFileName);
                _operationMessage.Params.Add("url", uploadFileUrl);
                _operationMessage.Params.Add("timespan", timespan);
                _hostEvents.SendMessage(_operationMessage);

                response.WriteResult(CommandMessageResult.Ok);
            }
            catch (Exception ex)
            {
                var err = string.Format("Unable to process synchronize users command due to error '{0}'", ex.Message);
                _logger.Error(string.Format("{0}\r\n{1}", err, ex));
                _eventService.Publish(ConnectorEventType.VisibleException, err);
                response.WriteResult(CommandMessageResult.Failed);
            }

            return response;
        }
    }
}
