/*
 * Answers a permission query for an object path with the permission set that the authentication
 * service currently holds for it. A request is accepted only when it carries an objpath that the
 * service's BaseDNMatch accepts. The reply echoes the request id so the caller can pair it with
 * the query. A service exception becomes an Error result with the exception message and does not
 * escape Handle.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class CheckPermissionCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AuthenticationCommandHandler));

        private readonly IConnectorEventService _eventService;
        private readonly IAuthenticationService _authnService;
        
        public CheckPermissionCommandHandler(IConnectorEventService eventService, IAuthenticationService authnService)
        {
            if (eventService == null)
            {
                throw new ArgumentNullException("eventService");
            }
            if (authnService == null)
            {
                throw new ArgumentNullException("authnService");
            }
            _eventService = eventService;
            _authnService = authnService;
        }

        protected override bool CanHandle(CommandMessage request)
        {
            // Both checks must pass, and an empty objpath short-circuits, so BaseDNMatch is never
            // asked about an empty path.
            return (!string.IsNullOrEmpty(request.ReadLine("objpath")) && _authnService.BaseDNMatch(request.ReadLine("objpath")));
        }

        public override string CommandName
        {
            get { return "permission_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            if (request == null)
            {
                return null;
            }
            var result = new CommandMessage();
            // The reply reuses the request's command name.
            result.WriteLine("cmd", "permission_req");
            result.WriteLine("id", request.ReadLine("id"));
            
            var objPathLine = request.ReadLine("objpath");
            // Handle checks objpath again without relying on CanHandle, so an empty path gets
            // Failed with InvalidRequest and the service is not called.
            if (string.IsNullOrEmpty(objPathLine))
            {
                result.WriteResult(CommandMessageResult.Failed);
                result.WriteReasonCode((int)CommandMessageReasonCode.InvalidRequest);
            }
            else
            {
                try
                {
                    // The permission set line is written before the Ok result. If the lookup
                    // throws, nothing from it is written and the catch records Error instead.
                    result.WriteLine("permissionset", _authnService.CurrentPermissionSetOn(objPathLine));
                    result.WriteResult(CommandMessageResult.Ok);
                }
                catch (Exception ex)
                {
                    // A service exception is marked Error, not Failed, and its text goes back to
                    // the caller in a message line.
                    result.WriteResult(CommandMessageResult.Error);
                    result.WriteLine("message", ex.Message);
                    _logger.Error(ex);
                }
            }
            return result;
        }
    }
}
