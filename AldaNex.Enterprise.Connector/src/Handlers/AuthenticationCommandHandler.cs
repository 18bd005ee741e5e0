/*
 * Answers an authentication command by checking a user's password against the directory and
 * writing the outcome into an auth_rsp_2 reply that echoes the request id. CanHandle admits only
 * requests whose dn matches the authentication service's base DN. Handle first tries the DN itself
 * as the login name and, only if that fails with a DN search failure, retries with the user name
 * in the format named by attr. Problems are reported three ways: as a reason code in the reply, as
 * a published connector event and to the shared command-handler health record.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using Models;
    using Contracts;
    using Messages;

    public class AuthenticationCommandHandler : CommandHandler {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(AuthenticationCommandHandler));
        /// <summary>
        /// Static, so every instance reports into the same command-handler health record from the
        /// HealthReport singleton.
        /// </summary>
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;

        public const string COMMANDNAME = "auth_req";

        private readonly IConnectorEventService _eventService;
        private readonly Enterprise.Contracts.IAuthenticationService _authnService;

        public AuthenticationCommandHandler(IConnectorEventService eventService, Enterprise.Contracts.IAuthenticationService authnService) {
            if (eventService == null) throw new ArgumentNullException("eventService");
            if (authnService == null) throw new ArgumentNullException("authnService");
             
            _eventService = eventService;
            _authnService = authnService;
        }

        /// <summary>
        /// Both checks must pass; a request with no dn is rejected before the base DN comparison is
        /// attempted.
        /// </summary>
        protected override bool CanHandle(CommandMessage request) {
            return !string.IsNullOrEmpty(request.ReadLine("dn")) && _authnService.BaseDNMatch(request.ReadLine("dn"));
        }

        public override string CommandName {
            get { return COMMANDNAME; }
        }

        public override CommandMessage Handle(CommandMessage request) {
            // A null request yields a null reply instead of an exception.
            if (request == null) {
                return null;
            }

            CommandMessage response = new CommandMessage();
            response.WriteLine(command: "auth_rsp_2");
            response.WriteLine(@"id", request.ReadLine(@"id"));
            
            var username = request.ReadLine(@"user");
            var password = request.ReadLine(@"pass");
            var dn = request.ReadLine(@"dn");
            var externalId = request.ReadLine(@"external_id");
            var attribute = request.ReadLine(@"attr");

            Enterprise.Contracts.UserAccountNameFormat loginAttribute;
            // Any missing field, or an attr that TryGetUserNameFormat cannot map, is answered as
            // Failed with InvalidCredentials without calling the authentication service.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(attribute) || string.IsNullOrEmpty(dn) || !TryGetUserNameFormat(attribute, out loginAttribute)) {
                response.WriteResult(CommandMessageResult.Failed);
                response.WriteReasonCode((int)Enterprise.Contracts.SecurityOperationErrorReason.InvalidCredentials);
            }
            else {
                // The first attempt uses the DN as the user name in EDirectory format.
                var dnAuthnRequest = new Enterprise.Contracts.AuthenticationRequest {
                    UserName = dn,
                    Password = password,
                    Format = Enterprise.Contracts.UserAccountNameFormat.EDirectory,
                    DN = dn
                };

                // Built up front but only sent on the fallback path below.
                var attrAuthnRequest = new Enterprise.Contracts.AuthenticationRequest {
                    UserName = username,
                    Password = password,
                    Format = loginAttribute,
                    DN = dn
                };
                try {
                    // The fallback runs only for a non-Ok result whose reason is DNSearchFailed;
                    // any other failure from the DN attempt is final.
                    var authnResult = _authnService.ValidateCredentials(dnAuthnRequest);
                    //try attribute based authn if the DN search fails
                    if (authnResult.Result != Enterprise.Contracts.SecurityOperationResult.Ok &&
                        authnResult.FailReason == Enterprise.Contracts.AuthenticationFailReason.DNSearchFailed) {
                        var message = string.Format("Using DN Failed attempting with authentication attribute: {0}", authnResult);
                        _logger.Debug(message);
                        _commandHandlerHealth.ReportWarning(message, dn, externalId);
                        authnResult = _authnService.ValidateCredentials(attrAuthnRequest);
                    }
                    // The result line is always written before its reason code, so the reply has
                    // the same order on every path.
                    response.WriteResult(authnResult.Result);
                    _logger.InfoFormat("{0}", authnResult);
                    // A plain Fail carries the service's own fail reason, while Error maps the
                    // exception to an error reason.
                    if (authnResult.Result == Enterprise.Contracts.SecurityOperationResult.Fail) {
                        response.WriteReasonCode((int)authnResult.FailReason);
                    } else if (authnResult.Result == Enterprise.Contracts.SecurityOperationResult.Error) {
                        response.WriteReasonCode((int)Enterprise.Contracts.SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(authnResult.Error));
                        if (authnResult.Error != null) {
                            // The published event includes the user name, but the health entry
                            // only gets dn and external id.
                            _eventService.Publish(ConnectorEventType.VisibleException, 
                                String.Format("Unable to validate credentials for user [{0}] due to error '{1}'", username, authnResult.Error.Message));
                            var message = String.Format("Unable to validate credentials for user due to error '{0}'", authnResult.Error.Message);
                            _commandHandlerHealth.ReportError(message, dn, externalId);
                        }
                        else {
                            _eventService.Publish(ConnectorEventType.Exception, 
                                String.Format("Unable to validate credentials for user [{0}] due to an internal error", username));
                            var message = "Unable to validate credentials for user due to an internal error";
                            _commandHandlerHealth.ReportError(message, dn, externalId);
                        }
                    }
                }
                catch (System.Exception unhandledException) {
                    response.WriteResult(Enterprise.Contracts.SecurityOperationResult.Error);
                    response.WriteReasonCode((int)Enterprise.Contracts.SecurityOperationExceptionFilter.ToSecurityOperationErrorReason(unhandledException));
                    _eventService.Publish(ConnectorEventType.VisibleException, 
                        string.Format("Unable to validate credentials for user [{0}] due to internal error '{1}'", username, unhandledException.Message));
                    var message = "Unable to validate credentials for user due to an internal error";
                    _commandHandlerHealth.ReportError(message, dn, externalId);
                }
            }
            return response;
        }
    }
}
