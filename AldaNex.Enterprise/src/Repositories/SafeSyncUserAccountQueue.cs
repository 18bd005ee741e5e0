/*
 * Queue of user-account sync operations built on SafeQueue. It wraps each user in a SyncQueueEntry
 * with its context and operation, and checks the entry in the OnBeforeEnqueue hook.
 */
using System;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Repositories
{
    public class SafeSyncUserAccountQueue : SafeQueue<SyncQueueEntry<string, SyncUserAccount>>, ISyncUserAccountQueue
    {
        public SafeSyncUserAccountQueue(long maxQueueSize)
            : base(maxQueueSize)
        {

        }

        /// <summary>
        /// Retries start at 0, and the entry's constructor sets ProcessAfter to DateTime.MinValue,
        /// so a new entry is due at once.
        /// </summary>
        public void Enqueue(string context, SyncUserAccount user, SyncQueueOperation operation)
        {
            Enqueue(new SyncQueueEntry<string, SyncUserAccount> { Context = context, Entry = user, Operation = operation });
        }

        /// <summary>
        /// Every entry needs a non-null user, and every operation except Delete and MissingDelete
        /// also needs the user's Account.
        /// </summary>
        protected override void OnBeforeEnqueue(SyncQueueEntry<string, SyncUserAccount> item)
        {
            if (item.Entry == null)
                throw new ArgumentOutOfRangeException("userItem", "Entry property must not be null");
            // Delete and MissingDelete are exempt, so they can be queued for a user whose Account
            // is null.
            if (item.Operation != SyncQueueOperation.MissingDelete && item.Operation != SyncQueueOperation.Delete)
            {
                if (item.Entry.Account == null)
                    throw new ArgumentOutOfRangeException("userItem", string.Format("Entry must not contain a null account for operation {0}", item.Operation));
            }
        }
    }
}
