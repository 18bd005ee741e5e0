/*
 * Maps each identifier type to the directory attribute used for it. UserPrincipalName and any
 * unlisted value both fall through to userPrincipalName, so the method never throws.
 */
namespace AldaNex.Enterprise.DirectoryServices
{
	public static class UserAccountIdentifierTypeExtensions
	{
		public static string ToAttributeName(this UserAccountIdentifierType type)
		{
			switch (type)
			{
				case UserAccountIdentifierType.DistinguishedName:
					return "distinguishedName";
				case UserAccountIdentifierType.ObjectIdentifier:
					return "objectGUID";
				case UserAccountIdentifierType.SamAccountName:
					return "sAMAccountName";
				case UserAccountIdentifierType.Email:
					return "mail";
				case UserAccountIdentifierType.SecurityIdentifier:
					return "objectSid";
				case UserAccountIdentifierType.UserPrincipalName:
				default:
					return "userPrincipalName";
			}
		}
	}
}
