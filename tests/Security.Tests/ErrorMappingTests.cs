/*
 * Checks the extension methods that turn directory and Win32 errors into reason enums. An LDAP
 * bind failure's server message is converted to a Win32Exception, whose code then selects a logon
 * fail reason. Raw Win32 codes select change-password and reset-password reasons. Exceptions of
 * any type select a security operation error reason, with null allowed.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Security.Principal;
using Xunit;

namespace Security.Tests
{
    public class ErrorMappingTests
    {
        /// <summary>
        /// Result code 49 is LDAP's invalid-credentials code. The server message carries the "data"
        /// code that ToWin32Exception reads.
        /// </summary>
        private static Win32Exception FromServer(string serverMessage)
        {
            return new LdapException(49, "bind failed", serverMessage).ToWin32Exception();
        }

        [Fact]
        public void Ldap_server_data_code_becomes_the_logon_fail_reason()
        {
            AuthenticationFailReason reason;
            // The "data" value decides the reason. Here 775 maps to AccountLockedOut, and 52e in
            // the next case maps to InvalidCredentials.
            Assert.True(FromServer("80090308: LdapErr: DSID-0C09042F, comment: AcceptSecurityContext error, data 775, v2580").TryGetAuthenticationFailReason(out reason));
            Assert.Equal(AuthenticationFailReason.AccountLockedOut, reason);
            Assert.True(FromServer("8009030C: LdapErr: DSID-0C0904DC, comment: AcceptSecurityContext error, data 52e, v4563").TryGetAuthenticationFailReason(out reason));
            Assert.Equal(AuthenticationFailReason.InvalidCredentials, reason);
            // A server message without a data code yields no Win32Exception at all.
            Assert.Null(FromServer("no data code here"));
            // Code 5 has no logon mapping. A false result still sets the out value to None.
            Assert.False(new Win32Exception(5).TryGetAuthenticationFailReason(out reason));
            Assert.Equal(AuthenticationFailReason.None, reason);
        }

        [Fact]
        public void Password_errors_map_to_change_and_reset_reasons()
        {
            ChangePasswordFailReason change;
            ResetPasswordFailReason reset;
            Assert.True(new Win32Exception(0x56).TryGetChangePasswordFailReason(out change));
            Assert.Equal(ChangePasswordFailReason.InvalidCredentials, change);
            Assert.True(new Win32Exception(0x52D).TryGetResetPasswordFailReason(out reset));
            Assert.Equal(ResetPasswordFailReason.PasswordRestriction, reset);
            // The 0x775 code has a logon mapping but is rejected by the reset mapping.
            Assert.False(new Win32Exception(0x775).TryGetResetPasswordFailReason(out reset));
        }

        [Fact]
        public void Exceptions_map_to_security_operation_error_reasons()
        {
            // LDAP codes 0x51 and 0x5B both count as unavailable, and 0x33 counts as busy. Any
            // other LDAP code, such as 0x31, falls to unspecified, and a non-LDAP exception maps
            // to InternalError.
            Assert.Equal(SecurityOperationErrorReason.DirectoryServiceUnavailable, new LdapException(0x51).ToSecurityOperationErrorReason());
            Assert.Equal(SecurityOperationErrorReason.DirectoryServiceUnavailable, new LdapException(0x5B).ToSecurityOperationErrorReason());
            Assert.Equal(SecurityOperationErrorReason.DirectoryServiceBusy, new LdapException(0x33).ToSecurityOperationErrorReason());
            Assert.Equal(SecurityOperationErrorReason.DirectoryServiceUnspecifiedError, new LdapException(0x31).ToSecurityOperationErrorReason());
            Assert.Equal(SecurityOperationErrorReason.InternalError, new InvalidOperationException().ToSecurityOperationErrorReason());
            // Because this is an extension method, the call on a null reference still runs and
            // answers None.
            Assert.Equal(SecurityOperationErrorReason.None, ((Exception)null).ToSecurityOperationErrorReason());
        }
    }
}
