/*
 * Checks a user's password by binding to that user's own directory object with the supplied
 * credentials, and turns a failed bind into a specific failure reason. ValidateCredentials
 * resolves the name and distinguished name through the base class, and DirectoryEntry_Method_1
 * then attempts the bind. On a DirectoryServicesCOMException, the extended message goes to
 * FromErrorString, which pulls out the hex code after "data" and maps it through LDAPErrors or,
 * failing that, through LogonError. When no code can be mapped the result is UnParsed, and
 * ValidateCredentials then answers from the search entry through FromEntryFlags instead.
 * Exceptions from resolving or binding come back as Error responses rather than propagating.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Security.Principal;
using UserPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal;

namespace AldaNex.Enterprise.Services
{
    /// <summary>
    /// This update to the validate credentials code is a redundancy to support a broader
    /// range of AD configurations.
    /// 
    /// The code here will attempt to authenticate via a 'DirectoryEntry' object and if it fails
    /// it will interogate the error and return failure reasons that are of higher fidelity than
    /// what other methods output in the same circumstance.
    /// </summary>
    public class ActiveDirectoryAuthenticationService_DirectoryEntry
        : ActiveDirectoryAuthenticationService
    {
        /// <summary>
        /// Passes false for the local-forest flag to the base, whatever the caller's setup.
        /// ActiveDirectoryAuthenticationService_NativeLogon constructs a new instance of this class
        /// each time it falls back to it.
        /// </summary>
        public ActiveDirectoryAuthenticationService_DirectoryEntry
            (
            DirectoryService directory,
            string domainNetBiosName
            )
            : base(directory, domainNetBiosName, IsLocalForest :false)
        {
            _logger.InfoFormat("Created: {0}", typeof(ActiveDirectoryAuthenticationService_DirectoryEntry).Name);
        }

        #region Public methods

        /// <summary>
        /// Proceeds only when the base class resolves the request's name to a Windows user name and
        /// also yields a search entry with a non-empty distinguished name, because the bind below
        /// targets that exact object. If any of these is missing, the result is
        /// UnableToResolveUserName, reported with the name as the caller supplied it.
        /// </summary>
        public override AuthenticationResponse ValidateCredentials(AuthenticationRequest request)
        {
            try
            {
                SearchResultEntry entry = null;
                string resolvedUserName = this.ResolveToWindowsUserName(request.UserName, request.Format, out entry);
                if (string.IsNullOrEmpty(resolvedUserName) == false
                    && entry != null
                    && string.IsNullOrEmpty(entry.DistinguishedName) == false)
                {
                    // The resolved name, not request.UserName, is the credential user; the
                    // distinguished name only selects which object to bind to.
                    var response = DirectoryEntry_Method_1(resolvedUserName, request.Password, entry.DistinguishedName);
                    // UnParsed means the bind failed but its error text held no recognised code,
                    // so the answer comes from the entry's own data via FromEntryFlags. Success,
                    // mapped failures and Error responses from the bind are returned unchanged.
                    if (response.FailReason == AuthenticationFailReason.UnParsed)
                    {
                        return this.FromEntryFlags(entry, request.UserName);
                    }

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
                // Result Error with FailReason None marks the outcome as unknown rather than as a
                // rejected login; the exception travels in Error.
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
        /// Returns Success only if binding to distName with the supplied credentials raises
        /// nothing. Directory errors are mapped to specific reasons through FromErrorString. Other
        /// COM or general exceptions become Error responses carrying the exception with FailReason
        /// None. Every response carries the Username argument as its UserName.
        /// </summary>
        protected AuthenticationResponse DirectoryEntry_Method_1(string Username, string Password, string distName)
        {
            try
            {
                using (DirectoryEntry deUser =
                    this._directory.Connection.GetDirectoryEntry(distName, Username, Password))
                {
                    // DirectoryEntry binds lazily, so RefreshCache is the step that actually
                    // presents the credentials; without it, a wrong password would not raise
                    // anything inside this method.
                    deUser.RefreshCache();

                    _logger.InfoFormat("NativeObject: " + deUser.NativeObject.ToString());

                    deUser.Close();
                }

                // Reached only when neither the bind nor the NativeObject read threw.
                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.None,
                    Result = SecurityOperationResult.Success,
                    UserName = Username
                };
            }
            catch (DirectoryServicesCOMException COMex)
            {
                // This catch must precede the COMException one, because
                // DirectoryServicesCOMException derives from COMException. Its
                // ExtendedErrorMessage is the text FromErrorString searches for a numeric code.
                try
                {
                    _logger.InfoFormat("ExtendedError: {0}", COMex.ExtendedError);
                    _logger.InfoFormat("ExtendedErrorMessage: {0}", COMex.ExtendedErrorMessage);
                    _logger.InfoFormat("ErrorCode: {0}", COMex.ErrorCode);

                    AuthenticationResponse resp = FromErrorString(COMex.ExtendedErrorMessage);
                    // FromErrorString never sets UserName, so it is filled in here.
                    resp.UserName = Username;
                    return resp;
                }
                catch (Exception ex)
                {
                    // Reached only if logging or parsing itself throws. The new exception is
                    // attached, not the original directory error.
                    return new AuthenticationResponse()
                    {
                        Error = ex,
                        Result = SecurityOperationResult.Error,
                        FailReason = AuthenticationFailReason.None,
                        UserName = Username
                    };
                }
            }
            catch (COMException COMex)
            {
                // A plain COMException has no extended message to parse, so it is only logged and
                // reported as Error.
                _logger.InfoFormat("COM Exception:");
                _logger.InfoFormat("coex.Data: {0}", COMex.Data);
                _logger.InfoFormat("coex.ErrorCode: {0}", COMex.ErrorCode);
                _logger.InfoFormat("coex.GetBaseException: {0}", COMex.GetBaseException() == null);
                _logger.InfoFormat("coex.InnerException == null: {0}", COMex.InnerException == null);

                if (COMex.GetBaseException() != null)
                {
                    _logger.InfoFormat("\t Data: {0} ", COMex.GetBaseException().Data);
                    _logger.InfoFormat("\t InnerException  == null: {0} ", COMex.GetBaseException().InnerException == null);
                    _logger.InfoFormat("\t Message: {0} ", COMex.GetBaseException().Message);
                    _logger.InfoFormat("\t GetBaseException() == null: {0} ", COMex.GetBaseException().GetBaseException() == null);
                }

                _logger.InfoFormat("coex.Message: {0}", COMex.Message);

                return new AuthenticationResponse()
                {
                    Error = COMex,
                    Result = SecurityOperationResult.Error,
                    FailReason = AuthenticationFailReason.None,
                    UserName = Username
                };
            }
            catch (Exception ex)
            {
                // Any other exception type is reported as Error without any attempt to parse it.
                _logger.InfoFormat("Other Ex type inside: " + ex.ToString());
                return new AuthenticationResponse()
                {
                    Error = ex,
                    Result = SecurityOperationResult.Error,
                    FailReason = AuthenticationFailReason.None,
                    UserName = Username
                };
            }
        }

        /// <summary>
        /// Codes as extracted from a bind error's extended message. Only the members named in the
        /// switch below get their own reason, so ERROR_ENTRY_EXISTS, like any unlisted value, ends
        /// as UnParsed.
        /// </summary>
        private enum LDAPErrors : int
        {
            ERROR_INVALID_PASSWORD = 0x56,
            ERROR_PASSWORD_RESTRICTION = 0x52D,
            ERROR_LOGON_FAILURE = 0x52E,
            ERROR_ACCOUNT_RESTRICTION = 0x52F,
            ERROR_INVALID_LOGON_HOURS = 0x530,
            ERROR_INVALID_WORKSTATION = 0x531,
            ERROR_PASSWORD_EXPIRED = 0x532,
            ERROR_ACCOUNT_DISABLED = 0x533,
            ERROR_ACCOUNT_EXPIRED = 0x701,
            ERROR_PASSWORD_MUST_CHANGE = 0x773,
            ERROR_ACCOUNT_LOCKED_OUT = 0x775,
            ERROR_ENTRY_EXISTS = 0x2071,
        }

        /// <summary>
        /// Second pattern: a comma, whitespace, "data", whitespace, then one to eight hex digits
        /// and a comma, with the digits in group 1. The eight-digit limit keeps the value within 32
        /// bits for Int32.Parse.
        /// </summary>
        private static readonly Regex _errorCodeRegex 
            = new Regex(",\\sdata\\s([0-9A-Fa-f]{1,8}),", 
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// First pattern: literal single spaces around "data", no leading comma needed, and any
        /// number of hex digits. The named group errCode is the only group, so it is also numbered
        /// 1, which is how it is read below.
        /// </summary>
        private static readonly Regex _errorCodeRegex2
            = new Regex(" data (?<errCode>[0-9A-Fa-f]+),",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Maps an extended bind-error message to a Fail response with UserName left unset. Null or
        /// empty input gives UnParsed. Example: text containing " data 52e," yields "52e", which is
        /// 0x52E, ERROR_LOGON_FAILURE, and therefore InvalidCredentials.
        /// </summary>
        private AuthenticationResponse FromErrorString(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return new AuthenticationResponse()
                {
                    FailReason = AuthenticationFailReason.UnParsed,
                    Result = SecurityOperationResult.Fail
                };
            }
            // Both patterns are matched up front, but only the second match feeds the first
            // attempt.
            var match = _errorCodeRegex.Match(msg);
            int val = 0;
            int ldapErrorCode = 0;
            Match dataCodeMatch = _errorCodeRegex2.Match(msg);
            try
            {
                // If the first pattern found nothing, group 1 is empty and this conversion throws,
                // as it also does for a value too large for Int32. The empty catch then moves on
                // to the second pattern. Every branch of the switch returns, so a code that
                // converts never reaches the second attempt, even when it is unknown.
                ldapErrorCode = Convert.ToInt32(dataCodeMatch.Groups[1].Value, 16);
                _logger.InfoFormat("LDAPErrors: [{0}]  --> {1}",dataCodeMatch.Groups[1].Value,(LDAPErrors)ldapErrorCode);
                // Casting any int to the enum succeeds; values without a case fall to default and
                // give UnParsed.
                switch ((LDAPErrors)ldapErrorCode)
                {
                    // Account and password restrictions are reported the same way.
                    case LDAPErrors.ERROR_ACCOUNT_RESTRICTION:
                    case LDAPErrors.ERROR_PASSWORD_RESTRICTION:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.AccountRestriction,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    case LDAPErrors.ERROR_INVALID_LOGON_HOURS:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.InvalidLogonHours,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    case LDAPErrors.ERROR_INVALID_WORKSTATION:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.InvalidWorkstation,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    // On this path, both an expired password and one that must be changed are
                    // reported as PasswordExpired. The LogonError path below keeps
                    // PasswordMustChange separate.
                    case LDAPErrors.ERROR_PASSWORD_EXPIRED:
                    case LDAPErrors.ERROR_PASSWORD_MUST_CHANGE:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.PasswordExpired,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    case LDAPErrors.ERROR_ACCOUNT_DISABLED:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.AccountDisabled,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    case LDAPErrors.ERROR_ACCOUNT_EXPIRED:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.AccountExpired,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    case LDAPErrors.ERROR_ACCOUNT_LOCKED_OUT:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.AccountLockedOut,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    // A bad password and a general logon failure both become InvalidCredentials.
                    case LDAPErrors.ERROR_INVALID_PASSWORD:
                    case LDAPErrors.ERROR_LOGON_FAILURE:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.InvalidCredentials,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                    default:
                        {
                            return new AuthenticationResponse()
                            {
                                FailReason = AuthenticationFailReason.UnParsed,
                                Result = SecurityOperationResult.Fail
                            };
                        }
                }
            }
            catch { }

            // Second attempt, reached only when the first conversion threw.
            try
            {
                // AllowHexSpecifier takes digits without a 0x prefix. Eight-digit values above
                // 7FFFFFFF wrap to negative numbers instead of overflowing, and an empty group
                // throws into the catch below.
                val = Int32.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                // Only values that LogonError defines are switched on; an undefined value skips
                // straight to the final UnParsed response.
                if (Enum.IsDefined(typeof(LogonError), val))
                {
                    LogonError le = (LogonError)val;
                    _logger.InfoFormat("hexparsed: " + le.ToString());
                    switch (le)
                    {
                        case LogonError.AccountRestriction:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.AccountRestriction,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.InvalidLogonHours:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.InvalidLogonHours,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.InvalidWorkstation:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.InvalidWorkstation,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.PasswordExpired:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.PasswordExpired,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.AccountDisabled:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.AccountDisabled,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.AccountExpired:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.AccountExpired,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.PasswordMustChange:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.PasswordMustChange,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.AccountLockedOut:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.AccountLockedOut,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        case LogonError.InvalidCredentials:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.InvalidCredentials,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                        // Defined LogonError values without a case of their own still end as
                        // UnParsed.
                        default:
                            {
                                return new AuthenticationResponse()
                                {
                                    FailReason = AuthenticationFailReason.UnParsed,
                                    Result = SecurityOperationResult.Fail
                                };
                            }
                    }
                }
            }
            catch{ }
            // Covers three cases: neither pattern matching, an undefined LogonError value, and any
            // parse exception in the second attempt.
            return new AuthenticationResponse() 
            {
                FailReason = AuthenticationFailReason.UnParsed,
                Result = SecurityOperationResult.Fail
            };
        }

        #endregion
    }
}
