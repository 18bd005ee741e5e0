/*
 * Declares a provisioning queue contract: polling for a list of strings, fetching a request by
 * user id with its correlation id, and submitting responses that yield a correlation id.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    using System;
    using System.Collections.Generic;
    using AldaNex.Enterprise.Contracts;

    public interface IConnectorProvisioningQueueService {
        IList<String> Poll();

        UserAccountProvisionRequest GetRequest(string userId, out string correlationId);

        void SubmitResponse(out string correlationId, params UserAccountProvisionResponse[] responses);
    }
}
