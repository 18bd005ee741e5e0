/*
 * Extension that maps an exception to a SecurityOperationErrorReason. It checks LDAP error codes
 * first, then the broader DirectoryException type, and falls back to InternalError for anything
 * else.
 */
using System;
using AldaNex.Enterprise.DirectoryServices;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.Contracts
{
    public static class SecurityOperationExceptionFilter
    {
        public static SecurityOperationErrorReason ToSecurityOperationErrorReason(this Exception exception)
        {
            // A null exception means no failure, so None is returned instead of InternalError.
            if (exception == null)
                return SecurityOperationErrorReason.None;
          
            var ldapException = exception as LdapException;
            if (ldapException != null)
            {
                // Connect errors and server-down errors both mean the directory could not be
                // reached, so they share one reason.
                if ((ldapException.IsError(LdapError.ConnectError))
                    || (ldapException.IsError(LdapError.ServerDown)))
                    return SecurityOperationErrorReason.DirectoryServiceUnavailable;

                // An LDAP exception with any other code falls through to the checks below instead
                // of returning here.
                if (ldapException.IsError(LdapError.Busy))
                    return SecurityOperationErrorReason.DirectoryServiceBusy;
            }

            if (exception is DirectoryException)
            {
                return SecurityOperationErrorReason.DirectoryServiceUnspecifiedError;
            }

            return SecurityOperationErrorReason.InternalError;
        }
    }
}
