/*
 * Uploads log files through an Amazon S3 upload service whose settings come either from child
 * elements of an XML node or from the service's own defaults. Upload wraps its three arguments in
 * an UploadRequest and returns the service's answer. Enabled comes from the node's enabled
 * element, or is true for the two constructors that take no node.
 */
using AldaNex.Enterprise.Connector.Services;
using System;
using System.Collections.Generic;
using System.Xml;
using log4net;

namespace AldaNex.Enterprise.Connector.Hosts
{
    public class UploadLogProviders_AmazonS3 : ILogProvider
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UploadLogProviders_AmazonS3));

        /// <summary>
        /// The member names double as the XML child element names that Populate reads and the
        /// factory checks.
        /// </summary>
        public enum Properties
        {
            name,apikey,apisecret,bucketname,region,enabled
        }

        private readonly IUploadLogsService<AmazonS3UploadLogsService.UploadRequest> service;
        /// <summary>
        /// Holds the text of each node child, keyed by property. Only the node constructor fills
        /// it.
        /// </summary>
        private Dictionary<Properties,string> data = new Dictionary<Properties, string>();

        public UploadLogProviders_AmazonS3(ConnectorConfiguration connectorConfig, XmlNode node)
        {
            Populate(node);
            // Populate must run first, so that the key, secret, bucket and region values are in
            // data when the service is created.
            service = new AmazonS3UploadLogsService(connectorConfig, data[Properties.apikey], data[Properties.apisecret], data[Properties.bucketname], data[Properties.region]);
        }

        public UploadLogProviders_AmazonS3(ConnectorConfiguration connectorConfig)
        {
           service = new AmazonS3UploadLogsService(connectorConfig);
            Enabled = true;
        }

        public UploadLogProviders_AmazonS3(IUploadLogsService<AmazonS3UploadLogsService.UploadRequest> uploadLogService)
        {
            service = uploadLogService;
            Enabled = true;
        }

        private bool Populate(XmlNode node)
        {
            try
            {
                foreach (var property in Enum.GetValues(typeof (Properties)))
                {
                    // SelectSingleNode returns null for a missing child, and InnerText then
                    // throws. The catch logs at debug level and returns false, leaving the earlier
                    // entries in place.
                    data.Add((Properties) property,node.SelectSingleNode(property.ToString()).InnerText);
                }
                bool tempEnabled = false;
                // TryParse accepts true or false in any case. Anything else, such as yes, leaves
                // Enabled false.
                bool.TryParse(data[Properties.enabled], out tempEnabled);
                Enabled = tempEnabled;
                return true;
            }
            catch (Exception x)
            {
                _logger.Debug(x);
            }
            return false;
        }

        public string Name
        {
            // This is the same name the factory switches on.
            get { return "amazon"; }
        }

        public bool Enabled { get; private set; }

        public bool Upload(string sourceFileName, string targetFileName, string url)
        {
           return service.Upload(new AmazonS3UploadLogsService.UploadRequest
            {
                SourceFileName = sourceFileName,
                TargetFileName = targetFileName,
                Url = url
            });
        }
    }
}
