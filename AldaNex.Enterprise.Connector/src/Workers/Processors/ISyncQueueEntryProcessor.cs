/*
 * Declares processing of sync queue entries, singly with a success flag or as a list, plus setters
 * that replace the user service and configuration it uses.
 */
namespace AldaNex.Enterprise.Connector.Workers.Processors {
    using System.Collections.Generic;
    using Contracts;
    using Models;
    using AldaNex.Enterprise.Repositories;

    public interface ISyncQueueEntryProcessor {
        bool ProcessQueueEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry);

        void SetUserService(IConnectorUserService newUserService);

        void SetConfiguration(Configuration configuration);

        void ProcessQueueEntry(List<SyncQueueEntry<string, SyncUserAccount>> queueItems);
    }
}
