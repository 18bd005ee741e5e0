/*
 * Keeps a directory user's attributes as a map from attribute name to a set of string values, and
 * exposes common ones as typed properties. A property getter reads the first value, and a setter
 * replaces the whole set. Account states such as disabled or locked out are single bits of the
 * userAccountControl value, which is stored as a decimal string and parsed on every read. Parse
 * and ParseWithAllAttributes build an account from LDAP search results: GetADUserAttributes copies
 * the ordinary attributes and converts those listed in the static SpecialDirectoryAttributes, and
 * the parsers then write the GUID, SID and userAccountControl themselves. Clone copies every value
 * set into a new account.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using log4net;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Models
{
    /// <summary>
    /// Cache data object for a directory user account
    /// </summary>
    public class DirectoryUserAccount : ICloneable
    {
        /// <summary>
        /// Used only to log failures while converting a special attribute in GetADUserAttributes.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(typeof(DirectoryUserAccount));
        /// <summary>
        /// Name-to-value-set map behind every attribute property. The parameterless constructor
        /// gives it default case-sensitive key comparison, so "mail" and "Mail" would be separate
        /// keys, while sets built by CreateValueSet compare their values ignoring case.
        /// </summary>
        private readonly IDictionary<string, HashSet<string>> _attributes;
        /// <summary>
        /// Shared by all instances and read by GetADUserAttributes at parse time, so it must be
        /// assigned before parsing for its formats to apply; AdcConfigInfo.ToString also prints it.
        /// </summary>
        public static DirectoryAttributeFormatCollection SpecialDirectoryAttributes { get; set; }
        /// <summary>
        /// Both constructors set this to local DateTime.Now; the parsers replace it with their
        /// createdat argument unless that argument is DateTime.MinValue.
        /// </summary>
        public DateTime InternalCreatedAt { get; set; }
        public string InternalOrigin { get; set; }
        public virtual string ObjectGuid
        {
            get { return GetSingleValue("objectGUID"); }
            set { SetSingleValue("objectGUID", value); }
        }

        public virtual string DistinguishedName
        {
            get { return GetSingleValue("distinguishedName"); }
            set { SetSingleValue("distinguishedName", value); }
        }

        public virtual string DisplayName
        {
            get { return GetSingleValue("displayName"); }
            set { SetSingleValue("displayName", value); }
        }

        /// <summary>
        /// Null when userAccountControl is absent or empty; assigning null leaves the flags
        /// unchanged.
        /// </summary>
        public virtual bool? IsDisabled
        {
            get { return HasUserAccountControlFlag(UserAccountControlFlags.AccountDisabled); }
            set { SetUserAccountControlFlag(UserAccountControlFlags.AccountDisabled, value); }
        }

        public virtual bool? IsLockedOut
        {
            get { return HasUserAccountControlFlag(UserAccountControlFlags.AccountLockedOut); }
            set { SetUserAccountControlFlag(UserAccountControlFlags.AccountLockedOut, value); }
        }

        public virtual bool? PasswordDoesNotExpire
        {
            get { return HasUserAccountControlFlag(UserAccountControlFlags.PasswordDoesNotExpire); }
            set { SetUserAccountControlFlag(UserAccountControlFlags.PasswordDoesNotExpire, value); }
        }

        /// <summary>
        /// A pwdLastSet of "0" reports true before the flag is checked. The setter only changes the
        /// flag, so with pwdLastSet "0" assigning false still reads back as true.
        /// </summary>
        public virtual bool? IsPasswordExpired
        {
            get
            {
                var attr = GetSingleValue("pwdLastSet");
                if (!string.IsNullOrEmpty(attr))
                {
                    if (attr.Equals("0", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return HasUserAccountControlFlag(UserAccountControlFlags.PasswordExpired);
            }
            set { SetUserAccountControlFlag(UserAccountControlFlags.PasswordExpired, value); }
        }

        public virtual string Password
        {
            get { return GetSingleValue("unicodePwd"); }
            set { SetSingleValue("unicodePwd", value); }
        }

        /// <summary>
        /// Returned in lower case, and an empty value comes back as null; the setter stores the
        /// value as given.
        /// </summary>
        public virtual string Email
        {
            get
            {
                var mail = GetSingleValue("mail");
                return string.IsNullOrEmpty(mail) ? null : mail.ToLowerInvariant();
            }
            set { SetSingleValue("mail", value); }
        }

        public virtual string PrimaryGroupID
        {
            get
            {
                var gid = GetSingleValue("primaryGroupID");
                return String.IsNullOrEmpty(gid) ? null : gid.ToLowerInvariant();
            }
            set { SetSingleValue("primaryGroupID", value); }
        }

        public virtual string SamAccountName
        {
            get { return GetSingleValue("sAMAccountName"); }
            set { SetSingleValue("sAMAccountName", value); }
        }

        public virtual string UserPrincipalName
        {
            get { return GetSingleValue("userPrincipalName"); }
            set { SetSingleValue("userPrincipalName", value); }
        }

        /// <summary>
        /// Returns the stored set itself, so adding to it changes this account; the setter stores
        /// the caller's set, which may be null, without copying it.
        /// </summary>
        public virtual HashSet<string> MemberOf
        {
            get { return GetMultiValue("memberOf"); }
            set { SetMultiValue("memberOf", value); }
        }

        public virtual string FirstName
        {
            get { return GetSingleValue("givenName"); }
            set { SetSingleValue("givenName", value); }
        }

        public virtual string MiddleName
        {
            get { return GetSingleValue("middleName"); }
            set { SetSingleValue("middleName", value); }
        }

        public virtual string LastName
        {
            get { return GetSingleValue("sn"); }
            set { SetSingleValue("sn", value); }
        }

        public virtual string Manager
        {
            get { return GetSingleValue("manager"); }
            set { SetSingleValue("manager", value); }
        }

        public virtual string Title
        {
            get { return GetSingleValue("title"); }
            set { SetSingleValue("title", value); }
        }

        public virtual string Department
        {
            get { return GetSingleValue("department"); }
            set { SetSingleValue("department", value); }
        }

        public virtual string Company
        {
            get { return GetSingleValue("company"); }
            set { SetSingleValue("company", value); }
        }

        /// <summary>
        /// Kept outside the attribute map, so neither Attributes nor Clone carries it.
        /// </summary>
        public string ManagerGuid { get; set; }

        /// <summary>
        /// Exposes the live map rather than a copy.
        /// </summary>
        public virtual IDictionary<string, HashSet<string>> Attributes
        {
            get { return _attributes; }
        }

        public bool IsUserUpdatedThroughChangeNotification { get; set; }

        /// <summary>
        /// The debug_ properties return raw stored strings without parsing them.
        /// </summary>
        public string debug_Computed
        {
            get { return GetSingleValue("msDS-User-Account-Control-Computed"); }
        }

        public string debug_PwdLastSet
        {
            get { return GetSingleValue("pwdLastSet"); }
        }

        public string debug_dcip { get; set; }

        public string debug_LockoutTime
        {
            get { return GetSingleValue("lockoutTime"); }
        }

        public string debug_uac
        {
            get { return GetSingleValue("userAccountControl"); }
        }

        /// <summary>
        /// int.Parse throws FormatException if the stored value is not a decimal integer.
        /// </summary>
        public UserAccountControlFlags? ControlFlags
        {
            get
            {
                string attr = GetSingleValue("userAccountControl");
                return string.IsNullOrEmpty(attr) ? (UserAccountControlFlags?)null : (UserAccountControlFlags)int.Parse(attr);
            }
        }

        public DirectoryUserAccount()
        {
            _attributes = new Dictionary<string, HashSet<string>>();
            InternalCreatedAt = DateTime.Now;
            InternalOrigin = "ctor1";
        }
        /// <summary>
        /// Uses the given map itself, so later changes by the caller show through here; null gets a
        /// new empty map.
        /// </summary>
        public DirectoryUserAccount(IDictionary<string, HashSet<string>> attributes)
        {
            _attributes = attributes ?? new Dictionary<string, HashSet<string>>();
            InternalCreatedAt = DateTime.Now;
            InternalOrigin = "ctor2";
        }

        /// <summary>
        /// Null when the key is missing, its set is null or the set is empty. With several values
        /// the first one enumerated is returned, and HashSet gives no defined order, so which value
        /// that is is not fixed.
        /// </summary>
        private string GetSingleValue(string attributeName)
        {
            if (!_attributes.ContainsKey(attributeName))
            {
                return null;
            }
            var attr2 = _attributes[attributeName];
            if ((attr2?.Count ?? 0) >= 1)
            {
                return attr2.First();
            }
            return null;
        }

        /// <summary>
        /// Unlike GetSingleValue, this returns the stored set (or null) with no copy.
        /// </summary>
        private HashSet<string> GetMultiValue(string attributeName)
        {
            if (!_attributes.ContainsKey(attributeName))
            {
                return null;
            }
            return _attributes[attributeName];
        }

        /// <summary>
        /// A null or empty value stores an empty set instead of removing the key, so the key still
        /// appears in Attributes but single-value getters return null.
        /// </summary>
        private void SetSingleValue(string attributeName, string value)
        {
            _attributes[attributeName] = string.IsNullOrEmpty(value) ? CreateValueSet() : CreateValueSet(value);
        }

        private void SetMultiValue(string attributeName, HashSet<string> values)
        {
            _attributes[attributeName] = values;
        }

        /// <summary>
        /// True only if every bit of the flag is set. For a stored 6 and a flag worth 2, 6 &amp; 2
        /// is 2, so true; with a flag worth 1 the result is 0, so false. Null when no value is
        /// stored.
        /// </summary>
        private bool? HasUserAccountControlFlag(UserAccountControlFlags flag)
        {
            string value = GetSingleValue("userAccountControl");
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            var current = int.Parse(value);
            return (current & (int)flag) == (int)flag;
        }

        private void SetUserAccountControlFlag(UserAccountControlFlags flag, bool? value)
        {
            if (value == null)
            {
                return;
            }
            var current = GetSingleValue("userAccountControl");
            // A missing value starts from NormalAccount, so setting one flag on an account without
            // userAccountControl writes NormalAccount combined with that flag.
            var control = string.IsNullOrEmpty(current) ? UserAccountControlFlags.NormalAccount : (UserAccountControlFlags)int.Parse(current);
            if ((bool)value)
            {
                control |= flag;
            }
            else
            {
                control &= ~flag;
            }
            // Format "d" writes the enum as its decimal number, which HasUserAccountControlFlag
            // and ControlFlags parse back.
            SetSingleValue("userAccountControl", control.ToString("d"));
        }

        /// <summary>
        /// Merges into an existing set instead of replacing it. A missing key or a null set gets a
        /// new case-insensitive set, and a null values array adds nothing. Throws for a null or
        /// empty name.
        /// </summary>
        public void AddAttribute(string attributeName, params string[] values)
        {
            if (string.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentNullException("attributeName");
            }

            if (_attributes.ContainsKey(attributeName))
            {
                var attrSet = _attributes[attributeName];
                if (attrSet == null)
                {
                    _attributes[attributeName] = CreateValueSet(values);
                }
                else if (values != null)
                {
                    foreach (var value in values)
                    {
                        // Adds go through the existing set's own comparer, and the set drops
                        // duplicates.
                        attrSet.Add(value);
                    }
                }
            }
            else
            {
                _attributes[attributeName] = CreateValueSet(values);
            }
        }

        /// <summary>
        /// Removing a name that is not present does nothing; only a null or empty name throws.
        /// </summary>
        public void RemoveAttribute(string attributeName)
        {
            if (String.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentNullException("attributeName");
            }

            _attributes.Remove(attributeName);
        }

        public string ToDebugString()
        {
            return string.Format("UserAccount - {0}", DirectoryUserAccountExtensions.ToDirectoryAttributes(this).Values.ToDebugString());
        }

        public override string ToString()
        {
            return string.Format(
                "DirectoryUserAccount - ObjectGuid [{0}] | SamAccountName [{1}] | UserPrincipalName [{2}] | Email [{3}] | internalOrigin [{4}] | internalDate [{5}]",
                ObjectGuid, SamAccountName, UserPrincipalName, Email, this.InternalOrigin, this.InternalCreatedAt);
        }

        /// <summary>
        /// Null becomes an empty set. Values compare ignoring case, so "Admins" and "admins" yield
        /// a single entry.
        /// </summary>
        public static HashSet<string> CreateValueSet(params string[] values)
        {
            if (values == null)
            {
                values = new string[0];
            }
            return new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts one raw LDAP attribute through the given format by way of
        /// DirectoryAttributeFormater.
        /// </summary>
        private static HashSet<string> CreateValueSet(DirectoryAttribute directoryAttribute, DirectoryAttributeFormat attribute)
        {
            var dAF = new DirectoryAttributeFormater(directoryAttribute, attribute);
            return dAF.GetValueSet();
        }

        /// <summary>
        /// Creates a DirectoryUserAccount instance from a search result and an entry holding all of its attributes.
        /// </summary>
        /// <param name="searchResult">LDAP attribute search result</param>
        /// <param name="createdat">Creation time of the account data</param>
        /// <param name="internalOrigin">Origin of the account data</param>
        /// <param name="allAttributes">LDAP entry holding all attributes</param>
        /// <returns>DirectoryUserAccount instance representing cached state</returns>
        public static DirectoryUserAccount ParseWithAllAttributes(SearchResultEntry searchResult, DateTime createdat, string internalOrigin, SearchResultEntry allAttributes)
        {
            if (searchResult == null)
            {
                throw new ArgumentNullException("searchResult");
            }

            // Attributes and the SID come from allAttributes, while the distinguished-name
            // fallback, the GUID and the userAccountControl lookup use searchResult.
            var attrs = GetADUserAttributes(allAttributes);

            // Used only when the attribute set lacks a distinguished name, so a value taken from
            // the entry wins.
            if (!attrs.ContainsKey("distinguishedName"))
            {
                attrs["distinguishedName"] = CreateValueSet(searchResult.DistinguishedName);
            }

            // GUID, SID and userAccountControl are excluded from the generic copy in
            // GetADUserAttributes and are written here only when the helpers return a value.
            var objGuid = searchResult.GetObjectGuid();
            if (objGuid != null)
            {
                attrs["objectGUID"] = CreateValueSet(objGuid.Value.ToString());
            }

            var control = searchResult.GetUserAccountControlFlags(allAttributes);
            if (control != null)
            {
                attrs["userAccountControl"] = CreateValueSet(((int)control).ToString("d"));
            }

            var objSid = allAttributes.GetObjectSid();
            if (objSid is object)
            {
                attrs["objectSid"] = CreateValueSet(objSid.Value);
            }

            var account = new DirectoryUserAccount(attrs);
            account.InternalOrigin = internalOrigin;
            // DateTime.MinValue, the default, keeps the constructor's DateTime.Now.
            if (createdat > DateTime.MinValue)
            {
                account.InternalCreatedAt = createdat;
            }

            return account;
        }

        /// <summary>
        /// Like ParseWithAllAttributes, but attributes and the SID come from searchResult alone.
        /// Every attribute of computedValue then replaces or adds the same key. This runs after the
        /// GUID and SID are written and before userAccountControl, so a computed userAccountControl
        /// is still overwritten whenever the helper yields flags.
        /// </summary>
        public static DirectoryUserAccount Parse(SearchResultEntry searchResult, DateTime createdat, string internalOrigin, SearchResultEntry computedValue = null)
        {
            if (searchResult == null)
            {
                throw new ArgumentNullException("searchResult");
            }

            var attrs = GetADUserAttributes(searchResult);

            if (!attrs.ContainsKey("distinguishedName"))
            {
                attrs["distinguishedName"] = CreateValueSet(searchResult.DistinguishedName);
            }

            var objGuid = searchResult.GetObjectGuid();
            if (objGuid != null)
            {
                attrs["objectGUID"] = CreateValueSet(objGuid.Value.ToString());
            }

            var objSid = searchResult.GetObjectSid();
            if (objSid is object)
            {
                attrs["objectSid"] = CreateValueSet(objSid.Value);
            }

            if (computedValue != null)
            {
                try
                {
                    foreach (var cv in computedValue.ToAttributeValueDictionary())
                    {
                        if (attrs.ContainsKey(cv.Key))
                            attrs[cv.Key] = cv.Value;
                        else
                            attrs.Add(cv.Key, cv.Value);
                    }
                }
                catch
                {
                    throw;
                }
            }

            var control = searchResult.GetUserAccountControlFlags(computedValue);
            if (control != null)
            {
                attrs["userAccountControl"] = CreateValueSet(((int)control).ToString("d"));
            }

            var account = new DirectoryUserAccount(attrs) { InternalOrigin = internalOrigin };
            if (createdat > DateTime.MinValue)
            {
                account.InternalCreatedAt = createdat;
            }

            return account;
        }

        /// <summary>
        /// Returns the entry's attributes minus GUID, userAccountControl and SID, with names
        /// compared ignoring case. Attributes named in SpecialDirectoryAttributes are also skipped
        /// in the bulk copy and then re-added through their formats. If a conversion throws, the
        /// error is logged and that attribute is left out of the result rather than kept raw.
        /// </summary>
        private static Dictionary<string, HashSet<string>> GetADUserAttributes(SearchResultEntry entry)
        {
            // Build excludeattr
            List<string> excludeAttributeNames = new List<string>()
            {
                "objectGUID",
                "userAccountControl",
                "objectSid",
            };
            // A null collection and an empty one both mean there are no special formats.
            bool isSpecialAttr = (SpecialDirectoryAttributes?.DirectoryAttributeFormats?.Count ?? 0) > 0;
            if (isSpecialAttr)
            {
                excludeAttributeNames.AddRange(SpecialDirectoryAttributes.DirectoryAttributeFormats.Select(attr => attr.Name));
            }

            #region 1. Dump All Attributes: ToAttributeValueDictionary
            var attrs = entry.ToAttributeValueDictionary(attr => !excludeAttributeNames.Contains(attr.Name, StringComparer.OrdinalIgnoreCase));
            #endregion

            #region 2. Convert special attributes
            if (isSpecialAttr)
            {
                foreach (var attrFormat in SpecialDirectoryAttributes.DirectoryAttributeFormats)
                {
                    try
                    {
                        var dAttr = entry.GetAttributeOrDefault(attrFormat.Name);
                        if (dAttr != null)
                        {
                            var valueSet = CreateValueSet(dAttr, attrFormat);
                            attrs[dAttr.Name] = valueSet;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorFormat(
                            "An error occured while converting Directory attribute. User DN: [{3}] - Name: [{0}],  Syntax: [{1}],  Format: [{2}]. Exception: {4}",
                            attrFormat.Name, attrFormat.Syntax, attrFormat.Format, entry.DistinguishedName, ex);
                    }
                }
            }
            #endregion

            return attrs;
        }

        public object Clone()
        {
            // Each set is copied into a new case-insensitive set, and a null set becomes empty;
            // the new map uses default key comparison. Only attributes are copied: the clone gets
            // InternalOrigin "ctor2", a fresh InternalCreatedAt and default values for the other
            // plain properties.
            var myCopy = new Dictionary<string, HashSet<string>>(this._attributes.Count);
            foreach (var attrname in this._attributes.Keys)
            {
                var valueset = this._attributes[attrname];
                myCopy[attrname] = valueset != null ? new HashSet<string>(valueset, StringComparer.OrdinalIgnoreCase) : CreateValueSet();
            }
            return new DirectoryUserAccount(myCopy);
        }
    }
}
