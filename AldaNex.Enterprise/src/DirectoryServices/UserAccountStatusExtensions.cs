/*
 * Starts from NormalAccount and ORs in at most one flag. Enabled and any other unlisted status
 * return NormalAccount alone.
 */
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class UserAccountStatusExtensions
	{
		public static UserAccountControlFlags ToControlFlags(this UserAccountStatus status)
		{
			var flags = UserAccountControlFlags.NormalAccount;

			switch (status)
			{
				case UserAccountStatus.Disabled:
					flags |= UserAccountControlFlags.AccountDisabled;
					break;
				case UserAccountStatus.Locked:
					flags |= UserAccountControlFlags.AccountLockedOut;
					break;
				case UserAccountStatus.PasswordExpired:
					flags |= UserAccountControlFlags.PasswordExpired;
					break;
			}

			return flags;
		}
	}
}
