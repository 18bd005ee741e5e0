/*
 * Handles "pwdreset_req" for requests whose dn the authentication service matches against its base
 * DN. It requires a new password and either a DN or a user name. The reset is tried by DN first,
 * then retried with the user name in its attribute format only after a UserNotFound failure. The
 * reply, pwdreset_rsp_2, carries the service result and a reason code for failures and returned
 * exceptions. A thrown exception produces a plain Failed result with no reason code.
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
    public class PasswordResetCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PasswordResetCommandHandler));
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;
        private readonly IConnectorEventService _eventService;
        private readonly IAuthenticationService _authnService;

        public PasswordResetCommandHandler(IConnectorEventService eventService, IAuthenticationService authnService)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (authnService == null) { throw new ArgumentNullException("authnService"); }

            _eventService = eventService;
            _authnService = authnService;
        }

        /// <summary>
        /// Declines requests without a dn or with a dn that BaseDNMatch rejects. It replaces the
        /// base null check rather than adding to it.
        /// </summary>
        protected override bool CanHandle(CommandMessage request)
        {
            return !string.IsNullOrEmpty(request.ReadLine("dn"))
                && _authnService.BaseDNMatch(request.ReadLine("dn"));
        }

        public override string CommandName
        {
            get { return @"pwdreset_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            // A null request gives a null reply, not a Failed response.
            if (request == null) { return null; }
            var response = new CommandMessage();

            response.WriteLine("cmd", "pwdreset_rsp_2");
            response.WriteLine("id", request.ReadLine("id"));

            var userName = request.ReadLine("user");
            var newPassword = request.ReadLine("pass");
            var nameFormat = request.ReadLine("attr");
            var externalId = request.ReadLine("external_id");
            UserAccountNameFormat format;
            // The return value is ignored. A missing or unknown attr falls back to Email, which
            // only the user-name request uses.
            TryGetUserNameFormat(nameFormat, out format);
            var userDN = request.ReadLine("dn");

            // No current password is needed for a reset. Example: dn "cn=a" with pass "x" passes.
            // An empty pass, or an empty dn together with an empty user, returns Failed with
            // InvalidRequest.
            if ((string.IsNullOrEmpty(userDN) && string.IsNullOrEmpty(userName))
                || string.IsNullOrEmpty(newPassword))
            {
                response.WriteResult(CommandMessageResult.Failed);
                response.WriteReasonCode((int)CommandMessageReasonCode.InvalidRequest);
                return response;
            }


            // Built before the try but sent only if the DN attempt reports UserNotFound.
            var userNameRequest = new ResetPasswordRequest
            {
                UserName = userName,
                Format = format,
                NewPassword = newPassword
            };
            var userDnRequest = new ResetPasswordRequest
            {
                UserName = userDN,
                Format = UserAccountNameFormat.DistinguishedName,
                NewPassword = newPassword
            };

            try
            {
                var result = _authnService.ResetPassword(userDnRequest);
                // Any other failure, or success, skips the retry and reports the DN attempt's
                // outcome.
                if (result.Result != SecurityOperationResult.Success && result.FailReason == ResetPasswordFailReason.UserNotFound)
                {
                    var userDNPasswordResetFailAttempt = string.Format("Using DN Failed attempting with authentication attribute: {0}", result);
                    _logger.WarnFormat(userDNPasswordResetFailAttempt);
                    _commandHandlerHealth.ReportWarning(userDNPasswordResetFailAttempt, userDN, externalId);
                    // retry with the user name in its authentication attribute format
                    result = _authnService.ResetPassword(userNameRequest);
                }

                // Written from whichever attempt ran last.
                response.WriteResult(result.Result);
                if (result.Result == SecurityOperationResult.Failure)
                {
                    response.WriteReasonCode((int)result.FailReason);
                }
                else if (result.Result == SecurityOperationResult.Exception)
                {
                    // Returned errors are mapped to a numeric reason code before the event and
                    // health handling below.
                    response.WriteReasonCode((int)SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(result.Error));
                    if (result.Error != null)
                    {
                        // A reset error that carries a message is published as VisibleException.
                        // Without an error, it is published as Exception. Both are recorded
                        // against the DN and external id.
                        _eventService.Publish(ConnectorEventType.VisibleException,
                            string.Format("Unable to reset password for user [{0}] due to error '{1}'", userDN, result.Error.Message));
                        var passwordResetError = string.Format("Unable to reset password for user due to error '{0}'", result.Error.Message);
                        _commandHandlerHealth.ReportError(passwordResetError, userDN, externalId);
                    }
                    else
                    {
                        _eventService.Publish(ConnectorEventType.Exception,
                            string.Format("Unable to reset password for user [{0}] due to an internal error", userDN));
                        var passwordResetError = "Unable to reset password for user due to an internal error";
                        _commandHandlerHealth.ReportError(passwordResetError, userDN, externalId);
                    }
                }
            }
            catch (Exception ex)
            {
                _eventService.Publish(ConnectorEventType.VisibleException,
                    string.Format("Unable to reset password for user [{0}] due to internal error '{1}'", userDN, ex.Message));
                var passwordResetError = string.Format("Unable to reset password for user due to internal error '{0}'", ex.Message);
                _commandHandlerHealth.ReportError(passwordResetError, userDN, externalId);
                // Unlike the returned-error path, a thrown exception writes Failed and no reason
                // code.
                response.WriteResult(CommandMessageResult.Failed);
            }

            return response;
        }
    }
}
