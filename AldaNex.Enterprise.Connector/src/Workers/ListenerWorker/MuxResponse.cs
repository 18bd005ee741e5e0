/*
 * Wraps a command response in a JSON-ready envelope whose type is always "response", with a
 * payload carrying a flat string and, when a CommandMessage is given, a JObject holding its buffer
 * entries.
 */
using System;
using AldaNex.Enterprise.Connector.Messages;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AldaNex.Enterprise.Connector.Workers.ListenerWorker
{
    [Serializable]
    public class MuxResponse
    {
        public MuxResponse(CommandMessage originalResponse = null, string flatresponse = "")
        {
            this.type = "response";
            this.payload           = new MuxResponsePayload() { flatresponse = flatresponse };
            if (originalResponse != null)
            {
                payload.body = new JObject();
                foreach (var cmdLine in originalResponse.Buffer)
                {
                    // JObject.Add throws if a key repeats, so a buffer with duplicate keys fails
                    // construction.
                    payload.body.Add(cmdLine.Key, cmdLine.Value);
                }
            }
        }
        /// <summary>
        /// Serialized as "message-id"; the constructor leaves it null.
        /// </summary>
        [JsonProperty("message-id")]
        public string message_id { get; set; }
        public string type { get; set; }
        public MuxResponsePayload payload { get; set; }
    }
        
    [Serializable]
    public class MuxResponsePayload
    {
        public string flatresponse { get; set; }
        public JObject body { get; set; }
        public MuxResponsePayload()
        {
        }
    }
}
