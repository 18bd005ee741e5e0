/*
 * Handles "pwdchange_req" for requests whose dn the authentication service matches against its
 * base DN. It requires a current password, a new password, and either a DN or a user name. It
 * first asks the service to change the password by DN. Only if that fails with UserNotFound does
 * it retry with the user name in its attribute format. The service outcome becomes the reply's
 * result, with a reason code on failure or exception. Errors are also published as connector
 * events and written to the command handler health report.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Handlers
{
    [HandlerCategory(typeof(IAuthenticationService))]
    public class PasswordChangeCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PasswordChangeCommandHandler));
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;
        private readonly IConnectorEventService _eventService;
        private readonly IAuthenticationService _authnService;

        public PasswordChangeCommandHandler(IConnectorEventService eventService, IAuthenticationService authnService)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (authnService == null) { throw new ArgumentNullException("authnService"); }

            _eventService = eventService;
            _authnService = authnService;
        }

        /// <summary>
        /// Overrides the base null check: the request needs a non-empty dn that BaseDNMatch
        /// accepts, otherwise this handler declines it.
        /// </summary>
        protected override bool CanHandle(CommandMessage request)
        {
            return !string.IsNullOrEmpty(request.ReadLine("dn"))
                && _authnService.BaseDNMatch(request.ReadLine("dn"));
        }

        public override string CommandName
        {
            get { return @"pwdchange_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            // A null request gives a null reply rather than a Failed response.
            if (request == null) { return null; }
            var response = new CommandMessage();

            response.WriteLine("cmd", "pwdchange_rsp");
            response.WriteLine("id", request.ReadLine("id"));

            var userName = request.ReadLine("user");
            var currentPassword = request.ReadLine("pass");
            var newPassword = request.ReadLine("newpass");
            var nameFormat = request.ReadLine("attr");
            var externalId = request.ReadLine("external_id");
            var userDN = request.ReadLine("dn");

            UserAccountNameFormat format;
            // The return value is ignored. A missing or unknown attr leaves format at Email, and
            // that format is used only by the user-name retry.
            TryGetUserNameFormat(nameFormat, out format);

            // Example: an empty dn with user "alice" plus both passwords passes. An empty dn and
            // empty user, or an empty pass or newpass, returns Failed with InvalidRequest before
            // the service is called.
            if ((string.IsNullOrEmpty(userDN) && string.IsNullOrEmpty(userName))
                || string.IsNullOrEmpty(currentPassword)
                || string.IsNullOrEmpty(newPassword))
            {
                response.WriteResult(CommandMessageResult.Failed);
                response.WriteReasonCode((int)CommandMessageReasonCode.InvalidRequest);
                return response;
            }

            // Both requests are built up front. The user-name request is sent only on the fallback
            // path below.
            var userNameRequest = new ChangePasswordRequest
            {
                UserName = userName,
                Format = format,
                CurrentPassword = currentPassword,
                NewPassword = newPassword
            };
            var userDnRequest = new ChangePasswordRequest
            {
                UserName = userDN,
                Format = UserAccountNameFormat.DistinguishedName,
                CurrentPassword = currentPassword,
                NewPassword = newPassword
            };

            try
            {
                // The DN attempt always runs first. A non-success result with any fail reason
                // other than UserNotFound is returned as it is, without a retry.
                var result = _authnService.ChangePassword(userDnRequest);
                if (result.Result != SecurityOperationResult.Success && result.FailReason == ChangePasswordFailReason.UserNotFound)
                {
                    var userDNChangePassFailAttempt = "Using DN Failed attempting with authentication attribute: " + result;
                    _logger.Warn(userDNChangePassFailAttempt);
                    _commandHandlerHealth.ReportWarning(userDNChangePassFailAttempt, userDN, externalId);
                    // retry with the user name in its authentication attribute format
                    result = _authnService.ChangePassword(userNameRequest);
                }

                // The result written is from the last attempt that ran, so a failed fallback
                // replaces the DN attempt's outcome.
                response.WriteResult(result.Result);
                if (result.Result == SecurityOperationResult.Failure)
                {
                    // The fail reason's enum value is sent as the numeric reason code.
                    response.WriteReasonCode((int)result.FailReason);
                }
                else if (result.Result == SecurityOperationResult.Exception)
                {
                    // For Exception results, the returned error is mapped to a reason code before
                    // the null check below.
                    response.WriteReasonCode((int)SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(result.Error));
                    if (result.Error != null)
                    {
                        // When the service returned an error, it goes out as a Notification event.
                        // Without an error it is published as an Exception event. Both cases are
                        // recorded against the DN and external id.
                        _eventService.Publish(ConnectorEventType.Notification,
                            string.Format("Unable to change the password for user [{0}] due to error '{1}'", userDN, result.Error.Message));
                        var changePasswordError = string.Format("Unable to change password for user due to error '{0}'", result.Error.Message);
                        _commandHandlerHealth.ReportError(changePasswordError, userDN, externalId);
                    }
                    else
                    {
                        _eventService.Publish(ConnectorEventType.Exception,
                            string.Format("Unable to change the password for user [{0}] due to an internal error", userDN));
                        var changePasswordError = "Unable to change password for user due to an internal error";
                        _commandHandlerHealth.ReportError(changePasswordError, userDN, externalId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown by the service rather than returned in its result. The
                // reply still gets an Exception result and a reason code derived from the thrown
                // exception.
                _eventService.Publish(ConnectorEventType.Exception,
                    string.Format("Unable to change the password for user [{0}] due to internal error '{1}'", userDN, ex.Message));
                var changePasswordError = string.Format("Unable to change password for user due to internal error '{0}'", ex.Message);
                _commandHandlerHealth.ReportError(changePasswordError, userDN, externalId);
                response.WriteResult(SecurityOperationResult.Exception);
                response.WriteReasonCode((int)SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(ex));
            }

            return response;
        }
    }
}
