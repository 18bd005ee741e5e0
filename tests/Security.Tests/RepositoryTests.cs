/*
 * Checks the in-memory sync structures. The bounded user queue signals on enqueue, hands out
 * entries in order singly or in batches, and rejects upserts without an account and entries past
 * its size. The digest repository keys entries by external id. The digest builder hashes the
 * values it appends, each followed by "#".
 */
using System;
using System.Linq;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Utils;
using Xunit;

namespace Security.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// Upsert entries need an Account, which is why this helper always sets one.
        /// </summary>
        private static SyncUserAccount User(string id)
        {
            return new SyncUserAccount { ExternalId = id, Account = new DirectoryUserAccount() };
        }

        [Fact]
        public void Queue_is_fifo_signals_each_enqueue_and_takes_batches()
        {
            // The queue holds up to 10 entries, and Dequeue on an empty queue returns null.
            var queue = new SafeSyncUserAccountQueue(10);
            Assert.Null(queue.Dequeue());
            queue.Enqueue("OU=Sales", User("a"), SyncQueueOperation.Upsert);
            // WaitOne(0) checks whether the event is set without blocking.
            Assert.True(queue.EnqueueEvent.WaitOne(0));
            queue.Enqueue("OU=Sales", User("b"), SyncQueueOperation.Upsert);
            queue.Enqueue("OU=Sales", User("c"), SyncQueueOperation.Upsert);

            Assert.Equal("a", queue.Dequeue().Identifier);
            // A batch of up to 5 returns the two remaining entries in the order they were enqueued
            // and empties the queue.
            var batch = queue.Dequeue(5, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(10));
            Assert.Equal(new[] { "b", "c" }, batch.Select(e => e.Identifier));
            Assert.Equal(0, queue.Count());
        }

        [Fact]
        public void Queue_rejects_entries_without_account_and_past_its_size()
        {
            var queue = new SafeSyncUserAccountQueue(1);
            // An upsert without an Account throws, but a MissingDelete without one is accepted.
            // That entry fills the size of 1, so the next enqueue throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => queue.Enqueue("ctx", new SyncUserAccount { ExternalId = "x" }, SyncQueueOperation.Upsert));
            queue.Enqueue("ctx", new SyncUserAccount { ExternalId = "gone" }, SyncQueueOperation.MissingDelete);
            Assert.Throws<InvalidOperationException>(() => queue.Enqueue("ctx", User("y"), SyncQueueOperation.Upsert));
        }

        [Fact]
        public void Digest_repository_replaces_by_external_id()
        {
            var repository = new SafeSyncUserAccountRepository();
            // A second upsert with the same external id replaces the first, so the count stays 1.
            repository.Upsert(new DigestUserAccount { ExternalId = "a", Digest = "1" });
            repository.Upsert(new DigestUserAccount { ExternalId = "a", Digest = "2" });
            Assert.Equal(1, repository.Count());
            Assert.Equal("2", repository.Get("a").Digest);
            Assert.Null(repository.Get("b"));
            // An entry without an external id is rejected.
            Assert.Throws<ArgumentException>(() => repository.Upsert(new DigestUserAccount()));
            // Remove answers whether an entry was there, so a second remove returns false.
            Assert.True(repository.Remove("a"));
            Assert.False(repository.Remove("a"));
        }

        [Fact]
        public void Digest_builder_hashes_values_each_followed_by_a_hash_sign()
        {
            // Each Append adds its value followed by "#". The digest is the lowercase hex SHA-1 of
            // the UTF-8 text, and MD5 gives a different result.
            var digest = new AldaNexDigestBuilder(AldaNexDigestBuilder.DigestAlgorithm.SHA1).Append("a").Append("b");
            Assert.Equal("a#b#", digest.ToString());
            Assert.Equal(BitConverter.ToString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes("a#b#"))).Replace("-", "").ToLowerInvariant(), digest.DigestAsHexString());
            Assert.NotEqual(new AldaNexDigestBuilder(AldaNexDigestBuilder.DigestAlgorithm.MD5).Append("a").Append("b").DigestAsHexString(), digest.DigestAsHexString());
        }
    }
}
