using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Connector.Handlers;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Security.Principal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The account jobs sent through the cloud stand-in to the console, against users each test
    /// makes in the Samba DC (unique names, deleted afterwards).
    /// </summary>
    [Collection("connector")]
    public class AccountJobTests : IDisposable
    {
        /// <summary>
        /// If these variables are unset, Host and BaseDN are null and MailDomain is just "@", so
        /// every name and bind below depends on the environment test.sh exports.
        /// </summary>
        private static readonly string Host = Environment.GetEnvironmentVariable("ADDC_HOST");
        private static readonly string BaseDN = Environment.GetEnvironmentVariable("ADDC_BASEDN");
        private static readonly string MailDomain = "@" + Environment.GetEnvironmentVariable("ADDC_DNSDOMAIN");
        /// <summary>
        /// Initial unicodePwd of each new user; the change test also uses it as the correct old
        /// password.
        /// </summary>
        private const string Password = "Start-Pass#2024";

        /// <summary>
        /// The first 8 hex digits of a GUID ("N" has no hyphens), so each test instance gets
        /// distinct account, OU and DN names.
        /// </summary>
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly ConnectorFixture _connector;
        private readonly LdapConnection _ldap;
        /// <summary>
        /// DNs that Dispose deletes, in insertion order.
        /// </summary>
        private readonly List<string> _created = new List<string>();

        public AccountJobTests(ConnectorFixture connector)
        {
            _connector = connector;
            // Bound with the service account's Kerberos ticket; GSSAPI seals the connection, which unicodePwd needs.
            _ldap = new LdapConnection(Host) { AuthType = AuthType.Negotiate };
            _ldap.SessionOptions.ProtocolVersion = 3;
            _ldap.Bind();
        }

        private string NewUser()
        {
            // The count is read before the Add in this method, so the first user of a test is e.g.
            // "acct-1a2b3c4d-0" and the next "acct-1a2b3c4d-1".
            var sam = "acct-" + _run + "-" + _created.Count;
            var dn = "CN=" + sam + ",OU=Sales," + BaseDN;
            // unicodePwd must be the password wrapped in double quotes and encoded as UTF-16LE
            // (Encoding.Unicode); userAccountControl 512 is a normal, enabled account.
            _ldap.SendRequest(new AddRequest(dn, new DirectoryAttribute("objectClass", "user"), new DirectoryAttribute("sAMAccountName", sam),
                new DirectoryAttribute("mail", sam + MailDomain), new DirectoryAttribute("unicodePwd", Encoding.Unicode.GetBytes("\"" + Password + "\"")),
                new DirectoryAttribute("userAccountControl", "512")));
            // Recorded only after the add succeeds, so a failed add leaves nothing for Dispose.
            _created.Add(dn);
            return dn;
        }

        /// <summary>
        /// Takes the text between "CN=" and the first comma, e.g. "CN=acct-x-0,OU=Sales,..." gives
        /// "acct-x-0"; a CN containing an escaped comma would be cut short.
        /// </summary>
        private static string Sam(string dn) => dn.Substring(3, dn.IndexOf(',') - 3);

        /// <summary>
        /// Base-scope search that returns only the requested attributes; for a DN that doesn't
        /// exist, the search throws, which the rejected-provisioning test relies on.
        /// </summary>
        private SearchResultEntry Entry(string dn, params string[] attributes) =>
            ((SearchResponse)_ldap.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attributes))).Entries[0];

        /// <summary>
        /// Returns null when the attribute is absent, and throws if it holds more than one value.
        /// </summary>
        private string Read(string dn, string attribute) => (string)Entry(dn, attribute).Attributes[attribute]?.GetValues(typeof(string)).Single();

        /// <summary>
        /// True when a simple bind over LDAPS port 636 succeeds; only error 49 (invalid
        /// credentials) yields false, and any other LDAP error propagates and fails the test.
        /// </summary>
        private static bool Binds(string dn, string password)
        {
            using (var user = new LdapConnection(new LdapDirectoryIdentifier(Host, 636)) { AuthType = AuthType.Basic, Credential = new NetworkCredential(dn, password) })
            {
                // LDAPS, trusted through LDAPTLS_CACERT (the DC's CA), since Samba refuses simple binds in the clear.
                user.SessionOptions.SecureSocketLayer = true;
                try { user.Bind(); return true; }
                catch (LdapException e) when (e.ErrorCode == 49) { return false; }
            }
        }

        private JObject Command(JObject fields) => _connector.Command(fields.ToString(), encrypt: true);

        /// <summary>
        /// Gives e.g. "failed/2"; a missing reason token concatenates as empty, giving "failed/".
        /// </summary>
        private static string Outcome(JObject reply) => reply["result"] + "/" + reply["reason"];

        [Fact]
        public void Password_change_needs_the_right_old_password_and_one_the_policy_takes_then_the_user_binds_with_the_new_one()
        {
            var dn = NewUser();
            // Sends both the DN and the sAMAccountName with attr "samaccountname", so the job can
            // find the user either way.
            JObject Change(string old, string next) => Command(new JObject { ["cmd"] = "pwdchange_req", ["dn"] = dn, ["user"] = Sam(dn), ["attr"] = "samaccountname", ["pass"] = old, ["newpass"] = next });

            // The DC's errors arrive as "00000056: ..." and "0000052D: ..." and map to the fail reasons.
            Assert.Equal("failed/" + (int)ChangePasswordFailReason.InvalidCredentials, Outcome(Change("Wrong-Pass#2024", "Next-Pass#2025")));
            // Both failures come before the successful change, because after it the original
            // password no longer works.
            Assert.Equal("failed/" + (int)ChangePasswordFailReason.PasswordRestriction, Outcome(Change(Password, "short")));
            var changed = Change(Password, "Next-Pass#2025");
            Assert.Equal("pwdchange_rsp/ok", changed["cmd"] + "/" + changed["result"]);
            // Binding as the user proves the DC stored the new password, not just that the
            // connector replied ok.
            Assert.True(Binds(dn, "Next-Pass#2025"));
            Assert.False(Binds(dn, "Wrong-Pass#2024"));
        }

        [Fact]
        public void Password_reset_falls_back_from_a_stale_dn_to_the_user_name_and_clears_a_lockout()
        {
            var dn = NewUser();
            // Writing the current time as a FILETIME into lockoutTime locks the account; the next
            // assertion checks the computed lockout flag (16).
            _ldap.SendRequest(new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "lockoutTime", DateTime.UtcNow.ToFileTimeUtc().ToString()));
            Assert.Equal("16", Read(dn, "msDS-User-Account-Control-Computed"));

            // The DN names an entry that doesn't exist, so the reset only succeeds if the
            // connector falls back to the sAMAccountName.
            var reply = Command(new JObject { ["cmd"] = "pwdreset_req", ["dn"] = "CN=moved-" + _run + ",OU=Sales," + BaseDN, ["user"] = Sam(dn), ["attr"] = "samaccountname", ["pass"] = "Reset-Pass#2025" });

            Assert.Equal("pwdreset_rsp_2/ok", reply["cmd"] + "/" + reply["result"]);
            // A lockoutTime of 0 shows that the reset also cleared the lockout.
            Assert.Equal("0", Read(dn, "lockoutTime"));
            Assert.True(Binds(dn, "Reset-Pass#2025"));
        }

        [Fact]
        public void Password_jobs_fail_for_an_unknown_user_and_are_refused_for_a_dn_outside_the_domain()
        {
            // Neither the DN nor the name exists, so resolution fails before any reset is tried.
            var unknown = Command(new JObject { ["cmd"] = "pwdreset_req", ["dn"] = "CN=nobody-" + _run + ",OU=Sales," + BaseDN, ["user"] = "nobody-" + _run, ["attr"] = "samaccountname", ["pass"] = "Reset-Pass#2025" });
            Assert.Equal("failed/" + (int)ResetPasswordFailReason.UnableToResolveUserName, Outcome(unknown));

            // The DN's domain components differ from BaseDN, and the request carries no user or
            // attr.
            var outside = new JObject { ["cmd"] = "pwdchange_req", ["dn"] = "CN=acct-" + _run + ",OU=Sales,DC=other,DC=lan", ["pass"] = Password, ["newpass"] = "Next-Pass#2025" };
            // Posted directly, unencrypted, because the refusal text arrives in
            // payload.flatresponse, while Command reads only payload.body.
            var text = _connector.Http.PostAsync("_control/command", new StringContent(outside.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Unable to process unknown command [pwdchange_req] due to Either DN or ObjPath is not matched", (string)JObject.Parse(text)["reply"]["payload"]["flatresponse"]);
        }

        [Fact]
        public void Account_status_by_external_id_or_email_shows_in_user_account_control_and_pwd_last_set()
        {
            var dn = NewUser();
            // The external id is the base64 of the objectGUID bytes, the same form provisioning
            // returns.
            var externalId = Convert.ToBase64String((byte[])Entry(dn, "objectGUID").Attributes["objectGUID"].GetValues(typeof(byte[]))[0]);
            // Sent unencrypted; dn is always included, and key selects whether external_id or the
            // email in "user" identifies the account.
            JObject Status(string key, string value, UserAccountStatus status) =>
                _connector.Command(new JObject { ["cmd"] = "user_set_status_req", ["dn"] = dn, [key] = value, ["status"] = ((int)status).ToString() }.ToString());

            Assert.Equal("ok", (string)Status("external_id", externalId, UserAccountStatus.Disabled)["result"]);
            // 514 is 512 plus the disabled flag 2; re-enabling brings it back to 512.
            Assert.Equal("514", Read(dn, "userAccountControl"));
            Assert.Equal("ok", (string)Status("user", Sam(dn) + MailDomain, UserAccountStatus.Enabled)["result"]);
            Assert.Equal("512", Read(dn, "userAccountControl"));
            Assert.Equal("ok", (string)Status("user", Sam(dn) + MailDomain, UserAccountStatus.PasswordExpired)["result"]);
            // Marking the password expired shows up as pwdLastSet 0.
            Assert.Equal("0", Read(dn, "pwdLastSet"));
            // The service has no way to lock an account; its error still comes back as a result.
            Assert.Equal("error", (string)Status("user", Sam(dn) + MailDomain, UserAccountStatus.Locked)["result"]);
            Assert.Equal("failed/" + (int)UserAccountStatusFailReason.UnableToResolveUserName, Outcome(Status("user", "nobody-" + _run + MailDomain, UserAccountStatus.Disabled)));
        }

        /// <summary>
        /// Values go into the XML as they are, without escaping, so they must not contain quotes or
        /// angle brackets; e.g. ("title", "Engineer") gives &lt;attribute name="title"
        /// value="Engineer" type="ldap" operation="upsert"/&gt;.
        /// </summary>
        private static string Attribute(string name, string value, string operation = "upsert", string type = "ldap") =>
            string.Format("<attribute name=\"{0}\" value=\"{1}\" type=\"{2}\" operation=\"{3}\"/>", name, value, type, operation);

        /// <summary>Queues a provisioning request at the stand-in, sends update_users and returns the result the connector PUT back.</summary>
        private JObject Provision(string externalId, params string[] attributes)
        {
            // The tests pass an empty external_id when creating a user and the external_id
            // returned by the create when updating it.
            var xml = "<user><external_id>" + externalId + "</external_id><attributes>" + string.Concat(attributes) + "</attributes></user>";
            var id = (string)JObject.Parse(_connector.Http.PostAsync("_control/provisioning", new StringContent(xml)).Result.Content.ReadAsStringAsync().Result)["user_id"];
            // The reply only acknowledges update_users; the provisioning result is PUT back later,
            // so it has to be polled for.
            var reply = _connector.Command("{\"cmd\":\"update_users\"}");
            Assert.Equal("update_user_rsp/ok", reply["cmd"] + "/" + reply["result"]);
            JToken result = null;
            ConnectorFixture.WaitFor(() => (result = _connector.Get("_control/provisioning_results")?.FirstOrDefault(r => (string)r["user_id"] == id)) != null, "provisioning result " + id);
            return (JObject)result;
        }

        [Fact]
        public void Provisioning_creates_a_user_with_its_ou_and_group_then_moves_and_updates_it_and_puts_the_results_back()
        {
            var ou = "OU=prov-" + _run + ",OU=Sales," + BaseDN;
            var group = "CN=Sales Team,OU=Sales," + BaseDN;
            var moved = "CN=prov-" + _run + ",OU=Engineering," + BaseDN;
            // Registered before provisioning so Dispose removes them even if the test fails
            // midway; a DN that never came to exist is skipped by the catch in Dispose.
            _created.Add(ou);
            _created.Add(moved);

            // The user's DN lies in an OU that doesn't exist yet; sAMAccountName and unicodePwd
            // use operation "create", and status has type "aldanex" instead of "ldap".
            var created = Provision("", Attribute("distinguishedName", "CN=prov-" + _run + "," + ou), Attribute("sAMAccountName", "prov-" + _run, "create"),
                Attribute("unicodePwd", Password, "create"), Attribute("status", "1", type: "aldanex"), Attribute("memberOf", group));

            // An empty error_description ends the string with the slash.
            Assert.Equal("true/1/", created["success"] + "/" + created["user_status"] + "/" + created["error_description"]);
            var user = Entry("CN=prov-" + _run + "," + ou, "objectGUID", "memberOf", "userAccountControl");
            // The external_id must equal the base64 objectGUID of the created entry, which links
            // the later update to this user.
            Assert.Equal((string)created["external_id"], Convert.ToBase64String((byte[])user.Attributes["objectGUID"].GetValues(typeof(byte[]))[0]));
            Assert.Equal(group, (string)user.Attributes["memberOf"][0]);
            Assert.Equal("512", (string)user.Attributes["userAccountControl"][0]);

            // Updating by external_id with a new distinguishedName moves the user to Engineering,
            // status 2 disables it, and an empty memberOf drops the group.
            var updated = Provision((string)created["external_id"], Attribute("distinguishedName", moved), Attribute("title", "Engineer"),
                Attribute("status", "2", type: "aldanex"), Attribute("memberOf", ""));

            Assert.Equal("true/2", updated["success"] + "/" + updated["user_status"]);
            Assert.Equal("Engineer", Read(moved, "title"));
            Assert.Equal("514", Read(moved, "userAccountControl"));
            // Read returns null because memberOf is no longer present on the moved user.
            Assert.Null(Read(moved, "memberOf"));
        }

        [Fact]
        public void Provisioning_reports_an_attribute_the_directory_rejects_and_leaves_no_user()
        {
            var dn = "CN=prov-bad-" + _run + ",OU=Sales," + BaseDN;

            // The directory rejects the unknown attribute, and the result must name it in quotes.
            var result = Provision("", Attribute("distinguishedName", dn), Attribute("sAMAccountName", "prov-bad-" + _run, "create"), Attribute("noSuchAttribute", "x"));

            Assert.Equal("false", (string)result["success"]);
            Assert.Contains("'noSuchAttribute'", (string)result["error_description"]);
            // Entry throws because the user was never created or was removed.
            Assert.Throws<DirectoryOperationException>(() => Entry(dn));
        }

        [Fact]
        public void User_deleted_removes_the_digest_from_the_cache_of_the_domain_that_holds_it()
        {
            var forest = new ForestConnectorController(new Configuration());
            var domain = new ConnectorController(forest, new Configuration());
            forest.Add(domain);
            // UserRepository is non-public, so it is read by reflection; if that property were
            // renamed, GetProperty would return null and this line would throw.
            var cache = (IUserDigestRepository)typeof(ConnectorController).GetProperty("UserRepository", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(domain);
            cache.Upsert(new DigestUserAccount { ExternalId = "gone-" + _run, DistinguishedName = "CN=gone," + BaseDN, Digest = "0" });
            var handler = new ForestUserDeletedCommandHandler(forest);
            var request = new CommandMessage();
            request.WriteLine("cmd", "user_deleted");
            request.WriteLine("external_id", "gone-" + _run);

            Assert.True(handler.CanHandle("user_deleted", request));
            Assert.Equal("ok", handler.Handle(request).ReadLine("result"));
            Assert.Null(cache.Get("gone-" + _run));
            // Handling the same request again fails, because the digest is already gone.
            Assert.Equal("failed", handler.Handle(request).ReadLine("result"));
        }

        [Fact]
        public void Authentication_and_permission_requests_resolve_the_name_and_stop_at_the_windows_calls()
        {
            var dn = NewUser();
            // attr defaults to "email"; the password is always the user's real one, so any failure
            // comes from resolution or the logon call.
            JObject Authenticate(string userDN, string email, string attribute = "email") => Command(new JObject { ["cmd"] = "auth_req", ["dn"] = userDN, ["user"] = email, ["attr"] = attribute, ["pass"] = Password });

            // Neither the DN nor the email names a user, so no logon is tried.
            Assert.Equal("failed/" + (int)AuthenticationFailReason.UnableToResolveUserName, Outcome(Authenticate("CN=nobody-" + _run + ",OU=Sales," + BaseDN, "nobody-" + _run + MailDomain)));
            // A stale DN falls back to the email, which resolves to the sAMAccountName; the logon as
            // DOMAIN\sAMAccountName (NTAccount, LogonUser) needs Windows.
            Assert.Equal("error/" + (int)SecurityOperationErrorReason.InternalError, Outcome(Authenticate("CN=moved-" + _run + ",OU=Sales," + BaseDN, Sam(dn) + MailDomain)));
            Assert.Contains(_connector.Get("_control/events"), e => (string)e["notes"] == "Unable to validate credentials for user [" + Sam(dn) + MailDomain + "] due to error 'Windows Principal functionality is not supported on this platform.'");
            // distinguishedName is a login attribute the handler takes, so the logon is tried.
            Assert.Equal("error/" + (int)SecurityOperationErrorReason.InternalError, Outcome(Authenticate(dn, dn, "distinguishedName")));

            // Sent unencrypted; the permission set field carries the platform error text even
            // though the result is ok.
            var permission = _connector.Command(new JObject { ["cmd"] = "permission_req", ["objpath"] = dn }.ToString());
            Assert.Equal("ok/Windows Principal functionality is not supported on this platform.", permission["result"] + "/" + permission["permissionset"]);
        }

        /// <summary>
        /// Matches the Try methods' signature with an out parameter, so their method groups can be
        /// converted and passed to Maps.
        /// </summary>
        private delegate bool TryMap<T>(Win32Exception exception, out T reason);

        private static void Maps<T>(TryMap<T> map, int code, T expected)
        {
            // Each map must return true exactly when the expected reason is not the enum's zero
            // value (default(T)), and its out value must equal expected in both cases.
            Assert.Equal(!expected.Equals(default(T)), map(new Win32Exception(code), out var reason));
            Assert.Equal(expected, reason);
        }

        [Fact]
        public void Win32_codes_map_to_the_fail_reasons_of_each_job()
        {
            var logon = (TryMap<AuthenticationFailReason>)Win32ExceptionExtensions.TryGetAuthenticationFailReason;
            var change = (TryMap<ChangePasswordFailReason>)Win32ExceptionExtensions.TryGetChangePasswordFailReason;
            var reset = (TryMap<ResetPasswordFailReason>)Win32ExceptionExtensions.TryGetResetPasswordFailReason;
            var status = (TryMap<UserAccountStatusFailReason>)Win32ExceptionExtensions.TryUserAccountStatusFailReason;
            Maps(logon, 0x52F, AuthenticationFailReason.AccountRestriction);
            Maps(logon, 0x530, AuthenticationFailReason.InvalidLogonHours);
            Maps(logon, 0x531, AuthenticationFailReason.InvalidWorkstation);
            Maps(logon, 0x532, AuthenticationFailReason.PasswordExpired);
            Maps(logon, 0x533, AuthenticationFailReason.AccountDisabled);
            Maps(logon, 0x701, AuthenticationFailReason.AccountExpired);
            Maps(logon, 0x773, AuthenticationFailReason.PasswordMustChange);
            Maps(logon, 0x525, AuthenticationFailReason.UnableToResolveUserName);
            Maps(change, 0x52E, ChangePasswordFailReason.InvalidCredentials);
            Maps(change, 0x533, ChangePasswordFailReason.AccountDisabled);
            Maps(change, 0x775, ChangePasswordFailReason.AccountLockedOut);
            Maps(change, 0x525, ChangePasswordFailReason.UnableToResolveUserName);
            // Both this code and 0x52E for status are checked against None, so the method must
            // report them as unmapped.
            Maps(change, 0x5, ChangePasswordFailReason.None);
            Maps(reset, 0x525, ResetPasswordFailReason.UnableToResolveUserName);
            Maps(status, 0x525, UserAccountStatusFailReason.UnableToResolveUserName);
            Maps(status, 0x52E, UserAccountStatusFailReason.None);
        }

        /// <summary>
        /// TreeDeleteControl deletes an entry together with its children, so a created OU goes with
        /// any user still inside it.
        /// </summary>
        public void Dispose()
        {
            foreach (var dn in _created)
            {
                try
                {
                    var delete = new DeleteRequest(dn);
                    delete.Controls.Add(new TreeDeleteControl());
                    _ldap.SendRequest(delete);
                }
                catch (DirectoryOperationException)
                {
                    // Not created (the test failed before) or already gone.
                }
            }
            // Closed only after all deletes, since they go through this connection.
            _ldap.Dispose();
        }
    }
}
