/*
 * Adds two user counters to the inherited user error tracking: every processed user, and those
 * flagged as synced. Increments use Interlocked, so concurrent workers need no lock. Reset zeroes
 * both under _lock, which the increment methods do not take.
 */
namespace AldaNex.Enterprise.Models
{
    using System;
    using System.Threading;
    using AldaNex.Enterprise.Models.Health;

    [Serializable]
    public class SyncUserHealth : UserHealthBase
    {
        private long _usersProcessedCount;
        private long _usersSyncCount;

        private object _lock = new object();

        public long UsersProcessedCount
        {
            get { return _usersProcessedCount; }
        }

        public long UsersSyncCount
        {
            get { return _usersSyncCount; }
        }

        public void IncrementSyncCounters(bool synced)
        {
            Interlocked.Increment(ref _usersProcessedCount);

            if (synced)
            {
                Interlocked.Increment(ref _usersSyncCount);
            }
        }

        /// <summary>
        /// Argument order is sync count first, processed count second. IncrementSyncCounters(true)
        /// equals adding 1 to each.
        /// </summary>
        public void IncrementSyncCounters(int userSyncCount, int userProcessCount)
        {
            Interlocked.Add(ref _usersProcessedCount, userProcessCount);
            Interlocked.Add(ref _usersSyncCount, userSyncCount);
        }

        public override void Reset()
        {
            base.Reset();

            lock (_lock)
            {
                _usersProcessedCount = 0;
                _usersSyncCount = 0;
            }
        }
    }
}
