/*
 * Declares a single operation that publishes a connector health report.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    using AldaNex.Enterprise.Models;

    public interface IConnectorHealthService {
        void Publish(HealthReport report);
    }
}
