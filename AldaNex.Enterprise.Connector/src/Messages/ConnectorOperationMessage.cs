/*
 * Message wrapping a single ConnectorOperation value in a settable property.
 */
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Messages
{
    public class ConnectorOperationMessage
    {
        public ConnectorOperation Operation { get; set; }
    }
}
