/*
 * Contract for a queue of user-account sync entries, each carrying a string context, the user and
 * a SyncQueueOperation. It offers an enqueue wait handle, single and batched dequeue, counting,
 * clearing and enumeration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Repositories
{
    public interface ISyncUserAccountQueue : IEnumerable<SyncQueueEntry<string, SyncUserAccount>>
    {
        EventWaitHandle EnqueueEvent { get; }

        void Enqueue(SyncQueueEntry<string, SyncUserAccount> item);

        void Enqueue(string context, SyncUserAccount user, SyncQueueOperation operation);

        SyncQueueEntry<string, SyncUserAccount> Dequeue();

        List<SyncQueueEntry<string, SyncUserAccount>> Dequeue(int count, TimeSpan maxWait, TimeSpan retryWait);

        int Count();

        void Clear();
    }
}
