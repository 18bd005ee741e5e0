using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class UserAccountControlFlagsExtensions
	{
		/// <summary>
		/// Builds the attribute changes that move an account to the given status; an empty array
		/// means nothing needs to change.
		/// </summary>
		public static DirectoryAttributeModification[] ApplyUserAccountStatus(this UserAccountControlFlags flags, UserAccountStatus status)
		{
			// Locked and Unknown cannot be applied as a target status.
			if (status == UserAccountStatus.Locked || status == UserAccountStatus.Unknown)
				throw new ArgumentOutOfRangeException("status", status, "The specified status is not supported");

			var modifications = new List<DirectoryAttributeModification>();
			// The password-cannot-change bit is always stripped from any userAccountControl value
			// written here.
			var controlFlags = flags & ~UserAccountControlFlags.PasswordCannotChange; //Remove password-cannot-change flag to ensure bitmask does not contain it.

			//Clear locked out if the user is now enabled or already in the a locked out state
			if (status == UserAccountStatus.Enabled || (flags & UserAccountControlFlags.AccountLockedOut) == UserAccountControlFlags.AccountLockedOut)
			{
				// The lockout bit is cleared in the written value whenever it was set, even when
				// the target is not Enabled.
				controlFlags &= ~UserAccountControlFlags.AccountLockedOut;
				//Reset lockout time to unlock account
				if (status == UserAccountStatus.Enabled)
				{
					//Clear Lockout Time
					modifications.Add(
						DirectoryAttributeBuilder.CreateModification("lockoutTime", DirectoryAttributeOperation.Replace, "0"));
				}
			}

			// An already expired password only has the bit cleared from the written flags;
			// pwdLastSet is written only when the status is PasswordExpired and the password is
			// not yet expired.
			if ((flags & UserAccountControlFlags.PasswordExpired) == UserAccountControlFlags.PasswordExpired)
				controlFlags &= ~UserAccountControlFlags.PasswordExpired;
			else if (status == UserAccountStatus.PasswordExpired)
				modifications.Add(
					DirectoryAttributeBuilder.CreateModification(
						"pwdLastSet",
						DirectoryAttributeOperation.Replace,
						//Value to set "pwdLastSet" to expire Password: "09/01/1601 11:59:59 PM" or just "0".
						//Can apply de-expire via pwdLastSet of "-1".
						"0"
					)
				);

			// userAccountControl is written only when the disabled bit actually changes: enabling
			// a disabled account, or disabling an enabled one.
			if ((flags & UserAccountControlFlags.AccountDisabled) == UserAccountControlFlags.AccountDisabled)
			{
				if (status == UserAccountStatus.Enabled)
				{
					controlFlags &= ~UserAccountControlFlags.AccountDisabled;
					modifications.Add(
						//Value to set "userAccountControl": enum valued as int32 (as string via flag "d")
						DirectoryAttributeBuilder.CreateModification("userAccountControl", DirectoryAttributeOperation.Replace, controlFlags.ToString("d")));
				}
			}
			else if (status == UserAccountStatus.Disabled)
			{
				controlFlags |= UserAccountControlFlags.AccountDisabled;
				modifications.Add(
					//Value to set "userAccountControl": enum valued as int32 (as string via flag "d")
					DirectoryAttributeBuilder.CreateModification("userAccountControl", DirectoryAttributeOperation.Replace, controlFlags.ToString("d")));
			}

			return modifications.ToArray();
		}

		public static UserAccountStatus ToUserAccountStatus(this UserAccountControlFlags controlFlags)
		{
			// Checks run in priority order: disabled, then locked, then password expired, so an
			// account that is both disabled and locked reports Disabled.
			if ((controlFlags & UserAccountControlFlags.AccountDisabled) == UserAccountControlFlags.AccountDisabled)
				return UserAccountStatus.Disabled;
			if ((controlFlags & UserAccountControlFlags.AccountLockedOut) == UserAccountControlFlags.AccountLockedOut)
				return UserAccountStatus.Locked;
			if ((controlFlags & UserAccountControlFlags.PasswordExpired) == UserAccountControlFlags.PasswordExpired)
				return UserAccountStatus.PasswordExpired;

			return UserAccountStatus.Enabled;
		}
	}
}
