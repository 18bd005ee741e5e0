/*
 * Converts a user principal's flags into one account status, and throws on a null principal.
 */
using System;
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.Models
{
    public static class DirectoryUserPrincipalExtensions
    {
        public static UserAccountStatus ToAccountStatus(this DirectoryUserPrincipal identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            // The order sets priority: disabled beats an expired password, which beats lockout, so
            // a disabled and locked account reports Disabled; Enabled is returned only when none
            // is set.
            if (identity.IsDisabled)
            {
                return UserAccountStatus.Disabled;
            }
            if (identity.IsPasswordExpired)
            {
                return UserAccountStatus.PasswordExpired;
            }
            if (identity.IsLockedOut)
            {
                return UserAccountStatus.Locked;
            }
            return UserAccountStatus.Enabled;
        }
    }
}
