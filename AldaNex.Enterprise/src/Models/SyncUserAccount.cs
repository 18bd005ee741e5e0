/*
 * Wraps one directory user account for synchronization, carrying its external id, digest,
 * distinguished name, resolved groups and queued operation. It is built either from a stored
 * digest record, with no account attributes, or from a directory account read from a server, whose
 * object GUID becomes the external id. ValidateDirectoryAttributes routes to either basic checks
 * or advanced mapping checks, and the advanced ones consult the digest repository to tell new
 * users from known ones. GetGroupDNs merges directory membership with resolved groups, and Clean
 * releases the held references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Models
{
    public class SyncUserAccount : IIdentifiable<SyncUserAccount>
    {
        #region QueueOperation Reasons
        public const string REASON_OUT_OF_OU_SCOPE = "outofouscope";
        public const string REASON_OUT_OF_SECURITY_SCOPE = "outofseuritygroupscope";
        #endregion

        #region Static Objects
        /// <summary>
        /// Used only by Clean, to log any exception at debug level.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SyncUserAccount));
        #endregion

        #region ReadWrite Members
        /// <summary>
        /// The directory operation to be queued (e.g. Add, Modify etc).
        /// </summary>
        public SyncQueueOperation Reason { get; set; }

        /// <summary>
        /// The user's external id.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// The user attributes digest.
        /// </summary>
        public string Digest { get; set; }

        /// <summary>
        /// Gets or sets the user digest algorithm (default is SHA1).
        /// </summary>
        public AldaNexDigestBuilder.DigestAlgorithm Algorithm { get; set; }

        /// <summary>
        /// The user distinguished name.
        /// </summary>
        public string DistinguishedName { get; set; }
        /// <summary>
        /// Holds the source attributes. It is null when the object is built from a digest record,
        /// and every validation then returns false with no missing names.
        /// </summary>
        public DirectoryUserAccount Account { get; set; }
        /// <summary>
        /// Holds the groups whose DNs GetGroupDNs merges with MemberOf; only the directory-account
        /// constructor starts it as an empty list.
        /// </summary>
        public ICollection<Group> ResolvedGroups { get; set; }
        /// <summary>
        /// The digest store used by IsNewUser; it must be set before advanced validation reaches
        /// that check, or InvalidOperationException is thrown.
        /// </summary>
        public IUserDigestRepository UserRepositor { get; set; }
        #endregion ReadWrite Members

        #region ReadOnly Members
        public string Identifier
        {
            // The external id doubles as the identifier, so it is null until a constructor or
            // caller sets it.
            get { return ExternalId; }
        }
        #endregion ReadOnly Members

        #region Debug data

        public string debug_ServerIP { get; set; }
        public string debug_correlationid { get; set; }
        #endregion Debug data

        #region SyncUserAccount C'tors

        public SyncUserAccount()
        {
            // Every instance starts with SHA1 and its own random correlation id, which ToString
            // includes.
            Algorithm = AldaNexDigestBuilder.DigestAlgorithm.SHA1;
            debug_correlationid = Guid.NewGuid().ToString();
        }

        public SyncUserAccount(DigestUserAccount digestUserAccount)
            : this()
        {
            // Copies only the digest fields, so Account, ResolvedGroups and the debug server
            // address stay null.
            Digest = digestUserAccount.Digest;
            DistinguishedName = digestUserAccount.DistinguishedName;
            ExternalId = digestUserAccount.ExternalId;
            Algorithm = digestUserAccount.Algorithm;
        }

        public SyncUserAccount(DirectoryUserAccount account, string serverip, SyncQueueOperation reason)
            : this()
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            Account = account;

            // The external id is derived from the account's object GUID string; a malformed GUID
            // makes the Guid constructor throw FormatException, and an empty one leaves ExternalId
            // null.
            if (!string.IsNullOrEmpty(account.ObjectGuid))
                ExternalId = new Guid(account.ObjectGuid).ToBase64String();

            DistinguishedName = account.DistinguishedName;
            debug_ServerIP = serverip;
            ResolvedGroups = new List<Group>();
            Reason = reason;
        }

        #endregion SyncUserAccount C'tors



        #region Validation

        /// <summary>
        /// Advanced mode check. ObjectGuid is always required. Then either the back end owns
        /// required attributes, in which case those are not checked and only a new, disabled user
        /// is rejected when disabled users are not synced, or every required attribute must have a
        /// non-empty first value. Finally, at least one correlation attribute must have a non-empty
        /// first value, unless none are configured.
        /// </summary>
        public bool IsValidAdvancedMappings(List<string> required, List<string> correlation, bool userSyncIsMissingRequiredAttributesControlledByBackEnd, bool isSyncDisabledUsers, out List<string> missingAttrs)
        {
            missingAttrs = new List<string>();

            if (Account == null) return false;

            // ObjectGUID is a hard requirement. ever.
            if (string.IsNullOrEmpty(Account.ObjectGuid))
            {
                missingAttrs.Add("ObjectGuid");
                return false;
            }

            if (userSyncIsMissingRequiredAttributesControlledByBackEnd)
            {
                // isSyncDisabledUsers is tested first, so the repository lookup in IsNewUser runs
                // only when disabled users are excluded.
                if (!isSyncDisabledUsers && IsNewUser())
                {
                    // I can do this because I dont really care so much about correlation because the user is disabled and 
                    // and will not be updated. Note: this is best used with the SyncMissingRequiredAttributes = true since 
                    // this will help ignore the required fields then check the main correlation fields (mail, sAMAccountName, userPrincipalName).
                    if (IsUserDisabled()) return false;
                }
            }
            else
            {
                if (required != null)
                {
                    // Stops at the first missing required attribute, so missingAttrs holds just
                    // that one name even if others are also absent.
                    foreach (string requiredFields in required)
                    {
                        if (!Account.Attributes.ContainsKey(requiredFields) || string.IsNullOrEmpty(Account.Attributes[requiredFields].First()))
                        {
                            missingAttrs.Add(requiredFields);
                            return false; //if I dont find one of this attributes, the entire entry is ignored.
                        }
                    }
                }
            }

            //user must at leat have one correlation attribute
            if (correlation == null || correlation.Count == 0) return true;
            // Example: with correlation [mail, sAMAccountName] and only sAMAccountName filled, the
            // result is true; with neither filled, both names go into missingAttrs and the result
            // is false.
            foreach(var correlationField in correlation)
            {
                if (Account.Attributes.ContainsKey(correlationField) && !string.IsNullOrEmpty(Account.Attributes[correlationField].First()))
                {
                    return true;
                }
            }

            missingAttrs.AddRange(correlation);
            return false;
        }


        public bool ValidateDirectoryAttributes(List<string> correlationFields, List<string> requiredFields, UserAccountNameFormat authAttrib, bool isSyncDisabledUsers, bool isAdvancedDirectoryMode, bool userSyncIsMissingRequiredAttributesControlledByBackEnd, out List<string> missingAttrs)
        {
            // Chooses the rule set by mode; in basic mode the correlation and required lists and
            // both flags are ignored, and only the name format matters.
            if (isAdvancedDirectoryMode)
                return IsValidAdvancedMappings(requiredFields, correlationFields, userSyncIsMissingRequiredAttributesControlledByBackEnd, isSyncDisabledUsers, out missingAttrs);
            else
                return IsValid(authAttrib, out missingAttrs);
        }

        private bool IsUserDisabled()
        {
            if (Account == null) return false;

            // A missing disabled value counts as enabled.
            return Account.IsDisabled.HasValue ? Account.IsDisabled.Value : false;
        }

        private bool IsNewUser()
        {
            if (UserRepositor == null) throw new InvalidOperationException("UserRepository is null.");

            // A null lookup result means the external id has no stored digest, so the user is
            // treated as new.
            return UserRepositor.Get(ExternalId) == null;
        }

        public bool IsValid(UserAccountNameFormat authAttr, out List<string> missingAttrs)
        {
            // Basic mode check: the object GUID, givenName and sn are checked in that order, and
            // the first empty one is the only name reported. After that, the attribute chosen by
            // authAttr must be present. Formats not listed in the switch add no further condition.
            missingAttrs = new List<string>();
            if (Account == null) return false;

            bool ret = true;

            // ObjectGUID/givenName and sn is a hard requirement. ever.
            if (string.IsNullOrEmpty(Account.ObjectGuid))
            {
                ret = false;
                missingAttrs.Add(UserAccountNameFormat.ObjectGuid.ToString());
                return ret;
            }
            else if (string.IsNullOrEmpty(Account.FirstName))
            {
                ret = false;
                missingAttrs.Add("givenName");
                return ret;
            }
            else if (string.IsNullOrEmpty(Account.LastName))
            {
                ret = false;
                missingAttrs.Add("sn");
                return false;
            }

            switch (authAttr)
            {
                case UserAccountNameFormat.Email:
                {
                    if (string.IsNullOrEmpty(Account.Email))
                    {
                        ret = false;
                        missingAttrs.Add("mail");
                    }
                } 
                break;
                case UserAccountNameFormat.SamAccountName :
                {
                    if (string.IsNullOrEmpty(Account.SamAccountName))
                    {
                        ret = false;
                        missingAttrs.Add("sAMAccountName");
                    }
                }
                break;
                case UserAccountNameFormat.UserPrincipalName :
                {
                    if (string.IsNullOrEmpty(Account.UserPrincipalName)) 
                    {
                        ret = false;
                        missingAttrs.Add("userPrincipalName");
                    }
                }
                break;
                case UserAccountNameFormat.ObjectGuid :
                {
                    // This is always true here, since an empty object GUID already returned above.
                    ret &= !string.IsNullOrEmpty(Account.ObjectGuid);
                }
                break; 
            }

            //NOTE : the workflow is good to go and it skip the user
            return ret;
        }

        public ICollection<string> GetGroupDNs()
        {
            // With no account or no MemberOf this starts from an empty set; otherwise it is the
            // account's own set, returned as is when ResolvedGroups is null.
            var directoryGroups = (Account == null) ? new HashSet<string>() : (Account.MemberOf ?? new HashSet<string>());

            if (ResolvedGroups != null)
            {
                // Builds a new case-insensitive set from the resolved group DNs, skipping empty
                // ones, and then adds the MemberOf DNs; for example, MemberOf {CN=A} and resolved
                // {cn=a, CN=B} give two entries, keeping cn=a.
                var dnSet = ResolvedGroups
                    .Where(g => !string.IsNullOrEmpty(g.DistinguishedName))
                        .Select(g => g.DistinguishedName).ToHashSet(StringComparer.OrdinalIgnoreCase);

                directoryGroups.Each(dn => dnSet.Add(dn));

                return dnSet;
            }

            return directoryGroups;
        }

        /// <summary>
        /// Displays user account data in string format.
        /// </summary>
        /// <returns>As described.</returns>
        public override string ToString()
        {

            // Without an account only the id, digest and correlation id can be shown; otherwise
            // group membership is printed as counts, not names.
            if (Account == null)
            {
                return
                    string.Format("SyncUserAccount (ExternalId: [{0}] | Digest: [{1}] | Correlation Id: [{2}]) => #No Directory Attributes#",
                                  ExternalId, Digest, debug_correlationid);
            }
            return
                string.Format(
                    "SyncUserAccount (ExternalId: [{0}] | Digest: [{1}]) => " +
                    "Email: [{2}] | SamAccountName: [{3}] | UserPrincipalName: [{4}] | FirstName: [{5}] | LastName: [{6}] | MemberOf: [{7}] | Resolved Groups: [{8}] | InternalOrigin [{9}] | InternalCreatedAt [{10}] | Correlation Id: [{11}]"
                    , ExternalId, Digest, Account.Email, Account.SamAccountName, Account.UserPrincipalName, Account.FirstName, Account.LastName,
                    Account.MemberOf != null ? Account.MemberOf.Count : 0, ResolvedGroups != null ? ResolvedGroups.Count : 0, Account.InternalOrigin, Account.InternalCreatedAt, debug_correlationid);
        }
        #endregion Validation

        #region Memory management
        public void Clean()
        {
            // Drops the account and repository references, cleans each resolved group and then
            // drops the list; an empty group list is kept, and any exception is only logged at
            // debug level.
            try
            {
                try { if (Account != null) Account = null; }
                catch { }

                try { if (UserRepositor != null) UserRepositor = null; }
                catch { }

                if (ResolvedGroups != null && ResolvedGroups.Count > 0)
                {
                    try
                    {
                        ResolvedGroups.Each(g => g.Clean());
                    }
                    catch
                    {
                    }
                    try { ResolvedGroups = null; }
                    catch { }

                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
            }
           
        }
        public void CopyPropertiesTo(SyncUserAccount dst)
        {
            // Copies references, not contents: the account, group list and repository are shared
            // afterwards, so Clean on either instance cleans groups the other still holds. dst
            // must not be null.
            var src = this;

            dst.Account = src.Account;
            dst.Algorithm = src.Algorithm;
            dst.debug_correlationid = src.debug_correlationid;
            dst.debug_ServerIP = src.debug_ServerIP;
            dst.Digest = src.Digest;
            dst.DistinguishedName = src.DistinguishedName;
            dst.ExternalId = src.ExternalId;
            dst.Reason = src.Reason;
            dst.ResolvedGroups = src.ResolvedGroups;
            dst.UserRepositor = src.UserRepositor;
        }
        #endregion
    }
}
