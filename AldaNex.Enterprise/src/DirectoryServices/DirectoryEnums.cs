/*
 * Defines the flag, identifier, naming-context and LDAP code enums used to build and interpret
 * directory queries, plus the IConnectionValidator hook.
 */
using System;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// These are bit flags, so combine them: NormalAccount | AccountDisabled is 0x202, which is
	/// 514.
	/// </summary>
	[Flags]
	public enum UserAccountControlFlags
	{
		AccountDisabled = 0x2,
		AccountLockedOut = 0x10,
		PasswordCannotChange = 0x40,
		NormalAccount = 0x200,
		PasswordDoesNotExpire = 0x10000,
		PasswordExpired = 0x800000
	}

	public enum UserAccountIdentifierType
	{
		SamAccountName,
		UserPrincipalName,
		Email,
		ObjectIdentifier,
		DistinguishedName,
		SecurityIdentifier
	}

	public enum NamingContext
	{
		Default,
		DefaultNamingContext = Default,
		Configuration,
		ConfigurationNamingContext = Configuration,
		Root,
		Schema
	}

	public enum WellKnownGuid
	{
		UsersContainer,
		Deleted,
		DeletedObjects = Deleted,
		DeletedObjectsContainer = Deleted,
		ObjectsContainer = Deleted
	}

	public enum SamAccountType
	{
		Group = 0x10000000,
		Alias = 0x20000000,
		UserObject = 0x30000000,
		SAM_USER_OBJECT = UserObject
	}

	/// <summary>groupType values of the security groups (ADS_GROUP_TYPE_*_GROUP | SECURITY_ENABLED).</summary>
	public enum GroupType
	{
		/// <summary>
		/// Each value sets the sign bit, so the cast must be unchecked. As an int, GlobalSecurity
		/// is -2147483646, and that is the number a filter built from it contains.
		/// </summary>
		GlobalSecurity = unchecked((int)0x80000002),
		LocalSecurity = unchecked((int)0x80000004),
		UniversalSecurity = unchecked((int)0x80000008)
	}

	public enum RdnAttributeType
	{
		CN
	}

	public enum ExpressionOperator
	{
		And
	}

	public enum QueryComparisonOperator
	{
		Equals,
		Equal = Equals
	}

	/// <summary>LDAP result codes (the System.DirectoryServices.Protocols enum is internal).</summary>
	public enum LdapError
	{
		/// <summary>
		/// In decimal these are 49, 51, 81 and 91.
		/// </summary>
		InvalidCredentials = 0x31,
		Busy = 0x33,
		ServerDown = 0x51,
		ConnectError = 0x5B
	}

	public interface IConnectionValidator
	{
		void Validate(DirectoryService directory);
	}
}
