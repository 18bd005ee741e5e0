/*
 * Converts a name format to an identifier type, which ToAttributeName can then turn into an
 * attribute name. UserPrincipalName and any unlisted format map to UserPrincipalName, and no
 * format yields SecurityIdentifier.
 */
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class UserAccountNameFormatExtensions
	{
		public static UserAccountIdentifierType ToUserAccountIdType(
			this UserAccountNameFormat format)
		{
			switch (format)
			{
				case UserAccountNameFormat.Email:
					return UserAccountIdentifierType.Email;
				case UserAccountNameFormat.SamAccountName:
					return UserAccountIdentifierType.SamAccountName;
				case UserAccountNameFormat.ObjectGuid:
					return UserAccountIdentifierType.ObjectIdentifier;
				case UserAccountNameFormat.DistidistinguishedName:
					return UserAccountIdentifierType.DistinguishedName;
				case UserAccountNameFormat.UserPrincipalName:
				default:
					return UserAccountIdentifierType.UserPrincipalName;
			}
		}
	}
}
