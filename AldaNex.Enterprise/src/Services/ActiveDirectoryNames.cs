/*
 * String and flag constants for reading and writing Active Directory objects. They cover LDAP
 * attribute names, objectClass values, groupType bits and crossRef systemFlags bits. The
 * memberless IDirectoryDiscoveryService interface is declared here too.
 */
using System;

namespace AldaNex.Enterprise.Services
{
    /// <summary>LDAP names of the Active Directory attributes that provisioning reads and writes.</summary>
    public static class ActiveDirectoryNames
    {
        public const string DistinguishedName = "distinguishedName";
        public const string ObjectGUID = "objectGUID";
        public const string ObjectSID = "objectSid";
        public const string DisplayName = "displayName";
        public const string Name = "name";
        public const string Email = "mail";
        public const string GivenName = "givenName";
        public const string MiddleName = "middleName";
        public const string Surname = "sn";
        public const string MemberOf = "memberOf";
        public const string Member = "member";
        public const string Manager = "manager";
        public const string ObjectClass = "objectClass";
        public const string ObjectCategory = "objectCategory";
        public const string SamAccountName = "sAMAccountName";
        public const string SamAccountType = "sAMAccountType";
        public const string UserAccountControl = "userAccountControl";
        public const string Password = "unicodePwd";
        public const string PasswordLastSet = "pwdLastSet";
        public const string GroupType = "groupType";
    }

    public static class ObjectClassNames
    {
        public const string User = "user";
        public const string Group = "group";
    }

    /// <summary>The bits of a group's groupType attribute.</summary>
    [Flags]
    public enum GroupTypes
    {
        /// <summary>
        /// These bits are tested with a bitwise AND against the integer groupType value.
        /// </summary>
        AccountGroup = 0x2,
        ResourceGroup = 0x4,
        UniversalGroup = 0x8,
        /// <summary>
        /// This is the high bit. unchecked is needed because 0x80000000 exceeds int.MaxValue, so as
        /// an int it is negative. A universal security group has UniversalGroup | SecurityEnabled
        /// set.
        /// </summary>
        SecurityEnabled = unchecked((int)0x80000000)
    }

    /// <summary>The bits of a crossRef's systemFlags attribute.</summary>
    [Flags]
    public enum CrossRefSystemFlags
    {
        /// <summary>
        /// A systemFlags value of 3 has both NamingContext and Domain set.
        /// </summary>
        NamingContext = 0x1,
        Domain = 0x2
    }

    public interface IDirectoryDiscoveryService
    {
    }
}
