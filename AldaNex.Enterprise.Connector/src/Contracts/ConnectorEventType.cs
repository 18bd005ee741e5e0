/*
 * Numbers connector event kinds; members without a value count on from 41, so ConnectorStopped is
 * 42 and Exception is 45.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    public enum ConnectorEventType {
        ConnectorStarted = 41,
        ConnectorStopped,
        ConfigurationUpdated,
        Notification,
        Exception,
        VisibleException = 47,
        ProvisionException = 79,
        UserDisassociatedFromDirectory = 330
    }
}
