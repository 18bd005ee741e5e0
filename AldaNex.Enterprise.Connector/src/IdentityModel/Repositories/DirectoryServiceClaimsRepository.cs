/*
 * Turns a signed-in Windows user into claims for a relying party. GetClaims asks the claim map
 * repository for the relying party's attribute-to-claim-type map and hands the map's keys to
 * FindUser as the attributes to fetch. It then turns the values of the entry FindUser found into
 * claims issued under _issuer. FindUser parses the account name, searches a snapshot of the
 * directory list in the order the directories were added, and stops at the first entry it finds.
 * The list is the only shared state; it is guarded by locking on itself, so directories can be
 * added or cleared while lookups run.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Claims;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    /// <summary>
    /// Reads the claims of a Windows user from the registered directories. The user is found by
    /// the principal's name: "DOMAIN\user" and "user" by sAMAccountName, "user@suffix" by
    /// userPrincipalName. The attributes in the relying party's claim map become claims of the
    /// mapped types.
    /// </summary>
    public class DirectoryServiceClaimsRepository : IClaimsRepository
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DirectoryServiceClaimsRepository));

        /// <summary>
        /// Holds the search order and is also the lock object; it never holds null or two entries
        /// that are equal under Contains.
        /// </summary>
        private readonly List<DirectoryService> _directories;
        private readonly IDirectoryAttributeClaimMapRepository _claimMapRepository;
        private readonly string _issuer;

        /// <summary>
        /// A null directoryService is allowed and leaves the list empty until AddDirectory is
        /// called; issuer is stored as given.
        /// </summary>
        public DirectoryServiceClaimsRepository(DirectoryService directoryService, IDirectoryAttributeClaimMapRepository claimMapRepository, string issuer)
        {
            if (claimMapRepository == null)
                throw new ArgumentNullException("claimMapRepository");

            _directories = new List<DirectoryService>();
            _claimMapRepository = claimMapRepository;
            _issuer = issuer;

            AddDirectory(directoryService);
        }

        public void AddDirectory(DirectoryService directoryService)
        {
            if (directoryService == null)
                return;

            lock (_directories)
            {
                if (!_directories.Contains(directoryService))
                {
                    _directories.Add(directoryService);
                }
            }
        }

        public void ClearDirectories()
        {
            lock (_directories)
            {
                _directories.Clear();
            }
        }

        public IList<Claim> GetClaims(ClaimsPrincipal principal, RelyingParty relyingParty)
        {
            if (principal == null)
                throw new ArgumentNullException("principal");

            var claims = new List<Claim>();
            // Without a name there is nothing to search by, so the directories are not consulted.
            if (principal.Identity == null || string.IsNullOrEmpty(principal.Identity.Name))
            {
                return claims;
            }

            var claimMap = _claimMapRepository.GetClaimMap(relyingParty);
            // Only the mapped attributes are fetched; an empty map still runs the search but
            // yields no claims.
            var entry = FindUser(principal.Identity.Name, claimMap.Keys.ToArray());
            if (entry == null)
            {
                _logger.WarnFormat("User [{0}] was not found in any registered directory", principal.Identity.Name);
                return claims;
            }

            foreach (var map in claimMap)
            {
                if (!entry.HasAttributeValue(map.Key))
                    continue;

                var attribute = entry.GetAttributeOrDefault(map.Key);
                // objectGUID is binary; its claim carries the GUID text.
                var values = string.Equals(map.Key, "objectGUID", StringComparison.OrdinalIgnoreCase)
                    ? attribute.ToGuidArray().Select(g => g.ToString())
                    : attribute.GetValues(typeof(string)).OfType<string>();

                // Each value gives its own claim, so a multi-valued attribute with three values
                // yields three claims of the same type.
                foreach (var value in values)
                {
                    claims.Add(new Claim(map.Value, value, ClaimValueTypes.String, _issuer));
                }
            }
            return claims;
        }

        private SearchResultEntry FindUser(string userName, string[] attributes)
        {
            string domainName = null;
            string accountName = userName;
            var idType = UserAccountIdentifierType.SamAccountName;

            var slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                domainName = userName.Substring(0, slash);
                accountName = userName.Substring(slash + 1);
            }
            else if (userName.Contains("@"))
            {
                idType = UserAccountIdentifierType.UserPrincipalName;
            }

            // The copy lets the searches run outside the lock; an AddDirectory or ClearDirectories
            // during a lookup only affects later lookups.
            DirectoryService[] directories;
            lock (_directories)
            {
                directories = _directories.ToArray();
            }

            foreach (var directory in directories)
            {
                // A directory service without a connection cannot search.
                if (directory.Connection == null)
                    continue;

                // "DOMAIN\user" is only looked up in the directory of that NetBIOS domain, when
                // the directory knows its NetBIOS name.
                if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(directory.Connection.NTDomainName)
                    && !string.Equals(domainName, directory.Connection.NTDomainName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The first directory that matches wins; with no match, or with an empty list, the
                // result is null.
                var entry = directory.SearchNamingContextForOne(NamingContext.Default, QueryExpression.GetAccountIdentifier(accountName, idType), attributes);
                if (entry != null)
                {
                    return entry;
                }
            }
            return null;
        }
    }
}
