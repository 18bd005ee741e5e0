/*
 * Turns LDAP directory operation failures into the application's provisioning exceptions, with
 * messages built from resource format strings. The default path formats one message from the
 * operation name, the user's distinguished name, the LDAP error text and its Win32 description,
 * and can prefix it with a correlation id. The move path chooses a message from the LDAP result
 * code and also passes the caught exception along.
 */
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Models;
using System;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.Services
{
    public static class ProvisionExceptionFilter
    {
        /// <summary>
        /// Uses the account's own distinguished name. A null account gives a null DN here, but the
        /// other overload checks the account first, so the caller sees an "account" argument error.
        /// </summary>
        public static ProvisionException ToDefaultProvisionException(this DirectoryOperationException exception, ProvisionOperation operation, DirectoryUserAccount account, string correlationId = null)
        {
            return ToDefaultProvisionException(exception, operation, account, account != null ? account.DistinguishedName : null, correlationId);
        }

        public static ProvisionException ToDefaultProvisionException(this DirectoryOperationException exception, ProvisionOperation operation, DirectoryUserAccount account, string userDN, string correlationId = null)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            if (string.IsNullOrEmpty(userDN))
            {
                throw new ArgumentNullException("userDN");
            }

            // With correlation id "abc", the message starts with "abc => ". The operation name is
            // lower-cased so the message wording stays the same whatever the enum's casing.
            string message = (string.IsNullOrEmpty(correlationId) ? string.Empty : string.Format("{0} => ", correlationId)) + string.Format
                (
                    SR.UnhandledDirectoryOperationError,
                    operation.ToString().ToLowerInvariant(),
                    userDN,
                    exception.Message,
                    exception.ToWin32ErrorMessage()
                );

            return new ProvisionException(account, message);
        }

        public static UserAccountPathModifyException ToUserAccountPathModifyException(this DirectoryOperationException exception, DirectoryUserAccount account, string sourceDN, string targetDN)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            // A duplicate target entry gets the not-unique message.
            if (exception.IsResult(ResultCode.EntryAlreadyExists))
            {
                return new UserAccountPathModifyException(account, string.Format(SR.UnableToMovePathNotUniqueError, sourceDN, targetDN), exception);
            }
            
            // These two codes share the invalid-path message.
            if (exception.IsResult(ResultCode.UnwillingToPerform) || exception.IsResult(ResultCode.Other))
            {
                return new UserAccountPathModifyException(account, string.Format(SR.UnableToMovePathInvalidError, sourceDN, targetDN), exception);
            }

            // Any other result code falls back to the generic move message.
            return new UserAccountPathModifyException(account, string.Format(SR.UnhandledMoveError, sourceDN, targetDN), exception);
        }
    }
}
