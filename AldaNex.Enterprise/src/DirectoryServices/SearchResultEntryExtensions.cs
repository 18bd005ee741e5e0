/*
 * Reads Active Directory attributes from LDAP SearchResultEntry objects returned by
 * System.DirectoryServices.Protocols searches. The type checks (object class, account type, group
 * type, deletion) return a nullable Boolean that is null when the entry or the attribute they need
 * is absent. The accessor and dictionary methods throw ArgumentNullException on a null entry
 * instead. HasAttributeValue is the presence test shared by the deletion and account-control
 * logic. Account-control flags are built from userAccountControl plus computed, password and
 * lockout attributes. Two static switches, shared by every caller in the process, pick the method
 * used and whether the computed flags are merged.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.DirectoryServices
{
    public static class SearchResultEntryExtensions
    {
        #region Properties
        /// <summary>
        /// When true, the msDS-User-Account-Control-Computed bits are merged into the result. In V1
        /// it also skips the pwdLastSet and lockoutTime derivation whenever a computed value is
        /// found on either entry.
        /// </summary>
        public static Boolean UseCompuedUAC { get; set; }
        /// <summary>
        /// Static and unsynchronised, so changing it switches every later
        /// GetUserAccountControlFlags call from V1 to V2 for all callers at once.
        /// </summary>
        public static Boolean UseStatusMethod2 { get; set; } 
        #endregion

        #region Methods
        public static Boolean? IsOfClass(this SearchResultEntry resultEntry, String className)
        {
            if (resultEntry == null || String.IsNullOrEmpty(className))
            {
                return null;
            }

            if (resultEntry.Attributes.Contains("objectClass"))
            {
                // The comparison is ordinal and case-sensitive against every objectClass value, so
                // "User" does not match "user".
                return resultEntry.Attributes["objectClass"].GetValues(typeof(String)).Cast<String>().Any(c => StringComparer.Ordinal.Compare(c, className) == 0);
            }

            return null;
        }

        public static Boolean? IsOfSamAccountType(this SearchResultEntry resultEntry, SamAccountType accountType)
        {
            if (resultEntry == null)
            {
                return null;
            }

            if (resultEntry.Attributes.Contains("sAMAccountType"))
            {
                // Parses only the first value as a decimal integer and returns true when every bit
                // of accountType is set in it. For example, a stored 6 with a mask of 2 gives 6 &
                // 2 = 2, which is true. A non-numeric value throws FormatException.
                return (Int32.Parse(resultEntry.Attributes["sAMAccountType"].GetValues(typeof(String)).Cast<String>().First()) & (Int32)accountType) == (Int32)accountType;
            }

            return null;
        }

        public static Boolean? IsOfGroupType(this SearchResultEntry resultEntry, GroupType groupType)
        {
            if (resultEntry == null)
            {
                return null;
            }

            if (resultEntry.Attributes.Contains("groupType"))
            {
                // Int32.Parse accepts a leading minus sign, so a groupType stored with the high
                // bit set parses as negative and the bit test still works on its two's-complement
                // bits.
                return (Int32.Parse(resultEntry.Attributes["groupType"].GetValues(typeof(String)).Cast<String>().First()) & (Int32)groupType) == (Int32)groupType;
            }

            return null;
        }

        public static Boolean? IsNonSystemSecurityGroup(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }
            var isGroup = resultEntry.IsOfSamAccountType(SamAccountType.Group);
            var isAlias = resultEntry.IsOfSamAccountType(SamAccountType.Alias);

            // Both checks read the same sAMAccountType attribute, so either both have a value or
            // neither does. This returns null exactly when that attribute is missing.
            if (!isGroup.HasValue && !isAlias.HasValue)
            {
                return null;
            }

            var isSecurity = resultEntry.IsOfGroupType(GroupType.LocalSecurity);
            var isGlobal = resultEntry.IsOfGroupType(GroupType.GlobalSecurity);
            var isUniversal = resultEntry.IsOfGroupType(GroupType.UniversalSecurity);

            // All three checks read groupType, so this is null exactly when groupType is missing.
            // Past this point, true needs a group or alias account type and at least one of the
            // three security group-type masks.
            if (new Boolean?[] { isSecurity, isGlobal, isUniversal }.All(b => b.HasValue) == false)
            {
                return null;
            }

            return (isGroup.GetValueOrDefault(false) || isAlias.GetValueOrDefault(false))
                && (isSecurity.GetValueOrDefault(false) || isGlobal.GetValueOrDefault(false) || isUniversal.GetValueOrDefault(false));
        }

        public static Boolean? IsDeleted(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            // HasAttributeValue runs first, so indexing value 0 cannot go out of range. The first
            // value is parsed with Convert.ToBoolean.
            return resultEntry.HasAttributeValue("isDeleted")
                ? (Boolean?)Convert.ToBoolean(resultEntry.Attributes["isDeleted"][0])
                : null;
        }

        public static Boolean HasAttributeValue(this SearchResultEntry resultEntry, String attributeName)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            if (String.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentNullException("attributeName");
            }

            // The Count check separates an attribute that is listed with no values from one that
            // actually carries data.
            return resultEntry.Attributes.Contains(attributeName)
                && resultEntry.Attributes[attributeName].Count > 0;
        }

        public static DirectoryAttribute GetAttributeOrDefault(this SearchResultEntry resultEntry, String attributeName)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            if (String.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentNullException("attributeName");
            }

            // A missing attribute yields a new empty DirectoryAttribute with the requested name.
            // Callers can then read Count as 0 without a null check, but adding values to it does
            // not change the entry.
            return resultEntry.Attributes.Contains(attributeName)
                ? resultEntry.Attributes[attributeName]
                : new DirectoryAttribute(attributeName);
        }

        public static Dictionary<String, DirectoryAttribute> ToAttributeDictionary(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            // ToDictionary throws ArgumentException if two attributes share a Name. Lookups use
            // the default case-sensitive string comparer.
            return resultEntry.Attributes
                .Values
                .OfType<DirectoryAttribute>()
                .ToDictionary(k => k.Name, v => v);
        }

        public static Dictionary<String, HashSet<String>> ToAttributeValueDictionary(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            // Each attribute's values are flattened to strings by ToValueSet, so binary values
            // appear as base64 text.
            return resultEntry.Attributes
                .Values
                .OfType<DirectoryAttribute>()
                .ToDictionary(k => k.Name, v => ToValueSet(v));
        }

        public static Dictionary<String, HashSet<String>> ToAttributeValueDictionary(this SearchResultEntry resultEntry, Func<DirectoryAttribute, Boolean> predicate)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }

            // The predicate filters attributes before conversion, so rejected attributes are never
            // turned into value sets.
            return resultEntry.Attributes
                .Values
                .OfType<DirectoryAttribute>()
                .Where(predicate)
                .ToDictionary(k => k.Name, v => ToValueSet(v));
        }

        public static Guid? GetObjectGuid(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            // First throws InvalidOperationException if the attribute exists but converts to no
            // GUIDs. GetExternalId uses FirstOrDefault on the same attribute instead.
            return resultEntry.Attributes.Contains("objectGUID")
                ? (Guid?)resultEntry.Attributes["objectGUID"].ToGuidArray().First()
                : null;
        }

        public static String GetExternalId(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            // Reads the same objectGUID bytes as GetObjectGuid but returns them as base64, or null
            // if no value converts.
            return resultEntry.Attributes.Contains("objectGUID")
                ? resultEntry.Attributes["objectGUID"].ToBase64StringArray().FirstOrDefault()
                : null;
        }

        public static System.Security.Principal.SecurityIdentifier GetObjectSid(this SearchResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            return resultEntry.Attributes.Contains("objectSid")
                ? resultEntry.Attributes["objectSid"].ToSidArray().FirstOrDefault()
                : null;
        }

        public static UserAccountControlFlags? GetUserAccountControlFlags(this SearchResultEntry resultEntry, SearchResultEntry computedValue = null)
        {
            // Both versions reject a null entry and return null when userAccountControl has no
            // value. They differ only in how computed, password and lockout state are added.
            if (UseStatusMethod2 == true)
                return GetUserAccountControlFlags_V2(resultEntry, computedValue);
            else
                return GetUserAccountControlFlags_V1(resultEntry, computedValue);
        }

        static UserAccountControlFlags? GetUserAccountControlFlags_V1(this SearchResultEntry resultEntry, SearchResultEntry computedValue = null)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            if (!resultEntry.HasAttributeValue("userAccountControl"))
            {
                return null;
            }

            // Only the first value of userAccountControl is used, parsed as an integer.
            // Non-numeric text throws FormatException.
            var uac = (UserAccountControlFlags)Convert.ToInt32(resultEntry.Attributes["userAccountControl"][0]);

            // The branches are checked in order: the entry's own computed value wins, then the
            // separately fetched computedValue entry. pwdLastSet and lockoutTime are consulted
            // only when neither applies or UseCompuedUAC is false.
            if (UseCompuedUAC && resultEntry.HasAttributeValue("msDS-User-Account-Control-Computed"))
            {
                uac |= (UserAccountControlFlags)Convert.ToInt32(resultEntry.Attributes["msDS-User-Account-Control-Computed"][0]);
            }
            else if (computedValue != null && UseCompuedUAC && computedValue.HasAttributeValue("msDS-User-Account-Control-Computed"))
            {
                uac |= (UserAccountControlFlags)Convert.ToInt32(computedValue.Attributes["msDS-User-Account-Control-Computed"][0]);
            }
            else
            {
                // NOTE: The pwdLastSet attribute will be 0 if the password for the account is set to be changed on next logon
                // and no one has yet logged in with that account
                // https://msdn.microsoft.com/en-us/library/windows/desktop/ms679430(v=vs.85).aspx
                if (resultEntry.HasAttributeValue("pwdLastSet") && (uac & UserAccountControlFlags.PasswordDoesNotExpire) != UserAccountControlFlags.PasswordDoesNotExpire 
                    && resultEntry.Attributes["pwdLastSet"][0].ToString().Equals("0"))
                {
                    // Because of the PasswordDoesNotExpire test, an account flagged as never
                    // expiring is not marked expired even when pwdLastSet is 0.
                    uac |= UserAccountControlFlags.PasswordExpired;
                }

                // NOTE: If the account is in a locked state the lockoutTime attribute will be other than 0
                // https://msdn.microsoft.com/en-us/library/cc223218.aspx
                if (resultEntry.HasAttributeValue("lockoutTime") && !resultEntry.Attributes["lockoutTime"][0].ToString().Equals("0"))
                {
                    uac |= UserAccountControlFlags.AccountLockedOut;
                }
            }

            return uac;
        }

        static UserAccountControlFlags? GetUserAccountControlFlags_V2(this SearchResultEntry resultEntry, SearchResultEntry computedValue = null)
        {
            if (resultEntry == null)
            {
                throw new ArgumentNullException("resultEntry");
            }

            if (!resultEntry.HasAttributeValue("userAccountControl"))
            {
                return null;
            }

            var uac = (UserAccountControlFlags)Convert.ToInt32(resultEntry.Attributes["userAccountControl"][0]);
            // Starts as NormalAccount, so when UseCompuedUAC is true and no computed value is
            // found, the later OR adds only the NormalAccount bits.
            var computed = UserAccountControlFlags.NormalAccount;


            // Get the computed value onthe Computed attr for this user
            if (resultEntry != null && resultEntry.HasAttributeValue("msDS-User-Account-Control-Computed"))
            {
                // The entry's own computed attribute takes priority over computedValue, and it is
                // read whether or not UseCompuedUAC is set.
                computed = (UserAccountControlFlags)Convert.ToInt32(resultEntry.Attributes["msDS-User-Account-Control-Computed"][0]);
            }
            else if (computedValue != null && computedValue.HasAttributeValue("msDS-User-Account-Control-Computed"))
            {
                computed = (UserAccountControlFlags)Convert.ToInt32(computedValue.Attributes["msDS-User-Account-Control-Computed"][0]);
            }


            // Always capture check for lockedout since its read from the lockoutTime and the two will not match.
            if ((computed & UserAccountControlFlags.AccountLockedOut) == UserAccountControlFlags.AccountLockedOut)
            {
                // Unlike V1, V2 never reads lockoutTime, so AccountLockedOut can only come from
                // the computed value.
                uac |= UserAccountControlFlags.AccountLockedOut;
            }

            // Use computed for all flags
            if (UseCompuedUAC)
            {
                // Every computed bit is ORed in, so flags can be added here but never cleared. The
                // pwdLastSet rule below runs only when this switch is off.
                uac |= computed;
            }
            // Otherwise derive password expiry from pwdLastSet
            else if (resultEntry.HasAttributeValue("pwdLastSet") && (uac & UserAccountControlFlags.PasswordDoesNotExpire) != UserAccountControlFlags.PasswordDoesNotExpire
                    && resultEntry.Attributes["pwdLastSet"][0].ToString().Equals("0"))
            {
                // Applies the same pwdLastSet "0" rule as V1, with the same exemption for
                // PasswordDoesNotExpire.
                uac |= UserAccountControlFlags.PasswordExpired;
            }

            return uac;
        }

        // Values that are not valid UTF-8 text are returned as base64.
        private static HashSet<String> ToValueSet(DirectoryAttribute attribute)
        {
            // A HashSet drops repeated values, so a multi-valued attribute with duplicates yields
            // fewer entries than attribute.Count.
            var values = new HashSet<String>();
            for (var i = 0; i < attribute.Count; i++)
            {
                var value = attribute[i];
                // String values are kept as they are, and any other value is cast to a byte array
                // and base64-encoded.
                values.Add(value as String ?? Convert.ToBase64String((Byte[])value));
            }
            return values;
        }

        #endregion
    }
}
