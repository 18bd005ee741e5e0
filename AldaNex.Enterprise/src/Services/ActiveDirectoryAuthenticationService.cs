/*
 * Authenticates users and manages their passwords and account status against an Active Directory
 * reached through a DirectoryService, and reports effective permissions on a directory object.
 * ValidateCredentials resolves the request's name to a sAMAccountName and then performs a Windows
 * network logon with the domain NetBIOS name. ChangePassword, ResetPassword and
 * SetUserAccountStatus first resolve the name to an objectGUID, then call the directory with that
 * GUID. Each of these returns a response with Result Success, Fail (with a mapped FailReason) or
 * Error (with the exception), so callers get an outcome instead of an exception once request
 * validation passes. CurrentPermissionSetOn combines deny access rules and
 * allowedAttributesEffective into one single-line XML string.
 */
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Security.Principal;
using AldaNex.Enterprise.Utils;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace AldaNex.Enterprise.Services
{
    /// <summary>
    /// Every public operation follows the same shape: argument checks that throw, a name-resolution
    /// step whose directory exceptions become Error responses, the directory or logon call, and a
    /// classification step that maps Win32 or LDAP error codes to a typed FailReason before falling
    /// back to Error.
    /// </summary>
    public class ActiveDirectoryAuthenticationService : IAuthenticationService
    {
        #region Fields

        /// <summary>
        /// One logger is shared by all instances; requests and responses are passed to it whole, so
        /// their ToString output decides what ends up in the log.
        /// </summary>
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ActiveDirectoryAuthenticationService));

        public static volatile object _syncMe = new object();
        /// <summary>
        /// All directory reads, lookups and writes go through this connection wrapper; it is also
        /// the source of the default naming context used in logs and in BaseDNMatch.
        /// </summary>
        protected readonly DirectoryService _directory;
        /// <summary>
        /// Used as the domain part of the NTAccount built for the logon in ValidateCredentials, so
        /// it must be the NetBIOS name of the domain holding the resolved accounts.
        /// </summary>
        protected readonly string _domainNetBiosName;
        /// <summary>
        /// In the shown code this flag is only stored and written to the log in
        /// ValidateCredentials.
        /// </summary>
        protected readonly bool _IsLocalForest;
        #endregion

        #region Constructors

        #region ActiveDirectoryAuthenticationService()
        /// <summary>
        /// A null directory or a null or empty NetBIOS name is rejected here, so every method below
        /// can use both fields without checks.
        /// </summary>
        public ActiveDirectoryAuthenticationService(DirectoryService directory, string domainNetBiosName, bool IsLocalForest)
        {
            if (directory == null) throw new ArgumentNullException("directory");
            if (string.IsNullOrEmpty(domainNetBiosName)) throw new ArgumentNullException("domainNetBiosName");
            _directory = directory;
            _domainNetBiosName = domainNetBiosName;
            _IsLocalForest = IsLocalForest;
        }
        #endregion

        #endregion

        #region Methods

        #region ResolveToWindowsUserName()
        /// <summary>
        /// Only Email, Unknown, UserPrincipalName and DistinguishedName names are looked up in the directory. Any
        /// other format is returned unchanged, and resultEntry then stays null.
        /// </summary>
        protected string ResolveToWindowsUserName(string userName, UserAccountNameFormat format, out SearchResultEntry resultEntry)
        {
            // The out value starts as null, so for formats that skip the lookup the caller always
            // receives null rather than an unassigned entry.
            resultEntry = null;
            // The input is the default result: when no lookup runs, or the lookup is abandoned on
            // a connection error, the caller gets the name exactly as supplied.
            string resolvedNameValue = userName;
            _logger.DebugFormat("Resolving [{0}] [{1}] with [{2}] ", format.ToString().ToLowerInvariant(), userName, _directory.GetNamingContextDN(NamingContext.Default));
            //because our native windows authentication mechanism fails on UPN we'll resolve a UPN to SAM first
            if ((format == UserAccountNameFormat.Email) || (format == UserAccountNameFormat.Unknown) || (format == UserAccountNameFormat.UserPrincipalName) || (format == UserAccountNameFormat.DistidistinguishedName))
            {
                // Only these four formats trigger a lookup; a name already given as a
                // SamAccountName, for example "user1", goes straight back with no directory call.
                _logger.DebugFormat("Resolving {0} [{1}] with [{2}]to either a SamAccountName or UserPrincipalName identifier...", format.ToString().ToLowerInvariant(), userName, _directory.GetNamingContextDN(NamingContext.Default));
                try
                {
                    // The request format is mapped to an identifier type and converted to a
                    // sAMAccountName; the matching entry is handed back through resultEntry. A
                    // not-found result is what makes ValidateCredentials report
                    // UnableToResolveUserName when the value comes back empty.
                    resolvedNameValue = _directory.ConvertUserAccountIdentifier(
                                        userName,
                                        format.ToUserAccountIdType(),
                                        UserAccountIdentifierType.SamAccountName, out resultEntry);
                }
                catch (InvalidConnectionStateException)
                {
                }
                // After an InvalidConnectionStateException the value logged and returned is still
                // the original input, so the logon is attempted with the unresolved name; other
                // exceptions leave this method and reach the caller's DirectoryException handler.
                _logger.DebugFormat("Resolved {0} to [{1}]", userName, resolvedNameValue);
            }

            return resolvedNameValue;

        }
        #endregion

        /// <summary>
        /// Compares a base DN with the directory's default naming context, ignoring case and
        /// surrounding spaces; basedn must not be null. With a "dc=" component, everything from the
        /// first "dc=" is compared for equality, e.g. "OU=Staff,DC=corp,DC=example" becomes
        /// "dc=corp,dc=example" and matches a naming context "DC=corp,DC=example". Without one, the
        /// result is whether basedn ends with the naming context.
        /// </summary>
        public bool BaseDNMatch(string basedn)
        {
            // Lowercasing first means "DC=", "Dc=" and "dc=" are all found by the Contains check
            // below.
            string norm = basedn.ToLower().Trim();

            if (norm.Contains("dc="))
            {
                norm = norm.Substring(norm.IndexOf("dc="));
                return _directory.GetNamingContextDN(NamingContext.Default).Trim().ToLower().Equals(norm);
            }
            else
            {
                // This branch is reached only when basedn has no "dc=" component in any case.
                return basedn.Trim().ToUpper().EndsWith(_directory.GetNamingContextDN(NamingContext.Default).Trim().ToUpper());
            }
        }

        #region ResolveToObjectGuid()
        /// <summary>
        /// Returns null when the name cannot be turned into an objectGUID; callers treat null as
        /// UnableToResolveUserName rather than as an error.
        /// </summary>
        private Guid? ResolveToObjectGuid(string userName, UserAccountNameFormat format)
        {
            // An ObjectGuid name is parsed locally and never sent to the directory.
            if (format == UserAccountNameFormat.ObjectGuid)
            {
                // The textual GUID form is tried before base64 so a string such as "6f1c…-…" is
                // not misread as base64 bytes.
                if (userName.IsGuid())
                {
                    return new Guid(userName);
                }
                try
                {
                    // Otherwise the name is treated as the base64 form of the 16 GUID bytes; text
                    // that is not valid base64 yields null instead of an exception.
                    return new Guid(Convert.FromBase64String(userName));
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            // From here on the name is looked up in the directory, and its DirectoryException or
            // InvalidConnectionStateException propagate to the calling operation.
            _logger.DebugFormat("Resolving {0} [{1}] to objectGUID...", format, userName);
            string objectGuidValue = null;
            // Only Email, SamAccountName, UserPrincipalName and DistinguishedName are converted;
            // any other format, including Unknown, leaves the value null and the method returns
            // null. ResolveToWindowsUserName does look up Unknown, so the two resolution paths
            // accept different formats.
            switch (format)
            {
                case UserAccountNameFormat.Email:
                    objectGuidValue = _directory.ConvertUserAccountIdentifier(
                                          userName,
                                          UserAccountIdentifierType.Email,
                                          UserAccountIdentifierType.ObjectIdentifier);
                    break;

                case UserAccountNameFormat.SamAccountName:
                    objectGuidValue = _directory.ConvertUserAccountIdentifier(
                                          userName,
                                          UserAccountIdentifierType.SamAccountName,
                                          UserAccountIdentifierType.ObjectIdentifier);
                    break;

                case UserAccountNameFormat.UserPrincipalName:
                    objectGuidValue = _directory.ConvertUserAccountIdentifier(
                                          userName,
                                          UserAccountIdentifierType.UserPrincipalName,
                                          UserAccountIdentifierType.ObjectIdentifier);
                    break;

                case UserAccountNameFormat.DistidistinguishedName:
                    objectGuidValue = _directory.ConvertUserAccountIdentifier(
                                          userName,
                                          UserAccountIdentifierType.DistinguishedName,
                                          UserAccountIdentifierType.ObjectIdentifier);
                    break;
            }

            // A null or empty lookup result means the account was not found; a non-empty one is
            // parsed as the GUID string form.
            if (!string.IsNullOrEmpty(objectGuidValue))
            {
                _logger.DebugFormat("User [{0}] => objectGUID [{1}]", userName, objectGuidValue);
                return new Guid(objectGuidValue);
            }

            return default(Guid?);
        }
        #endregion

        /// <summary>
        /// Uses native Windows logon to validate user credentials
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public virtual AuthenticationResponse ValidateCredentials(AuthenticationRequest request)
        {
            // Missing arguments throw instead of returning a response, so callers must validate
            // before relying on the response contract.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrEmpty(request.UserName))
            {
                throw new InvalidRequestException<AuthenticationRequest>(SR.AuthenticationRequestMissingUserName);
            }

            if (string.IsNullOrEmpty(request.Password))
            {
                throw new InvalidRequestException<AuthenticationRequest>(SR.AuthenticationRequestMissingPassword);
            }
            _logger.InfoFormat("IsDomainLocalForst: [{0}] - {1}", _IsLocalForest, request.ToString());
            SearchResultEntry subject = null;
            string adUserName = null;

            // Resolution errors are reported as Error under the name the caller sent, since no
            // resolved name exists yet.
            try
            {
                //resolve to native user name first
                adUserName = ResolveToWindowsUserName(request.UserName, request.Format, out subject);
            }
            catch (DirectoryException de)
            {
                return new AuthenticationResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = de
                };
            }

            AuthenticationResponse ret = null;
            // An empty resolved name can only come from the directory conversion, because the
            // request name was already checked for being non-empty.
            if (string.IsNullOrEmpty(adUserName))
            {
                ret = new AuthenticationResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Fail,
                    FailReason = AuthenticationFailReason.UnableToResolveUserName
                };
            }
            else
            {
                _logger.DebugFormat("Going to check control flags for user [{0}]...[{1}] on [{2}]", adUserName, _domainNetBiosName, _directory.GetNamingContextDN(NamingContext.Default));
                _logger.InfoFormat("Going to create NTAccount for [{0}] - [{1}]", adUserName, _domainNetBiosName);
                NTAccount account = new NTAccount(_domainNetBiosName, adUserName);
                // A network-type logon through the WinNT50 provider checks the password without an
                // interactive session; the returned identity is disposed right away because only
                // the fact that logon succeeded is used. The success response carries the resolved
                // name, not the one in the request.
                try
                {

                    //https://msdn.microsoft.com/en-us/library/windows/desktop/aa378184(v=vs.85).aspx
                    using (WindowsIdentity id = NTAccountExtension.LogOnUser(account, request.Password, LogOnType.Network, LogOnProvider.WinNT50))
                    {
                        ret = new AuthenticationResponse
                        {
                            UserName = adUserName,
                            Result = SecurityOperationResult.Success,
                            FailReason = AuthenticationFailReason.None
                        };
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    //try to distill the result for the client
                    AuthenticationFailReason failCondition = AuthenticationFailReason.None;
                    // Known logon error codes (such as a bad password or disabled account) become
                    // a Fail with a typed reason; any unmapped Win32 error is returned as Error
                    // with the exception. Exceptions of other types are not caught here.
                    if (ex.TryGetAuthenticationFailReason(out failCondition))
                    {
                        ret = new AuthenticationResponse
                        {
                            UserName = adUserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = failCondition
                        };
                    } else {
                        ret = new AuthenticationResponse
                        {
                            UserName = adUserName,
                            Result = SecurityOperationResult.Error,
                            Error = ex
                        };
                    }

                }
            }      

            _logger.InfoFormat("*******************************************************", 0);
            // Every path that reaches here has assigned ret, so the log always records the outcome
            // of the logon attempt.
            _logger.Info(ret);

            return ret;
        }

        #region ChangePassword()
        /// <summary>
        /// Resolves the user to an objectGUID, then asks the directory to change the password using
        /// the current and the new password, which lets the directory enforce the caller's
        /// knowledge of the old one.
        /// </summary>
        public ChangePasswordResponse ChangePassword(ChangePasswordRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrEmpty(request.UserName))
            {
                throw new InvalidRequestException<ChangePasswordRequest>(SR.ChangePasswordRequestMissingUserName);
            }

            if (string.IsNullOrEmpty(request.CurrentPassword))
            {
                throw new InvalidRequestException<ChangePasswordRequest>(SR.ChangePasswordMissingCurrentPassword);
            }

            if (string.IsNullOrEmpty(request.NewPassword))
            {
                throw new InvalidRequestException<ChangePasswordRequest>(SR.ChangePasswordMissingNewPassword);
            }

            _logger.Info(request);
            Guid? dirObjectId = default(Guid?);

            try
            {
                // An ObjectGuid name is parsed without a directory call; any other format triggers
                // a lookup whose exceptions are handled below.
                dirObjectId = ResolveToObjectGuid(request.UserName, request.Format);
            }
            catch (InvalidConnectionStateException dse)
            {
                // Only the message of a connection failure is passed on, wrapped in a plain
                // Exception, whereas a DirectoryException is returned as-is.
                return new ChangePasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = new Exception(dse.Message)
                };
            }
            catch (DirectoryException de)
            {
                return new ChangePasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = de
                };
            }

            ChangePasswordResponse ret = null;
            // A null GUID means resolution found nothing, which is a Fail with
            // UnableToResolveUserName rather than an Error.
            if (dirObjectId.HasValue)
            {
                try
                {
                    _logger.DebugFormat("Changing password for user [{0}] with objectGUID [{1}]...", request.UserName, dirObjectId.Value);
                    // ToDN turns the GUID into a distinguished-name string that addresses the
                    // object by GUID, so the change targets the exact object found in resolution.
                    _directory.ChangePassword(dirObjectId.Value.ToDN(), request.CurrentPassword, request.NewPassword);

                    ret = new ChangePasswordResponse
                    {
                        UserName = request.UserName,
                        Result = SecurityOperationResult.Success
                    };
                }
                catch (InvalidConnectionStateException dse)
                {
                    // This path returns directly, so the final log of the response is not written
                    // for a connection failure.
                    return new ChangePasswordResponse
                    {
                        UserName = request.UserName,
                        Result = SecurityOperationResult.Error,
                        Error = new Exception(dse.Message)
                    };
                }
                catch (DirectoryException ex)
                {
                    // Classification runs in a fixed order: a mapped Win32 code gives its specific
                    // reason, then an LDAP NoSuchObject result means the object disappeared after
                    // resolution, and anything else becomes an Error. ToWin32Exception may return
                    // null, which skips the first test.
                    System.ComponentModel.Win32Exception ntstatusEx = ex.ToWin32Exception();
                    ChangePasswordFailReason failCondition = ChangePasswordFailReason.None;
                    if ((ntstatusEx != null) && ntstatusEx.TryGetChangePasswordFailReason(out failCondition))
                    {
                        ret = new ChangePasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = failCondition
                        };
                    }                        
                    else if((ex is DirectoryOperationException) && (((DirectoryOperationException)ex).IsResult(ResultCode.NoSuchObject))) 
                    {
                        ret = new ChangePasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = ChangePasswordFailReason.UnableToResolveUserName
                        };
                    }
                    else
                    {
                        ret = new ChangePasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Error,
                            Error = ex
                        };
                    }
                }
            }
            else
            {
                ret = new ChangePasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Fail,
                    FailReason = ChangePasswordFailReason.UnableToResolveUserName
                };
            }

            _logger.Info(ret);

            return ret;
        }
        #endregion

        #region ResetPassword()
        /// <summary>
        /// Sets a new password without the current one, using the same resolve-then-call pattern as
        /// ChangePassword but with a reset on the directory side.
        /// </summary>
        public ResetPasswordResponse ResetPassword(ResetPasswordRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrEmpty(request.UserName))
            {
                throw new InvalidRequestException<ResetPasswordRequest>(SR.ResetPasswordRequestMissingUserName);
            }

            if (string.IsNullOrEmpty(request.NewPassword))
            {
                throw new InvalidRequestException<ResetPasswordRequest>(SR.ResetPasswordRequestMissingPassword);
            }

            _logger.Info(request);

            Guid? dirObjectId = default(Guid?);

            try
            {
                // Resolution uses the same rules as ChangePassword; an unsupported format returns
                // null and leads to UnableToResolveUserName below.
                dirObjectId = ResolveToObjectGuid(request.UserName, request.Format);
            }
            catch (InvalidConnectionStateException dse)
            {
                return new ResetPasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = dse
                };
            }
            catch (DirectoryException de)
            {
                return new ResetPasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = de
                };
            }

            ResetPasswordResponse ret = null;
            if (dirObjectId.HasValue)
            {
                try
                {
                    _logger.DebugFormat("Resetting password for user [{0}] with objectGUID [{1}]...", request.UserName, dirObjectId.Value);
                    // SetPassword receives only the new password, so the directory applies it as
                    // an administrative reset for the identity of the connection.
                    _directory.SetPassword(dirObjectId.Value.ToDN(), request.NewPassword);

                    ret = new ResetPasswordResponse
                    {
                        UserName = request.UserName,
                        Result = SecurityOperationResult.Success
                    };
                }
                catch (InvalidConnectionStateException ex)
                {
                    // A connection exception can wrap the DirectoryException that caused it; when
                    // it does, the inner exception is classified exactly like the
                    // DirectoryException branch below.
                    if ((ex.OriginalException != null) && (ex.OriginalException is DirectoryException))
                    {
                        try
                        {
                            System.ComponentModel.Win32Exception win32Ex = (ex.OriginalException as DirectoryException).ToWin32Exception();
                            ResetPasswordFailReason failCondition = ResetPasswordFailReason.None;
                            // A mapped Win32 code, for example a password that fails policy,
                            // yields a Fail with that reason and falls through to the final log.
                            if ((win32Ex != null) && win32Ex.TryGetResetPasswordFailReason(out failCondition))
                            {
                                ret = new ResetPasswordResponse
                                {
                                    UserName = request.UserName,
                                    Result = SecurityOperationResult.Fail,
                                    FailReason = failCondition
                                };
                            }
                            else if ((ex.OriginalException != null) && (ex.OriginalException is DirectoryOperationException) && ((DirectoryOperationException)ex.OriginalException).IsResult(ResultCode.NoSuchObject))
                            {
                                ret = new ResetPasswordResponse
                                {
                                    UserName = request.UserName,
                                    Result = SecurityOperationResult.Fail,
                                    FailReason = ResetPasswordFailReason.UnableToResolveUserName
                                };
                            }
                            else
                            {
                                // Unclassified inner errors return the outer connection exception
                                // as Error; the finally block still runs first, so the returned
                                // exception has OriginalException already cleared.
                                return new ResetPasswordResponse
                                {
                                    UserName = request.UserName,
                                    Result = SecurityOperationResult.Error,
                                    Error = ex
                                };
                            }
                        }
                        catch
                        {
                            // Any failure while classifying the inner exception is swallowed and
                            // reported as the outer connection exception, so classification never
                            // replaces the reset outcome with a new exception.
                            return new ResetPasswordResponse
                            {
                                UserName = request.UserName,
                                Result = SecurityOperationResult.Error,
                                Error = ex
                            };
                        }
                        finally
                        {
                            //clear the inner exception away to avoid calling a non-existing resource over the network
                            if (ex.OriginalException != null)
                            {
                                ex.OriginalException = null;
                            }
                        }
                    }
                    else
                    {
                        // A connection exception without an inner DirectoryException cannot be
                        // classified and is returned as Error.
                        return new ResetPasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Error,
                            Error = ex
                        };
                    }
                }
                catch (DirectoryException ex)
                {
                    // Same three-step classification as in ChangePassword: mapped Win32 code, then
                    // LDAP NoSuchObject, then Error.
                    System.ComponentModel.Win32Exception ntstatusEx = ex.ToWin32Exception();
                    ResetPasswordFailReason failCondition = ResetPasswordFailReason.None;
                    if ((ntstatusEx != null) && ntstatusEx.TryGetResetPasswordFailReason(out failCondition))
                    {
                        ret = new ResetPasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = failCondition
                        };
                    }
                    else if((ex is DirectoryOperationException) && (((DirectoryOperationException)ex).IsResult(ResultCode.NoSuchObject))) 
                    {
                        ret = new ResetPasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = ResetPasswordFailReason.UnableToResolveUserName
                        };
                    }
                    else
                    {
                        ret = new ResetPasswordResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Error,
                            Error = ex
                        };
                    }
                }
            }
            else
            {
                ret = new ResetPasswordResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Fail,
                    FailReason = ResetPasswordFailReason.UnableToResolveUserName
                };
            }

            _logger.Info(ret);

            return ret;
        }
        #endregion

        #region SetUserAccountStatus()
        /// <summary>
        /// Sets an account's status after resolving it to an objectGUID; unlike the password
        /// operations, the directory call takes the GUID itself rather than a DN.
        /// </summary>
        public UserAccountStatusResponse SetUserAccountStatus(UserAccountStatusRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrEmpty(request.UserName))
            {
                throw new InvalidRequestException<UserAccountStatusRequest>(SR.SetUserAccountStatusRequestMissingUserName);
            }

            // Unknown and Locked are rejected, so only the remaining statuses can be applied;
            // locking is not something this method can set.
            if ((request.Status == UserAccountStatus.Unknown) || (request.Status == UserAccountStatus.Locked))
            {
                throw new InvalidRequestException<UserAccountStatusRequest>(String.Format(SR.SetUserAccountStatusRequestInvalidStatusValue, request.Status));
            }

            _logger.Info(request);

            Guid? dirObjectId = default(Guid?);

            try
            {
                dirObjectId = ResolveToObjectGuid(request.UserName, request.Format);
            }
            catch (InvalidConnectionStateException dse)
            {
                return new UserAccountStatusResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = dse
                };
            }
            catch (DirectoryException de)
            {
                return new UserAccountStatusResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Error,
                    Error = de
                };
            }

            UserAccountStatusResponse ret = null;
            if (dirObjectId.HasValue)
            {
                try
                {
                    _logger.DebugFormat("Setting account status for user [{0}] with objectGUID [{1}] to [{2}]...", request.UserName, dirObjectId.Value, request.Status);
                    // The status value from the request is passed unchanged to the directory,
                    // which decides which account flags to write.
                    _directory.SetUserAccountStatus(dirObjectId.Value, request.Status);

                    ret = new UserAccountStatusResponse
                    {
                        UserName = request.UserName,
                        Result = SecurityOperationResult.Success
                    };
                }
                catch (InvalidConnectionStateException dse)
                {
                    return new UserAccountStatusResponse
                    {
                        UserName = request.UserName,
                        Result = SecurityOperationResult.Error,
                        Error = dse
                    };
                }
                catch (DirectoryException de)
                {
                    // Classification adds a fourth case to the usual order: after a mapped Win32
                    // code and NoSuchObject, the exception message is searched for the exact,
                    // case-sensitive text "Password never expires".
                    System.ComponentModel.Win32Exception ntstatusEx = de.ToWin32Exception();
                    UserAccountStatusFailReason failCondition = UserAccountStatusFailReason.None;
                    if ((ntstatusEx != null) && ntstatusEx.TryUserAccountStatusFailReason(out failCondition))
                    {
                        ret = new UserAccountStatusResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = failCondition
                        };
                    }
                    else if ((de is DirectoryOperationException) && (((DirectoryOperationException)de).IsResult(ResultCode.NoSuchObject)))
                    {
                        ret = new UserAccountStatusResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = UserAccountStatusFailReason.UnableToResolveUserName
                        };
                    }
                    
                    else if (de.Message.Contains(@"Password never expires")) {
                        // This Fail response carries both a reason and the exception, unlike the
                        // other Fail responses in this class.
                        ret = new UserAccountStatusResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Fail,
                            FailReason = UserAccountStatusFailReason.PasswordDoesNotExpire,
                            Error = de
                        };
                    }
                    else
                    {
                        ret = new UserAccountStatusResponse
                        {
                            UserName = request.UserName,
                            Result = SecurityOperationResult.Error,
                            Error = de
                        };
                    }
                }
            }
            else
            {
                ret = new UserAccountStatusResponse
                {
                    UserName = request.UserName,
                    Result = SecurityOperationResult.Fail,
                    FailReason = UserAccountStatusFailReason.UnableToResolveUserName
                };
            }

            _logger.Info(ret);

            return ret;
        }
        #endregion


        #region FromEntryFlags()

        /// <summary>
        /// Builds a Fail response from the account flags of a directory entry, checking in priority
        /// order: disabled, then locked out, then expired password; if none is set the reason is
        /// InvalidCredentials. For example an entry that is both disabled and locked out is
        /// reported only as AccountDisabled.
        /// </summary>
        protected AuthenticationResponse FromEntryFlags(SearchResultEntry resultEntry, string userName)
        {
            // The entry is parsed against the current local time, which is what the locked-out and
            // password-expired flags are evaluated at.
            DirectoryUserAccount userAccount = DirectoryUserAccount
                                                .Parse(resultEntry, 
                                                       DateTime.Now,
                                                       "authservice",
                                                       null);

            _logger.InfoFormat("Control flags state: {0}\tIsDisabled:{1}\tIsLockedOut:{2}\tExpired:{3}", userAccount.ControlFlags, userAccount.IsDisabled, userAccount.IsLockedOut, userAccount.IsPasswordExpired);
            if (userAccount.IsDisabled.Value == true)
            {
                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.AccountDisabled,
                    Result = SecurityOperationResult.Fail,
                    UserName = userName
                };
            }
            else if (userAccount.IsLockedOut.Value == true)
            {
                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.AccountLockedOut,
                    Result = SecurityOperationResult.Fail,
                    UserName = userName
                };
            }
            else if (userAccount.IsPasswordExpired.Value == true)
            {
                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.PasswordMustChange,
                    Result = SecurityOperationResult.Fail,
                    UserName = userName
                };
            }

            return new AuthenticationResponse()
            {
                FailReason = AuthenticationFailReason.InvalidCredentials,
                Result = SecurityOperationResult.Fail,
                UserName = userName
            };
        }
        #endregion

        #region CurrentPermissionSetOn()
        /// <summary>
        /// Returns either the XML of the collected results or an exception message, so callers must
        /// tell the two apart by content.
        /// </summary>
        public string CurrentPermissionSetOn(string target)
        {
            StringBuilder allattributes = new StringBuilder();

            AccessControlResult ret = new AccessControlResult();

            try
            {
                // Deny rules are gathered before effective attributes; both helpers catch their
                // own exceptions and add "Error" entries, so the XML can contain partial results
                // plus errors.
                GetDenyPerms(target, ret);
                GetEffectiveAttributes(target, ret);
                // Newlines and tabs are removed so the whole XML document comes back as one line.
                return Serialization.SerializeToXml(ret, string.Empty).Replace(Environment.NewLine,"").Replace("\t","");
            }
            catch (InvalidConnectionStateException dse)
            {
                return dse.Message;
            }
            catch (Exception ex)
            {
                _logger.Error(@"CurrentPermissionSetOn", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Adds the sorted, comma-joined list of attributes the bound identity may write on the
        /// target, or an "Error" entry when the list cannot be read.
        /// </summary>
        private void GetEffectiveAttributes(string target, AccessControlResult ret)
        {
            
            try
            {
                _logger.Debug(string.Format("CurrentPermissionSetOn [{0}]\t [START]", target));
                // allowedAttributesEffective is a constructed attribute computed by Active
                // Directory for the requesting identity, so it must be asked for by name; it is
                // the only attribute requested.
                SearchResultEntry permissionEntry = _directory.SearchForOne(target, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Subtree, new string[] { @"allowedAttributesEffective" });
                _logger.Debug(string.Format("CurrentPermissionSetOn - result for allowedAttributesEffective is null [{0}]", permissionEntry==null));
                // If permissionEntry is null this call's behaviour decides the outcome. Any exception it
                // throws is caught below and recorded as "Error way2".
                Dictionary<string, HashSet<string>> attribs = permissionEntry.ToAttributeValueDictionary();
                _logger.Debug(string.Format("CurrentPermissionSetOn converted to dic [{0}]", attribs == null));
                List<string> toSort = new List<string>();

                // A missing attribute is recorded as an environment error naming the target,
                // domain and server, rather than as an empty list.
                if (attribs == null || attribs.Count < 1 || !attribs.ContainsKey("allowedAttributesEffective"))
                {
                    ret.Add("Error", string.Format("Environment issue: allowedAttributesEffective for [{0}]  was not returned from [{1}|{2}]", target, _directory.Connection.DomainName, _directory.Connection.ToUriAuthority()));
                }
                else
                {
                    toSort.AddRange(attribs["allowedAttributesEffective"]);
                    _logger.Debug(string.Format("CurrentPermissionSetOn attribs to list [{0}]", toSort.Count));
                    toSort.Sort();
                    _logger.Debug(string.Format("CurrentPermissionSetOn sorted", target));
                    // Values are joined after sorting, e.g. {"sn","cn","mail"} becomes
                    // "cn,mail,sn". An empty value set makes Aggregate throw, which the handler
                    // below records as "Error way2".
                    ret.Add("allowedAttributesEffective", toSort.Aggregate((x, y) => x = x + "," + y));
                }
            }
            catch (InvalidConnectionStateException dse)
            {
                ret.Add("Error", dse.Message);
            }
            catch (Exception ex)
            {
                ret.Add("Error", string.Format("Error way2: [{0}]", ex.Message));
            }
        }

        /// <summary>
        /// Adds one "Deny" entry for each deny access rule on the target that applies to the
        /// Windows identity running this code.
        /// </summary>
        private void GetDenyPerms(string target, AccessControlResult ret)
        {
            // The current Windows identity is the account of the running process or impersonated
            // thread, which need not be the identity used for the directory connection.
            WindowsIdentity curUser = WindowsIdentity.GetCurrent();

            try
            {
                using (DirectoryEntry localEntry = _directory.Connection.GetDirectoryEntry(target))
                {
                    // Refreshing the cache loads the object's properties, including the security
                    // descriptor read by ObjectSecurity.
                    localEntry.RefreshCache();
                    // Both explicit and inherited rules are returned, with their identities
                    // expressed as NTAccount names so CurrentInRole can test them by name.
                    AuthorizationRuleCollection rules = localEntry.ObjectSecurity.GetAccessRules(true, true,
                                                                typeof(NTAccount));

                    foreach (object rule in rules)
                    {
                        if (rule is ActiveDirectoryAccessRule)
                        {
                            ActiveDirectoryAccessRule accessRule = (rule as ActiveDirectoryAccessRule);

                            if ((accessRule.AccessControlType == AccessControlType.Deny) && CurrentInRole(curUser, accessRule))
                            { 
                                // The rule's object-type GUID is reported by its schema name when
                                // SchemaStore knows it, otherwise as the GUID text without braces.
                                ret.Add(@"Deny", ((SchemaStore.HasKey(accessRule.ObjectType.ToString()) ?? accessRule.ObjectType.ToString().Replace("{", "").Replace("}", ""))));
                            }
                        }
                    }
                    localEntry.Close();
                }
            }
            catch (InvalidConnectionStateException dse)
            {
                ret.Add("Error", dse.Message);
            }
            catch (Exception ex)
            {
                ret.Add("Error", string.Format("Error way1: [{0}]", ex.Message));
            }
        }

        /// <summary>
        /// Only rules whose identity is an NTAccount are tested; any other identity type counts as
        /// not applying. The test asks WindowsPrincipal.IsInRole with the account's DOMAIN\name
        /// value.
        /// </summary>
        private bool CurrentInRole(WindowsIdentity cur, ActiveDirectoryAccessRule accessRule)
        {
            return (accessRule.IdentityReference as NTAccount) != null ? new WindowsPrincipal(cur).IsInRole((accessRule.IdentityReference as NTAccount).Value) : false;
        }
        #endregion

        #endregion
    }

}
