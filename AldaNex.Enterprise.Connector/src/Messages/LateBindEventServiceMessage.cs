/*
 * Message carrying an IConnectorEventService instance, null until its property is assigned.
 */
using AldaNex.Enterprise.Connector.Contracts;

namespace AldaNex.Enterprise.Connector.Messages
{
    public class LateBindEventServiceMessage
    {
        public IConnectorEventService UpdatedEventService { get; set; }
    }
}
