/*
 * Message holding one updated Configuration object, null until its property is set.
 */
using AldaNex.Enterprise.Global;
using Amazon.S3;
using Newtonsoft.Json;
using Amazon.S3.Model;

namespace AldaNex.Enterprise.Connector.Messages
{
    public class ConfigurationUpdateMessage
    {
        public Configuration UpdatedConfig { get; set; }
    }
}
