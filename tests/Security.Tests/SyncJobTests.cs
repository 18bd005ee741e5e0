/*
 * Integration tests that drive a running connector through the shared ConnectorFixture and a live
 * directory found through the LDAPURI environment variable: they send JSON commands, add, move and
 * delete directory entries, and read back what the cloud stub kept under its _control lists.
 * Syncs, notifications and uploads happen asynchronously, so most checks poll with
 * ConnectorFixture.WaitFor, and SyncUntil also re-sends the sync command on each try. Some tests
 * build DirectoryService and the poll worker directly rather than going through the fixture. Tests
 * that change the static settings or the connector's config file restore them in finally blocks,
 * so later tests start from the same state.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Connector.Workers;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in the "connector" collection share one ConnectorFixture instance, and xUnit does not
    /// run tests of one collection in parallel.
    /// </summary>
    [Collection("connector")]
    public class SyncJobTests
    {
        /// <summary>
        /// Base DN of the test domain; every DN in these tests is built on it.
        /// </summary>
        private const string Base = "DC=test,DC=aldanex,DC=lan";
        private readonly ConnectorFixture _connector;

        public SyncJobTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        private static LdapConnection Directory()
        {
            // Only the host of LDAPURI is used; the session uses LDAP version 3 with a Negotiate
            // bind under the current credentials, and the caller disposes the connection.
            var connection = new LdapConnection(new LdapDirectoryIdentifier(new Uri(Environment.GetEnvironmentVariable("LDAPURI")).Host));
            connection.SessionOptions.ProtocolVersion = 3;
            connection.AuthType = AuthType.Negotiate;
            connection.Bind();
            return connection;
        }

        private static string NewUser(LdapConnection directory, string ou)
        {
            // Eight hex characters of a new GUID keep names unique across runs, so entries left by
            // an earlier run do not collide with new ones.
            var name = "sync" + Guid.NewGuid().ToString("N").Substring(0, 8);
            directory.SendRequest(new AddRequest("CN=" + name + ",OU=" + ou + "," + Base, new DirectoryAttribute("objectClass", "user"),
                new DirectoryAttribute("sAMAccountName", name), new DirectoryAttribute("givenName", "Sync"), new DirectoryAttribute("sn", name),
                new DirectoryAttribute("mail", name + "@test.aldanex.lan")));
            return name;
        }

        private JToken[] Kept(string list, Func<JToken, bool> match)
        {
            // Reads the stub's kept list "_control/" + list; a reply that is not a JSON array
            // counts as empty, and match filters the entries.
            return (_connector.Get("_control/" + list) as JArray ?? new JArray()).Where(match).ToArray();
        }

        /// <summary>A sync request that arrives while a sync runs is dropped, so it is repeated.</summary>
        private void SyncUntil(Func<bool> condition, string what)
        {
            // The command is re-sent on every try, and the 2 s pause gives the sync time to upload
            // before the condition is checked.
            ConnectorFixture.WaitFor(() =>
            {
                _connector.Command("{\"cmd\":\"synchronize_users\"}");
                System.Threading.Thread.Sleep(2000);
                return condition();
            }, what);
        }

        [Fact]
        public void Synchronize_users_sends_the_users_of_the_configured_OUs_with_managers_and_groups()
        {
            // The first request must be accepted with "ok" before the loop that repeats it until
            // both users are kept.
            Assert.Equal("ok", (string)_connector.Command("{\"cmd\":\"synchronize_users\"}")["result"]);
            SyncUntil(() => new[] { "bob.berg", "dave.dunn" }.All(n => Kept("users", u => (string)u["user"]["samaccountname"] == n).Any()), "bob.berg and dave.dunn in the cloud");

            // ToDictionary throws if any samaccountname appears twice among the kept users
            // entries.
            var users = Kept("users", u => true).ToDictionary(u => (string)u["user"]["samaccountname"], u => u["user"]);
            Assert.Equal("CN=Alice Anders,OU=Sales," + Base, (string)users["bob.berg"]["manager_dn"]);
            Assert.Equal("CN=Sales Team,OU=Sales," + Base, (string)users["bob.berg"]["member-of"]);
            Assert.Contains("dave.dunn", users.Keys);
            Assert.DoesNotContain("frank.fox", users.Keys);
            // The kept fields and ous lists must include the mail attribute and the Sales OU.
            Assert.Contains(Kept("fields", f => true), f => f["fields"].Any(n => (string)n == "mail"));
            Assert.Contains(Kept("ous", o => true), o => o["ous"].Any(ou => (string)ou["dn"] == "OU=Sales," + Base));
        }

        [Fact]
        public void Directory_changes_reach_the_cloud_as_upserts_out_of_scope_candidates_and_deletes()
        {
            using (var directory = Directory())
            {
                var moved = NewUser(directory, "Sales");
                var deleted = NewUser(directory, "Engineering");
                // Both users must be upserted before they are moved or deleted, so those later
                // changes are not mixed up with the creation.
                ConnectorFixture.WaitFor(() => Kept("upserts", u => (string)u["samaccountname"] == moved).Any() && Kept("upserts", u => (string)u["samaccountname"] == deleted).Any(), "the new users' upserts");

                // Moves the user into OU=Disabled under the same RDN, which takes it out of the
                // target OUs.
                directory.SendRequest(new ModifyDNRequest("CN=" + moved + ",OU=Sales," + Base, "OU=Disabled," + Base, "CN=" + moved));
                ConnectorFixture.WaitFor(() => Kept("delete_candidates", c => ((string)c["distinguished-name"]).StartsWith("CN=" + moved + ",OU=Disabled")).Any(), "the moved user's delete candidate");
                // Last() picks the newest candidate for this name, since earlier entries may exist
                // for the same prefix.
                Assert.Equal("InvalidOuDelete", (string)Kept("delete_candidates", c => ((string)c["distinguished-name"]).StartsWith("CN=" + moved)).Last()["reason"]);

                // The external-id of the newest upsert is the id that the destroy request must
                // carry in its query.
                var deletedId = (string)Kept("upserts", u => (string)u["samaccountname"] == deleted).Last()["external-id"];
                directory.SendRequest(new DeleteRequest("CN=" + deleted + ",OU=Engineering," + Base));
                ConnectorFixture.WaitFor(() => Kept("destroyed", d => (string)d["query"]["id"] == deletedId).Any(), "the deleted user's destroy");
                // Removes the moved user so that no test entries are left in the directory;
                // nothing waits for the result.
                directory.SendRequest(new DeleteRequest("CN=" + moved + ",OU=Disabled," + Base));
            }
        }

        private static DirectoryService Service()
        {
            // A direct directory service for the test domain with a 30 s connection timeout, used
            // by tests that bypass the running connector.
            return new DirectoryService(new LdapConnectionConfiguration { DnsDomainName = "test.aldanex.lan", NTDomainName = "TEST", UseServerDnsName = true, ConnectionTimeout = TimeSpan.FromSeconds(30) });
        }

        [Fact]
        public void The_poll_workers_own_loop_queues_the_users_when_persistent_queueing_is_off()
        {
            var settings = AldaNex.Enterprise.Connector.Properties.Settings.Default;
            // Settings.Default is static and shared, so the finally block sets QueueSyncUsers back
            // to true even when an assert fails.
            settings["QueueSyncUsers"] = false;
            try
            {
                var config = new Configuration();
                config.DirectoryService.BaseDN = Base;
                config.UserSync.TargetUserContainers.Add("OU=Sales," + Base);
                var queue = new SafeSyncUserAccountQueue(1000);
                using var directory = Service();
                var worker = new DirectorySyncPollWorker(null, config, directory, new ConnectorEventService(config.Connector),
                    new SafeSyncUserAccountRepository(), queue, new SafeGroupRepository(), new AutoResetEvent(false));

                // OneLoop runs one pass on the test thread with its own stop handle, so the worker
                // thread is never started.
                worker.OneLoop(new AutoResetEvent(false));

                // With persistent queueing off, Bob Berg from the Sales target must land in the
                // in-memory queue passed to the worker.
                Assert.Contains(queue, e => e.Entry.Account.DistinguishedName == "CN=Bob Berg,OU=Sales," + Base);
            }
            finally
            {
                settings["QueueSyncUsers"] = true;
            }
        }

        [Fact]
        public void A_page_the_directory_refuses_throws_its_error_when_there_is_no_reconnect()
        {
            using var directory = Service();
            // The change notification control takes only (objectClass=*), so the DC refuses this page.
            var notification = new DirectoryControl("1.2.840.113556.1.4.528", null, true, true);

            Assert.Throws<InvalidConnectionStateException>(() =>
                directory.LazyPageSearch(Base, "(objectClass=user)", SearchScope.Subtree, new[] { "cn" }, controls: new[] { notification }).ToList());
        }

        [Fact]
        public void Users_without_the_required_attributes_or_logon_name_are_not_valid()
        {
            var attributes = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>
            {
                { "objectGUID", new System.Collections.Generic.HashSet<string> { Guid.NewGuid().ToString() } },
                { "givenName", new System.Collections.Generic.HashSet<string> { "Ann" } },
                { "sn", new System.Collections.Generic.HashSet<string> { "Lee" } },
                { "sAMAccountName", new System.Collections.Generic.HashSet<string> { "ann.lee" } }
            };
            var user = new AldaNex.Enterprise.Models.SyncUserAccount { Account = new AldaNex.Enterprise.Models.DirectoryUserAccount(attributes) };
            System.Collections.Generic.List<string> missing;

            // All attributes needed for the SamAccountName format are present, but no mail, so the
            // Email format fails.
            Assert.True(user.IsValid(AldaNex.Enterprise.Contracts.UserAccountNameFormat.SamAccountName, out missing));
            Assert.False(user.IsValid(AldaNex.Enterprise.Contracts.UserAccountNameFormat.Email, out missing));
            attributes.Remove("sn");
            Assert.False(user.IsValid(AldaNex.Enterprise.Contracts.UserAccountNameFormat.SamAccountName, out missing));
            // After sn is removed, the out list names exactly the one missing attribute.
            Assert.Equal(new[] { "sn" }, missing);
        }

        [Fact]
        public void Health_check_puts_a_report_with_the_domain_counts()
        {
            // The count is taken first so that an older report cannot satisfy the wait below.
            var before = Kept("health", h => true).Length;
            Assert.Equal("ok", (string)_connector.Command("{\"cmd\":\"health_check_req\"}")["result"]);
            ConnectorFixture.WaitFor(() => Kept("health", h => true).Length > before, "a health report");

            var report = (string)Kept("health", h => true).Last()["xml"];
            Assert.Contains("<name>" + Base + "</name>", report);
            Assert.Contains("<canReachDC>true</canReachDC>", report);
            // The regex requires a count of at least 1 with no leading zero, so 0 fails.
            Assert.Matches("<potentialUserCount>[1-9][0-9]*</potentialUserCount>", report);
            Assert.Contains(Kept("events", e => true), e => (string)e["event-type-id"] == "41");
        }

        [Fact]
        public void Security_group_filter_makes_the_users_outside_the_group_out_of_scope()
        {
            SyncUntil(() => Kept("users", u => (string)u["user"]["samaccountname"] == "dave.dunn").Any(), "dave.dunn in the cloud");
            // Single() requires exactly one kept users entry for the name; the users list keys the
            // id as external_id, while delete_candidates uses external-id.
            var dave = (string)Kept("users", u => (string)u["user"]["samaccountname"] == "dave.dunn").Single()["external_id"];
            var bob = (string)Kept("users", u => (string)u["user"]["samaccountname"] == "bob.berg").Single()["external_id"];
            // The filter is applied on reload only together with an OU change.
            var original = System.IO.File.ReadAllText(_connector.ConfigFile);
            // Adds an empty OU=Nothing target together with a Sales Team group filter, so the
            // reload sees an OU change and applies the filter.
            System.IO.File.WriteAllText(_connector.ConfigFile, original
                .Replace("</ous>", "<ou>OU=Nothing," + Base + "</ou></ous><securitygroupfilters><sg>CN=Sales Team,OU=Sales," + Base + "</sg></securitygroupfilters>"));
            try
            {
                Assert.Equal("ok", (string)_connector.Command("{\"cmd\":\"reload_config\"}")["result"]);
                SyncUntil(() => Kept("delete_candidates", c => (string)c["external-id"] == dave).Any(), "dave.dunn as a delete candidate");

                Assert.Equal("InvalidOuDelete", (string)Kept("delete_candidates", c => (string)c["external-id"] == dave).Last()["reason"]);
                // Bob, a member of the filter group, must get no delete candidate, while Dave's
                // has reason InvalidOuDelete.
                Assert.Empty(Kept("delete_candidates", c => (string)c["external-id"] == bob));
            }
            finally
            {
                // Restoring the file, reloading, and syncing until Dave is kept again returns the
                // connector to its first state for later tests.
                System.IO.File.WriteAllText(_connector.ConfigFile, original);
                _connector.Command("{\"cmd\":\"reload_config\"}");
                SyncUntil(() => Kept("users", u => (string)u["external_id"] == dave).Any(), "dave.dunn back in the cloud");
            }
        }
    }
}
