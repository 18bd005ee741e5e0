using System;

namespace AldaNex.Enterprise.Connector
{
    /// <summary>The connector cannot go on with its directory or its configuration.</summary>
    public class ConnectorException : Exception
    {
        public ConnectorException(string message)
            : base(message)
        {
        }

        public ConnectorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
