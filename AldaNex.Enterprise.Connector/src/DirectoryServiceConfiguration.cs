/*
 * Holds LDAP directory settings read from application settings at construction, and turns them
 * into DirectoryService instances. CreateDirectoryService copies the credential, referral, timeout
 * and retry values into an LdapConnectionConfiguration. It picks locator flags for either a
 * writable domain controller or a global catalog, and adds a naming-context validator built from
 * BaseDN only in the writable case. The class also serves as its own equality comparer, matching
 * on credential, base DN and paging values.
 */
using System;
using System.Collections.Generic;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Net;

namespace AldaNex.Enterprise.Connector
{
    public class DirectoryServiceConfiguration : IEqualityComparer<DirectoryServiceConfiguration>
    {
        private NetworkCredential _credential;

        public NetworkCredential Credential
        {
            get
            {
                // When no credential has been assigned, the process's default network credentials
                // are used. Equals and GetHashCode then compare the fields of those default
                // credentials.
                return _credential ?? CredentialCache.DefaultNetworkCredentials;
            }
            set { _credential = value; }
        }

        public string BaseDN { get; set; }

        public ReferralChasingOptions ReferralChasing { get; private set; }

        public TimeSpan Timeout { get; private set; }

        public int SearchPageSize { get; private set; }

        public int SearchSizeLimit { get; private set; }

        public int SyncMaxRetries { get; private set; }

        public int SyncRetryDelay { get; private set; }

        public DirectoryServiceConfiguration()
        {
            // BaseDN starts empty and can be changed later. The other values have private setters,
            // so they keep the settings read here for the life of the instance.
            BaseDN = string.Empty;
            ReferralChasing = Settings.Default.DirectoryServiceReferralChasing;
            Timeout = Settings.Default.LdapConnectionTimeout;
            SearchPageSize = Settings.Default.DirectoryServiceSearchPageSize;
            SearchSizeLimit = Settings.Default.DirectoryServiceSearchSizeLimit;
            SyncMaxRetries = Settings.Default.SyncMaxRetries;
            SyncRetryDelay = Settings.Default.SyncRetryDelay;
        }

        #region Equality Members

        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            // An object of another type becomes null through the as cast, and the comparer returns
            // false for it because this is non-null.
            return Equals(this, obj as DirectoryServiceConfiguration);
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        public DirectoryService CreateDirectoryService(string DnsDomainName = null, string ntDomainName = null, string[] dcWhiteList = null, bool useGlobalCatalog = false, string dcIP = null)
        {

            // With useGlobalCatalog false the flags are WriteableRequired |
            // DirectoryServicesRequired; with true they are GCRequired |
            // DirectoryServicesRequired.
            var locatorFlags = (!useGlobalCatalog ? LocatorFlags.WriteableRequired : LocatorFlags.GCRequired) | LocatorFlags.DirectoryServicesRequired;


            var lcc = new Models.LdapConnectionConfiguration
            {
                DnsDomainName = DnsDomainName,
                NTDomainName = ntDomainName,
                Credential = Credential,
                ReferralChasing = ReferralChasing,
                ConnectionTimeout = Timeout,
                UseServerDnsName = Settings.Default.LdapConnectionUseServerDnsName,
                LocatorFlags = locatorFlags,
                DomainControllerWhiteList = dcWhiteList,
                IsFindAllDomainControllersEnabled = Settings.Default.IsFindAllDomainControllersEnabled,
                DomainControllerIp = dcIP
            };

            if (!useGlobalCatalog)
            {
                // Only the writable-DC path gets a NamingContextConnectionValidator for BaseDN.
                // Global catalog services are built without a validator.
                return new DirectoryService(lcc, SyncMaxRetries, SyncRetryDelay, new NamingContextConnectionValidator(BaseDN));
            }
            else
            {
                return new DirectoryService(lcc, SyncMaxRetries, SyncRetryDelay);
            }
        }



        public bool Equals(DirectoryServiceConfiguration x, DirectoryServiceConfiguration y)
        {
            // Reference equality also covers two nulls. After the two null checks, both x and y
            // are non-null.
            if (x == y) return true;
            if (x == null && y != null) return false;
            if (x != null && y == null) return false;

            // Domain and user name compare case-insensitively, but the password compares
            // case-sensitively. For example, "Admin" and "admin" as user names match, while
            // passwords "Secret" and "secret" do not. string.Compare treats two null strings as
            // equal.
            if (string.Compare(x.Credential.Domain, y.Credential.Domain, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (string.Compare(x.Credential.UserName, y.Credential.UserName, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (string.Compare(x.Credential.Password, y.Credential.Password, StringComparison.Ordinal) != 0) return false;

            if (string.Compare(x.BaseDN, y.BaseDN, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (x.SearchPageSize != y.SearchPageSize) return false;
            if (x.SearchSizeLimit != y.SearchSizeLimit) return false;

            return true;
        }

        public int GetHashCode(DirectoryServiceConfiguration obj)
        {
            // Unlike Equals, which accepts nulls, this throws on a null argument.
            if (obj == null) throw new ArgumentNullException("obj");
            // Null credential parts and a null BaseDN are replaced with empty strings, so hashing
            // never dereferences a null string. The credential strings are hashed with the same
            // case rules Equals uses.
            return 0.GetHashCode()
                 .CombineHashCode(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Credential.Domain ?? String.Empty))
                 .CombineHashCode(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Credential.UserName ?? String.Empty))
                 .CombineHashCode(StringComparer.Ordinal.GetHashCode(obj.Credential.Password ?? String.Empty))
                 .CombineHashCode(obj.BaseDN ?? String.Empty)
                 .CombineHashCode(obj.ReferralChasing)
                 .CombineHashCode(obj.SearchPageSize)
                 .CombineHashCode(obj.SearchSizeLimit);
        }
        #endregion Equality Members
    }
}
