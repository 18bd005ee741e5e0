/*
 * Decides whether a directory user must be sent on, and builds the payload that carries it. For
 * Update and Upsert, DoesUserNeedToSync looks up the stored digest by external id and copies its
 * algorithm onto the user. It then rebuilds the digest with CreateDigest and compares the two, so
 * an unchanged user is skipped. CreateDigest, ToXml and ToJson read the same account fields and
 * the same configured custom attribute names. In advanced directory mode all three get custom
 * values through AttributeToString, which joins multi-valued attributes.
 * PopulateDefaultValueForMissingAttributes fills attributes and blank names in place from
 * application settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Utils;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.DirectoryServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using log4net;
using AldaNex.Enterprise.Connector.Properties;

namespace AldaNex.Enterprise.Connector.Extensions
{
    /// <summary>
    /// Holds no state apart from the shared logger, and every public method extends
    /// SyncUserAccount.
    /// </summary>
    public static class SyncUserAccountExtensions
    {
        /// <summary>
        /// Advanced-mode digest: it hashes only the configured custom attribute names, in
        /// configuration order, each rendered by AttributeToString. Fields such as names or email
        /// count only if they sit in the Attributes dictionary under a configured name. Reordering
        /// the configured names makes every stored digest mismatch.
        /// </summary>
        private static string AdvancedCreateDigest(this SyncUserAccount user, DirectorySyncConfiguration synConfig)
        {
            // The builder uses the user's Algorithm, which DoesUserNeedToSync copies from the
            // stored digest so that both hex strings come from the same algorithm.
            var digestBuilder = new AldaNexDigestBuilder(user.Algorithm);
            foreach (var attrName in synConfig.CustomUserAttributeNames)
            {
                digestBuilder.Append(user.AttributeToString(attrName));
            }

            return digestBuilder.DigestAsHexString();
        }

        /// <summary>
        /// Builds the change-detection digest as a hex string. The same directory data must give
        /// the same string on every run, which is why case-insensitive values are lowercased and
        /// group DNs are sorted.
        /// </summary>
        public static string CreateDigest(this SyncUserAccount user, DirectorySyncConfiguration synConfig)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (user.Account == null)
                throw new ArgumentOutOfRangeException("user", "Account cannot be null");

            if (synConfig.IsAdvancedDirectoryMode)
            {
                return user.AdvancedCreateDigest(synConfig);
            }

            // Field order is part of the digest: the same values appended in another order give a
            // different hash and mark every stored user as changed.
            var account = user.Account;
            var digestBuilder = new AldaNexDigestBuilder(user.Algorithm);
            digestBuilder.Append(account.FirstName);
            digestBuilder.Append(account.LastName);
            // Email, SAM account name and UPN are lowercased, so a change of letter case alone
            // does not alter the digest. Null or empty values are appended unchanged.
            digestBuilder.Append(string.IsNullOrEmpty(account.Email) ? account.Email : account.Email.ToLower());    // Lowercase this for digest comparison purposes;
            digestBuilder.Append(account.DistinguishedName);
            // Group DNs are sorted with a case-insensitive ordinal comparer, so the order in which
            // memberships arrive does not matter. For example, 'CN=b' and 'cn=A' are taken as
            // 'cn=A' then 'CN=b' before ToDelimitedString joins them with ';'.
            digestBuilder.Append(user.GetGroupDNs().OrderBy(dn => dn, StringComparer.OrdinalIgnoreCase).ToDelimitedString(";"));
            digestBuilder.Append(string.IsNullOrEmpty(account.SamAccountName) ? account.SamAccountName : account.SamAccountName.ToLower());
            digestBuilder.Append(string.IsNullOrEmpty(account.UserPrincipalName) ? account.UserPrincipalName : account.UserPrincipalName.ToLower());
            // A null ControlFlags is treated as 0 before it is converted to an account status. The
            // "d" format appends the status as a decimal number.
            digestBuilder.Append(((UserAccountControlFlags)account.ControlFlags.GetValueOrDefault()).ToUserAccountStatus().ToString("d"));
            digestBuilder.Append(account.ManagerGuid);
            digestBuilder.Append(account.Company);
            digestBuilder.Append(account.Department);
            digestBuilder.Append(account.Title);

            // Each configured name gets one slot in configuration order, so an absent attribute
            // still adds an empty string and later values keep their positions.
            foreach (var customAttributeName in synConfig.CustomUserAttributeNames)
            {
                HashSet<string> customAttributeValue = null;
                string content = null;
                  // Only the first value the set yields is used here; multi-valued attributes are
                  // not joined as they are in AttributeToString.
                  if (account.Attributes.TryGetValue(customAttributeName, out customAttributeValue) && customAttributeValue != null)
                  {
                      if (customAttributeValue != null)
                          content = customAttributeValue.FirstOrDefault();
                  }
                  // The four-character text backslash-r-backslash-n, not an actual line break, is
                  // replaced with '__newline__' before hashing, the same as in AttributeToString.
                  digestBuilder.Append(content != null ? content.Replace("\\r\\n", "__newline__") : string.Empty); 
            }

            return digestBuilder.DigestAsHexString();
        }

        /// <summary>
        /// Renders one attribute as a string for the advanced digest and for advanced XML and JSON
        /// custom values. It returns an empty string when the account or its Attributes is null, or
        /// when the name is absent or maps to null.
        /// </summary>
        private static string AttributeToString(this SyncUserAccount user, string attrName)
        {
          var content = string.Empty;
          var account = user.Account;
            if (account != null && account.Attributes != null)
            {
                switch (attrName)
                {
                    // 'status' is computed from ControlFlags exactly as CreateDigest does; it is
                    // not read from Attributes.
                    case "status":
                          content = ((UserAccountControlFlags)account.ControlFlags.GetValueOrDefault()).ToUserAccountStatus().ToString("d");
                        break;
                    // Both spellings give the same sorted, ';'-joined group DN list used in the
                    // digest and payloads.
                    case "memberOf":
                    case "member-of":
                        content = user.GetGroupDNs().OrderBy(dn => dn, StringComparer.OrdinalIgnoreCase).ToDelimitedString(";");
                        break;
                    default:
                        {
                            HashSet<string> customAttributeValue = null;
                            if (account.Attributes.TryGetValue(attrName, out customAttributeValue) && customAttributeValue != null)
                            {
                                // Multi-valued attributes are sorted case-insensitively and joined
                                // with ';', so {"b","A"} becomes "A;b" whatever the set order.
                                if (customAttributeValue.Count > 1)
                                {
                                    content = customAttributeValue.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToDelimitedString(";");
                                }
                                else
                                {
                                    var item = customAttributeValue != null ? customAttributeValue.FirstOrDefault() : null;
                                    // An empty set makes FirstOrDefault return null, which becomes
                                    // an empty string.
                                    content = item != null ? item : string.Empty;
                                }
                                // Also applies to joined values, so every value gets the same
                                // newline placeholder.
                                content = content.Replace("\\r\\n", "__newline__");
                            }
                        }
                        break;
                }
            }

          return content;
        }

        /// <summary>
        /// Serializes the user to a single-line &lt;user&gt; element. Account and its Attributes
        /// must be non-null, since neither is checked here.
        /// </summary>
        public static string ToXml(this SyncUserAccount user, DirectorySyncConfiguration syncConfig, ConnectorConfiguration connectorConfig)
        {
            var account = user.Account;

            var userXml = new XElement("user");
            userXml.Add(new XElement("email", account.Email));
            userXml.Add(new XElement("manager_dn", account.Manager));
            userXml.Add(new XElement("manager_guid", account.ManagerGuid));
            userXml.Add(new XElement("company", account.Company));
            userXml.Add(new XElement("department", account.Department));
            userXml.Add(new XElement("title", account.Title));
            userXml.Add(new XElement("firstname", account.FirstName));
            userXml.Add(new XElement("lastname", account.LastName));
            userXml.Add(new XElement("status", ((UserAccountControlFlags)account.ControlFlags.GetValueOrDefault()).ToUserAccountStatus().ToString("d")));
            userXml.Add(new XElement("external-id", user.ExternalId));
            userXml.Add(new XElement("distinguished-name", account.DistinguishedName));
            userXml.Add(new XElement("samaccountname", account.SamAccountName));
            userXml.Add(new XElement("userprincipalname", account.UserPrincipalName));
            userXml.Add(new XElement("member-of", user.GetGroupDNs().OrderBy(dn => dn, StringComparer.OrdinalIgnoreCase).ToDelimitedString(";")));
            userXml.Add(new XElement("directory-id", connectorConfig.DirectoryId));
            // Configured names absent from the account are paired with a one-element set holding
            // an empty string, so each such name still produces an empty element.
            var attributesToSync = syncConfig.CustomUserAttributeNames.Where(cAttName => !account.Attributes.ContainsKey(cAttName)).Select(cAttName => new KeyValuePair<string, HashSet<string>>(cAttName, new HashSet<string>(new[] { string.Empty }))); 
            // Present attributes are kept only if configured and non-empty. A configured name that
            // is present but maps to null or an empty set matches neither sequence and produces no
            // element. Present names come first in dictionary order, then absent ones in
            // configuration order.
            var customAttributes = account.Attributes.Where(kv => syncConfig.CustomUserAttributeNames.Contains(kv.Key) && kv.Value != null && kv.Value.Count > 0).Union(attributesToSync).ToList();

            var customUserAttributes = new XElement("custom");
            foreach (var ca in customAttributes)
            {
                if (syncConfig.IsAdvancedDirectoryMode)
                {
                    // The value is derived again by name, so multi-valued attributes appear joined
                    // and 'status' is computed. An absent name gives an empty string.
                    customUserAttributes.Add(new XElement(ca.Key, user.AttributeToString(ca.Key)));
                }
                else
                {
                    // Only the first value the set yields is written; for an absent name this is
                    // the empty string added above.
                    customUserAttributes.Add(new XElement(ca.Key, ca.Value.FirstOrDefault()));
                }
            }
            
            
            userXml.Add(customUserAttributes);

            // A serialization failure is logged with a hint about attribute types and rethrown, so
            // the caller still sees the original exception.
            try
            {
                return userXml.ToString(SaveOptions.DisableFormatting);
            }
            catch
            {
                _logger.Error("exception : Make sure all custom atributes are of supported data types, (string, numbers)");
                throw;
            }
        }

        /// <summary>
        /// Returns {"user": {...}, "opr": name}. Create, Upsert and Update carry the same fields
        /// and custom padding as ToXml. Deactivate and DeleteUser carry the DN and the given
        /// baseDn, and any other operation carries only the external id.
        /// </summary>
        public static JObject ToJson(this SyncUserAccount user, SyncQueueOperation operation, string baseDn, DirectorySyncConfiguration syncConfig, ConnectorConfiguration connectorConfig)
        {
            var account = user.Account;

            var userJson = new JObject();
            var subJson = new JObject();

            subJson.Add("external-id", user.ExternalId);

            switch (operation)
            {
                // Create
                case SyncQueueOperation.Create:
                // Update
                case SyncQueueOperation.Upsert:
                case SyncQueueOperation.Update:
                    subJson.Add("email", account.Email);
                    subJson.Add("manager_dn", account.Manager);
                    subJson.Add("manager_guid", account.ManagerGuid);
                    subJson.Add("company", account.Company);
                    subJson.Add("department", account.Department);
                    subJson.Add("title", account.Title);
                    subJson.Add("firstname", account.FirstName);
                    subJson.Add("lastname", account.LastName);
                    subJson.Add("status", ((UserAccountControlFlags)account.ControlFlags.GetValueOrDefault()).ToUserAccountStatus().ToString("d"));
                    subJson.Add("distinguished-name", account.DistinguishedName);
                    subJson.Add("samaccountname", account.SamAccountName);
                    subJson.Add("userprincipalname", account.UserPrincipalName);
                    subJson.Add("member-of", user.GetGroupDNs().OrderBy(dn => dn, StringComparer.OrdinalIgnoreCase).ToDelimitedString(";"));
                    subJson.Add("directory-id", connectorConfig.DirectoryId);
                    var attributesToSync = syncConfig.CustomUserAttributeNames.Where(cAttName => !account.Attributes.ContainsKey(cAttName)).Select(cAttName => new KeyValuePair<string, HashSet<string>>(cAttName, new HashSet<string>(new[] { string.Empty })));
                    var customAttributes = account.Attributes.Where(kv => syncConfig.CustomUserAttributeNames.Contains(kv.Key) && kv.Value != null && kv.Value.Count > 0).Union(attributesToSync).ToList();
                    
                    var customUserAttributes = new JObject();
                    foreach (var ca in customAttributes)
                    {
                        if (syncConfig.IsAdvancedDirectoryMode)
                        {
                            customUserAttributes.Add(ca.Key, user.AttributeToString(ca.Key));
                        }
                        else
                        {
                            customUserAttributes.Add(ca.Key, ca.Value.FirstOrDefault());
                        }
                    }

                    subJson.Add("custom", customUserAttributes);
                    break;

                // Delete
                case SyncQueueOperation.Deactivate:
                case SyncQueueOperation.DeleteUser:
                    subJson.Add("distinguished-name", account.DistinguishedName);
                    subJson.Add("base-dn", baseDn);
                    break;
            }

            userJson.Add("user", subJson);
            // The operation goes out as its enum member name, for example "Upsert".
            userJson.Add("opr", operation.ToString());

            try
            {
                return userJson;
            }
            catch
            {
                _logger.Error("exception : Make sure all custom atributes are of supported data types, (string, numbers)");
                throw;
            }
        }

        /// <summary>
        /// Convenience overload that discards the missing-manager flag.
        /// </summary>
        public static bool DoesUserNeedToSync(this SyncUserAccount user, SyncQueueOperation operation, IUserDigestRepository userDigestRepository, DirectorySyncConfiguration dirSyncConfig)
        {
            bool trashMe;
            return user.DoesUserNeedToSync(operation, userDigestRepository, dirSyncConfig, out trashMe);
        }
        
        /// <summary>
        /// This should never be run in relation to a Delete Operation.
        /// </summary>
        public static bool DoesUserNeedToSync(this SyncUserAccount user, SyncQueueOperation operation, IUserDigestRepository userDigestRepository, DirectorySyncConfiguration dirSyncConfig, out bool isManagerMissing)
        {
            // Starts from "sync": only a matching stored digest or a deferred manager turns it
            // off. Operations other than Create, Update and Upsert return true.
            var doUserSyncFlag = true;
            isManagerMissing = false;
            if (operation == SyncQueueOperation.Create || operation == SyncQueueOperation.Update || operation == SyncQueueOperation.Upsert) // Skip this step for delete ops
            {
                // Create always syncs, and ForceUpdateInSync bypasses the comparison. If no digest
                // is stored for the external id, the user syncs.
                if (!Settings.Default.ForceUpdateInSync && operation != SyncQueueOperation.Create)
                {
                    var savedUserDigest = userDigestRepository.Get(user.ExternalId);

                    if (savedUserDigest != null)
                    {
                        // The stored record's algorithm is applied before hashing, so the
                        // comparison is like for like even if the default algorithm differs.
                        user.Algorithm = savedUserDigest.Algorithm;
                        var cachedDigest = user.CreateDigest(dirSyncConfig);
                        // The new digest stays on the user object whether or not it matches the
                        // stored one.
                        user.Digest = cachedDigest; // Assign to the Object
                        _logger.DebugFormat("Checking Digest: User Info= [{0}] ADC Digest [{1}]", savedUserDigest, cachedDigest);
                        // Ordinal comparison: any difference, including the letter case of hex
                        // digits, counts as a change.
                        doUserSyncFlag = String.CompareOrdinal(savedUserDigest.Digest, cachedDigest) != 0;
                    }
                }

                // proceed with the skip check only if UserSyncSkipMissingManagersInUserPooling is enabled
                if (doUserSyncFlag && Settings.Default.UserSyncSkipMissingManagersInUserPooling && user.Account != null && !String.IsNullOrEmpty(user.Account.Manager)  && String.IsNullOrEmpty(user.Account.ManagerGuid))
                {
                    // Reached when the skip setting is on and a manager DN has no resolved GUID.
                    // While managers are populated, the user is deferred and isManagerMissing
                    // tells the caller why. Otherwise the GUID becomes "Unknown" and the sync
                    // proceeds; the digest above was computed before this assignment.
                    if (!dirSyncConfig.DisablePopulateManagers)
                    {
                        var message = String.Format("Skipping user sync due to manager dn for [{0}] has a blank managerguid and will not be synced this time", user.Account.Manager);
                        _logger.InfoFormat(message);
                        isManagerMissing = true;
                        doUserSyncFlag = false;
                    }
                    else
                    {
                        user.Account.ManagerGuid = "Unknown";
                    }
                }
            }

            return doUserSyncFlag;
        }

        /// <summary>
        /// Changes the account in place, so Account must be non-null. NetBIOS and domain names are
        /// added only when a target attribute name is configured. Blank first or last names are
        /// replaced only when the configured default is non-blank.
        /// </summary>
        public static void PopulateDefaultValueForMissingAttributes(this SyncUserAccount syncUser, string domainName, string netBiosName)
        {
            // Inject NetBios Name as an attribute
            if (!string.IsNullOrWhiteSpace(Settings.Default.UserSyncNetBiosNameAsAttr))
            {
                syncUser.Account.AddAttribute(Settings.Default.UserSyncNetBiosNameAsAttr, netBiosName);
            }

            // Inject Domain Name as an attribute
            if (!string.IsNullOrWhiteSpace(Settings.Default.UserSyncDomainNameAsAttr))
            {
                syncUser.Account.AddAttribute(Settings.Default.UserSyncDomainNameAsAttr, domainName);
            }

            //Check for blank first name
            if (String.IsNullOrWhiteSpace(syncUser.Account.FirstName) && !String.IsNullOrWhiteSpace(Settings.Default.UserSyncDefaultFirstName))
            {
                syncUser.Account.FirstName = Settings.Default.UserSyncDefaultFirstName;
            }

            //Check for blank last name
            if (String.IsNullOrWhiteSpace(syncUser.Account.LastName) && !String.IsNullOrWhiteSpace(Settings.Default.UserSyncDefaultLastName))
            {
                syncUser.Account.LastName = Settings.Default.UserSyncDefaultLastName;
            }
        }

        /// <summary>
        /// Shared by all methods here for digest debug output, manager skips and serialization
        /// failures.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SyncUserAccountExtensions));

    }
}
