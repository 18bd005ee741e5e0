/*
 * Declares publishing typed connector events, optionally tied to a user account, plus a clearable
 * error report.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    using AldaNex.Enterprise.Models;

    public interface IConnectorEventService {
        void Publish(ConnectorEventType eventType, string message, SyncUserAccount syncUserAccount = null);
        
        string ErrorReport { get; }
        
        void ClearErrorLog();
    }
}
