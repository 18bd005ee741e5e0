/*
 * Holds the outcome of one batch item, mapped to the JSON keys external-id, result and reason;
 * ErrorMessage can be set only inside this assembly.
 */
using Newtonsoft.Json;


namespace AldaNex.Enterprise.Connector.Services
{
    public class BatchRecord
    {
        [JsonProperty(PropertyName = "external-id")]
        public string ExternalId { get; set; }

        [JsonProperty(PropertyName = "result")]
        public BatchRecordResult Result { get; set; }

        [JsonProperty(PropertyName = "reason")]
        public string ErrorMessage { get; internal set; }
    }
}
