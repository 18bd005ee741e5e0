/*
 * Checks a password with a native Windows network logon against the domain given by its NetBIOS
 * name, then maps a refused logon to a failure reason. ValidateCredentials resolves the user name
 * through the base class and calls Native. An UnParsed reason is answered from the search entry
 * via FromEntryFlags, and some rejections are retried by a fresh
 * ActiveDirectoryAuthenticationService_DirectoryEntry instance. The local-forest flag given at
 * construction decides whether an InvalidCredentials result is accepted or retried.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Security.Principal;

namespace AldaNex.Enterprise.Services
{
    /// <summary>
    /// This service handles authentication to a Windows domain.  The method of
    /// authentication validates against the domain controller locations for a
    /// defined domain.
    /// </summary>
    public class ActiveDirectoryAuthenticationService_NativeLogon
        : ActiveDirectoryAuthenticationService
    {
        /// <summary>
        /// isLocalForest defaults to true; the factory passes its caller's value explicitly.
        /// </summary>
        public ActiveDirectoryAuthenticationService_NativeLogon
        (
            DirectoryService directory,
            string domainNetBiosName,
            bool isLocalForest = true
        )
            : base(directory, domainNetBiosName, isLocalForest)
        {
            _logger.InfoFormat("Created: {0}", typeof(ActiveDirectoryAuthenticationService_NativeLogon).Name);            
        }

        #region Public methods

        /// <summary>
        /// Proceeds on the resolved name alone; an empty result gives UnableToResolveUserName with
        /// the name as the caller supplied it.
        /// </summary>
        public override AuthenticationResponse ValidateCredentials(AuthenticationRequest request)
        {
            try
            {
                System.DirectoryServices.Protocols.SearchResultEntry entry = null;
                string resolvedUserName = this.ResolveToWindowsUserName(request.UserName, request.Format, out entry);
                if (string.IsNullOrEmpty(resolvedUserName) == false)
                {
                    var response = this.Native(request, resolvedUserName);
                    // UnParsed comes from a Win32 error that Native could not map, so the answer
                    // is taken from the directory entry instead of the logon.
                    if(response.FailReason == AuthenticationFailReason.UnParsed)
                    {
                        return this.FromEntryFlags(entry, request.UserName);
                    }
                    else if(response.FailReason == AuthenticationFailReason.InvalidWorkstation ||
                        (this._IsLocalForest == false && response.FailReason == AuthenticationFailReason.InvalidCredentials))
                    {
                        // fall back to the older method in this case, we've determined that for a small number of 
                        // AD configurations seperate dns forest configuration results in a failed login attempt that 
                        // should have been a success.
                        return 
                            new ActiveDirectoryAuthenticationService_DirectoryEntry(this._directory, this._domainNetBiosName)
                            .ValidateCredentials(request);
                    }

                    // Success and every other mapped failure are returned directly, with the
                    // resolved name as UserName.
                    return response;
                }

                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.UnableToResolveUserName,
                    Result = SecurityOperationResult.Fail,
                    UserName = request.UserName
                };
            }
            catch (Exception ex)
            {
                // This also covers exceptions thrown while constructing the fallback service; the
                // fallback's own ValidateCredentials catches its exceptions itself.
                return new AuthenticationResponse()
                {
                    Error = ex,
                    FailReason = AuthenticationFailReason.None,
                    Result = SecurityOperationResult.Error,
                    UserName = request.UserName
                };
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Performs a network logon through NTAccountExtension.LogOnUser with the WinNT50 provider;
        /// reaching the inside of the using block counts as success. Only Win32Exception is caught
        /// here, so any other exception goes up to ValidateCredentials and becomes an Error
        /// response.
        /// </summary>
        private AuthenticationResponse Native(AuthenticationRequest request, string resolvedUserName)
        {
            AuthenticationResponse response = null;
            // The account is qualified by the configured NetBIOS domain, not by any domain carried
            // in the request.
            NTAccount ntAccount = new NTAccount(this._domainNetBiosName, resolvedUserName);
            try
            {
                // This is an instance where strict discarding would bring about dereferencing issues.
                // As such we're not strictly discarding the return object from the logon here.
                using (NTAccountExtension.LogOnUser(ntAccount, request.Password, LogOnType.Network, LogOnProvider.WinNT50))
                {
                    response =
                        new AuthenticationResponse()
                        {
                            UserName = resolvedUserName,
                            Result = SecurityOperationResult.Success,
                            FailReason = AuthenticationFailReason.None
                        };
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                AuthenticationFailReason reason = AuthenticationFailReason.None;
                // When the extension supplies a reason, the result is a plain Fail. Otherwise it
                // becomes an Error with UnParsed, which makes ValidateCredentials use
                // FromEntryFlags.
                if (ex.TryGetAuthenticationFailReason(out reason))
                {
                    response =
                        new AuthenticationResponse()
                        {
                            UserName = resolvedUserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = reason
                        };                    
                }
                else
                {
                    response =
                        new AuthenticationResponse()
                        {
                            UserName = resolvedUserName,
                            Result = SecurityOperationResult.Error,
                            Error = ex,
                            FailReason = AuthenticationFailReason.UnParsed
                        };
                }
                // Runs for mapped and unmapped failures alike, recording the native error code
                // next to the chosen result and reason.
                _logger.ErrorFormat("NativeLogonError [{0}: {1}] | UserName: [{2}] | {3} Reason: [{4}] ", ex.NativeErrorCode, ex.Message, response.UserName, response.Result, response.FailReason);
            }
            
            // Never null here: the using block sets it on success and the catch sets it on a Win32
            // failure, while any other exception leaves the method before this line.
            return response;
        }
                
        #endregion
    }
}
