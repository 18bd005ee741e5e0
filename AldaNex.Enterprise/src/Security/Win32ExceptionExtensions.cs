/*
 * Translates a Win32Exception's NativeErrorCode into the fail-reason enum of one of four
 * operations: authentication, password change, password reset, or account-status lookup. Each Try
 * method switches on the code and assigns None to any code it does not list. It returns true only
 * when the reason is not None. Authentication recognises every LogonError value plus the
 * no-such-user code. The other three operations each recognise a smaller set.
 */
using System.ComponentModel;
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.Security.Principal
{
    /// <summary>
    /// Maps the Win32 error code of a failed security operation to the operation's fail reason.
    /// A code with no reason gives false and leaves the reason at None.
    /// </summary>
    public static class Win32ExceptionExtensions
    {
        /// <summary>
        /// These codes are not in LogonError. ErrorNoSuchUser (0x525) maps to
        /// UnableToResolveUserName in all four methods below.
        /// </summary>
        private const int ErrorInvalidPassword = 0x56;
        private const int ErrorNoSuchUser = 0x525;
        private const int ErrorPasswordRestriction = 0x52D;

        public static bool TryGetAuthenticationFailReason(this Win32Exception exception, out AuthenticationFailReason reason)
        {
            // For example, code 0x533 matches LogonError.AccountDisabled and returns true. Code
            // 0x5 falls to the default, leaving None, and returns false.
            switch (exception.NativeErrorCode)
            {
                case (int)LogonError.InvalidCredentials: reason = AuthenticationFailReason.InvalidCredentials; break;
                case (int)LogonError.AccountRestriction: reason = AuthenticationFailReason.AccountRestriction; break;
                case (int)LogonError.InvalidLogonHours: reason = AuthenticationFailReason.InvalidLogonHours; break;
                case (int)LogonError.InvalidWorkstation: reason = AuthenticationFailReason.InvalidWorkstation; break;
                case (int)LogonError.PasswordExpired: reason = AuthenticationFailReason.PasswordExpired; break;
                case (int)LogonError.AccountDisabled: reason = AuthenticationFailReason.AccountDisabled; break;
                case (int)LogonError.AccountExpired: reason = AuthenticationFailReason.AccountExpired; break;
                case (int)LogonError.PasswordMustChange: reason = AuthenticationFailReason.PasswordMustChange; break;
                case (int)LogonError.AccountLockedOut: reason = AuthenticationFailReason.AccountLockedOut; break;
                case ErrorNoSuchUser: reason = AuthenticationFailReason.UnableToResolveUserName; break;
                default: reason = AuthenticationFailReason.None; break;
            }
            return reason != AuthenticationFailReason.None;
        }

        /// <summary>
        /// This recognises fewer codes than authentication does. For example, PasswordExpired
        /// (0x532) gives None and false here.
        /// </summary>
        public static bool TryGetChangePasswordFailReason(this Win32Exception exception, out ChangePasswordFailReason reason)
        {
            switch (exception.NativeErrorCode)
            {
                // Through fall-through, both 0x56 and LogonError.InvalidCredentials (0x52E) report
                // InvalidCredentials.
                case ErrorInvalidPassword:
                case (int)LogonError.InvalidCredentials: reason = ChangePasswordFailReason.InvalidCredentials; break;
                case ErrorPasswordRestriction: reason = ChangePasswordFailReason.PasswordRestriction; break;
                case (int)LogonError.AccountDisabled: reason = ChangePasswordFailReason.AccountDisabled; break;
                case (int)LogonError.AccountLockedOut: reason = ChangePasswordFailReason.AccountLockedOut; break;
                case ErrorNoSuchUser: reason = ChangePasswordFailReason.UnableToResolveUserName; break;
                default: reason = ChangePasswordFailReason.None; break;
            }
            return reason != ChangePasswordFailReason.None;
        }

        /// <summary>
        /// Only the password-restriction and no-such-user codes are recognised. For example, 0x52E
        /// gives None and false.
        /// </summary>
        public static bool TryGetResetPasswordFailReason(this Win32Exception exception, out ResetPasswordFailReason reason)
        {
            switch (exception.NativeErrorCode)
            {
                case ErrorPasswordRestriction: reason = ResetPasswordFailReason.PasswordRestriction; break;
                case ErrorNoSuchUser: reason = ResetPasswordFailReason.UnableToResolveUserName; break;
                default: reason = ResetPasswordFailReason.None; break;
            }
            return reason != ResetPasswordFailReason.None;
        }

        public static bool TryUserAccountStatusFailReason(this Win32Exception exception, out UserAccountStatusFailReason reason)
        {
            // Code 0x525 is the only one that yields a reason here. Every other code gives None
            // and false.
            reason = exception.NativeErrorCode == ErrorNoSuchUser ? UserAccountStatusFailReason.UnableToResolveUserName : UserAccountStatusFailReason.None;
            return reason != UserAccountStatusFailReason.None;
        }
    }
}
