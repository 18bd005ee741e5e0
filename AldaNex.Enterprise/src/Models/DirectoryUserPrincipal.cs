using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Models
{
    /// <summary>
    /// Represents user account data.
    /// </summary>
    public class DirectoryUserPrincipal
    {
        /// <summary>
        /// Attributes to ask for in a search so that Parse can fill every property.
        /// </summary>
        private static readonly string[] _attributeNames = new string[] {
                "distinguishedName",
                "objectGUID",
                "userAccountControl",
                "msDS-User-Account-Control-Computed",
                "userPrincipalName",
                "sAMAccountName",
                "mail",
                "objectSid",
                "pwdLastSet"
            };
        /// <summary>
        /// Gets default user account attribute names.
        /// </summary>
        public static string[] AttributeNames
        {
            get { return _attributeNames; }
        }

        #region .ctor

        /// <summary>
        /// Creates new user account.
        /// </summary>
        public DirectoryUserPrincipal()
        {
            ControlFlags = UserAccountControlFlags.NormalAccount;
        }

        #endregion

        #region Parser

        /// <summary>
        /// Creates user account from the given directory result item.
        /// </summary>
        /// <param name="resultEntry">The result item obtained from the search result item.</param>
        /// <returns>The new user account instance.</returns>
        public static DirectoryUserPrincipal Parse(SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }
            DirectoryUserPrincipal ret = new DirectoryUserPrincipal();
            ret.DistinguishedName = resultEntry.DistinguishedName;

            if (resultEntry.Attributes.Contains("objectGUID"))
                ret.ObjectGuid = resultEntry.Attributes["objectGUID"].ToGuidArray().First();

            if (resultEntry.Attributes.Contains("objectSid"))
                ret.ObjectSid = resultEntry.Attributes["objectSid"].ToSidArray().First(); 

            if (resultEntry.Attributes.Contains("sAMAccountName"))
                ret.SamAccountName = resultEntry.Attributes["sAMAccountName"][0].ToString();

            if (resultEntry.Attributes.Contains("userPrincipalName"))
                ret.UserPrincipalName = resultEntry.Attributes["userPrincipalName"][0].ToString();

            if (resultEntry.Attributes.Contains("mail"))
                ret.Email = resultEntry.Attributes["mail"][0].ToString();

            // A missing control value is treated as a normal account, so the three state flags
            // below all come out false.
            ret.ControlFlags = resultEntry.GetUserAccountControlFlags().GetValueOrDefault(UserAccountControlFlags.NormalAccount);
            // The disabled, locked-out and expired flags are all read from the same ControlFlags
            // value.
            ret.IsDisabled = (ret.ControlFlags & UserAccountControlFlags.AccountDisabled) == UserAccountControlFlags.AccountDisabled;
            ret.IsLockedOut = (ret.ControlFlags & UserAccountControlFlags.AccountLockedOut) == UserAccountControlFlags.AccountLockedOut;
            ret.IsPasswordExpired = (ret.ControlFlags & UserAccountControlFlags.PasswordExpired) == UserAccountControlFlags.PasswordExpired;

            return ret;
        }
        #endregion

        // Disctinguished Name - This identifier can be used to bind to an object.	distinguishedName
        // GUID - A unique identifier. As this never changes, it is preferable to use a GUID reference.	objectGUID
        // Globally Unique Identifier (GUID) - Ensures that objects can be identified across domains.
        public string DistinguishedName { get; set; }
        public Guid ObjectGuid { get; set; }
        // User Principal Name - This attribute is a suggested format for log on names.	userPrincipalName
        // Security Id Dentifier - objectSid  
        public SecurityIdentifier ObjectSid { get; set; }
        public string SamAccountName { get; set; }
        public string UserPrincipalName { get; set; }

        // User account email
        public string Email { get; set; }

        public bool IsDisabled { get; set; }
        public bool IsLockedOut { get; set; }
        public bool IsPasswordExpired { get; set; }
        public UserAccountControlFlags ControlFlags { get; set; }
    }
}
