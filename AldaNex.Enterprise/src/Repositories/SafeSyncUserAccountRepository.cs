/*
 * In-memory store of DigestUserAccount objects keyed by ExternalId. Every method that touches the
 * dictionary takes the same private lock, so upserts, reads, removals and key snapshots from
 * different threads never run against it at once.
 */
using System;
using System.Collections.Generic;
using AldaNex.Enterprise.Models;
using System.Linq;

namespace AldaNex.Enterprise.Repositories
{
    public class SafeSyncUserAccountRepository : IUserDigestRepository
    {
        /// <summary>
        /// Keys are ExternalId values, compared by the dictionary's default case-sensitive string
        /// comparer.
        /// </summary>
        private readonly IDictionary<string, DigestUserAccount> _users;
        /// <summary>
        /// The single lock object that guards every read and write of _users.
        /// </summary>
        private readonly object _lock;

        public SafeSyncUserAccountRepository()
        {
            _users = new Dictionary<string, DigestUserAccount>();
            _lock = new object();
        }

        public void Upsert(DigestUserAccount user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            // The checks run before the lock is taken because they read only the argument.
            if (string.IsNullOrEmpty(user.ExternalId))
                throw new ArgumentException("Cannot upsert a sync user account with a null or empty external id to repository");

            lock (_lock)
            {
                // The indexer adds a new key or replaces the account already stored under that
                // ExternalId, so a second Upsert overwrites the first.
                _users[user.ExternalId] = user;
            }
        }

        public DigestUserAccount Get(string externalId)
        {
            DigestUserAccount user = null;
            lock (_lock)
            {
                // The result is null when the id is absent. A null externalId makes TryGetValue
                // throw ArgumentNullException.
                _users.TryGetValue(externalId, out user);
            }
            return user;
        }

        public bool Remove(string externalId)
        {
            var result = false;
            lock (_lock)
            {
                // The result is false when no account had that id.
                result = _users.Remove(externalId);
            }
            return result;
        }

        public void Clear()
        {
            lock (_lock)
            {
                _users.Clear();
            }
        }

        public int Count()
        {
            var count = 0;

            lock (_lock)
            {
                // The count is a snapshot and can be out of date by the time the caller uses it.
                count = _users.Count;
            }

            return count;
        }

        public ICollection<string> GetKeys()
        {
            lock (_lock)
            {
                // ToList copies the keys while the lock is held, so callers can iterate the copy
                // while other threads change the dictionary.
                return _users.Keys.ToList();
            }
        }
    }
}
