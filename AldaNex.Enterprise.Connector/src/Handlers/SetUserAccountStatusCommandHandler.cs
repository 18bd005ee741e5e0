/*
 * Handles "user_set_status_req" for requests whose dn the authentication service matches against
 * its base DN. It checks that the status is an integer defined in UserAccountStatus and that a
 * user name or external id is present. It then sends one status request keyed by the external id
 * when present, or by the user name otherwise. The reply's result and reason code follow the
 * service outcome. Errors are published as connector events and reported to command handler
 * health.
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
    public class SetUserAccountStatusCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SetUserAccountStatusCommandHandler));
        private static readonly AldaNex.Enterprise.Models.UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;
        private readonly IConnectorEventService _eventService;
        private readonly IAuthenticationService _authnService;

        public SetUserAccountStatusCommandHandler(IConnectorEventService eventService, IAuthenticationService authnService)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (authnService == null) { throw new ArgumentNullException("authnService"); }

            _eventService = eventService;
            _authnService = authnService;
        }

        /// <summary>
        /// The dn only selects this handler here. After that, Handle uses it only in health
        /// reports.
        /// </summary>
        protected override bool CanHandle(CommandMessage request)
        {
            return !string.IsNullOrEmpty(request.ReadLine("dn"))
                && _authnService.BaseDNMatch(request.ReadLine("dn"));
        }

        public override string CommandName
        {
            get { return @"user_set_status_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            // A null request gives a null reply.
            if (request == null) { return null; }
            var response = new CommandMessage();

            response.WriteLine("cmd", "user_set_status_rsp");
            response.WriteLine("id", request.ReadLine("id"));

            var userName = request.ReadLine("user");
            var externalId = request.ReadLine("external_id");
            var userStatusString = request.ReadLine("status");
            var userDN = request.ReadLine("dn");

            int userStatusVal;
            // The numeric status must be the value of a defined UserAccountStatus member. A
            // non-numeric string, or a number with no member, fails with InvalidRequest, as does a
            // request with neither user nor external_id.
            if ((string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(externalId))
                || string.IsNullOrEmpty(userStatusString)
                || !int.TryParse(userStatusString, out userStatusVal)
                || !Enum.IsDefined(typeof(UserAccountStatus), userStatusVal))
            {
                response.WriteResult(CommandMessageResult.Failed);
                response.WriteReasonCode((int)CommandMessageReasonCode.InvalidRequest);
                return response;
            }

            // The external id takes precedence. With external_id "x" and user "u", UserName is "x"
            // in ExternalId format. With only user "u", UserName is "u" in Email format. No attr
            // line is read.
            var request2 = new UserAccountStatusRequest
            {
                UserName = string.IsNullOrEmpty(externalId) ? userName : externalId,
                Format = string.IsNullOrEmpty(externalId) ? UserAccountNameFormat.Email : UserAccountNameFormat.ExternalId,
                Status = (UserAccountStatus)userStatusVal
            };

            try
            {
                var result = _authnService.SetUserAccountStatus(request2);

                // The service result is written as-is. A reason code is added only for Failure and
                // Exception.
                response.WriteResult(result.Result);
                if (result.Result == SecurityOperationResult.Failure)
                {
                    response.WriteReasonCode((int)result.FailReason);
                }
                else if (result.Result == SecurityOperationResult.Exception)
                {
                    response.WriteReasonCode((int)SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(result.Error));
                    if (result.Error != null)
                    {
                        // Messages name request2.UserName, which is the external id when one was
                        // supplied.
                        _eventService.Publish(ConnectorEventType.Notification,
                            string.Format("Unable to set account status for user [{0}] to [{1}] due to error '{2}'",
                                request2.UserName, request2.Status, result.Error.Message));
                        var setUserStatusError = string.Format("Unable to set account status for user due to error '{0}'", result.Error.Message);
                        _commandHandlerHealth.ReportError(setUserStatusError, userDN, externalId);
                    }
                    else
                    {
                        _eventService.Publish(ConnectorEventType.Exception,
                            string.Format("Unable to set account status for user [{0}] to [{1}] due to an internal error",
                                request2.UserName, request2.Status));
                        var setUserStatusError = "Unable to set account status for user due to an internal error";
                        _commandHandlerHealth.ReportError(setUserStatusError, userDN, externalId);
                    }
                }
            }
            catch (Exception ex)
            {
                // request2 is declared before the try, so the catch can name the user and the
                // target status.
                _eventService.Publish(ConnectorEventType.Exception,
                    string.Format("Unable to set account status for user [{0}] to [{1}] due to internal error '{2}'",
                        request2.UserName, request2.Status, ex.Message));
                var setUserStatusError = string.Format("Unable to set account status for user due to internal error '{0}'", ex.Message);
                _commandHandlerHealth.ReportError(setUserStatusError, userDN, externalId);
                // Thrown exceptions produce an Exception result and a reason code derived from the
                // exception itself.
                response.WriteResult(SecurityOperationResult.Exception);
                response.WriteReasonCode((int)SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(ex));
            }

            return response;
        }
    }
}
