/*
 * Handles "user_deleted" against one user digest repository. When an external id is present, the
 * entry is removed and Ok is returned; the user is logged first if the repository has it. A
 * missing external id is logged, recorded as an error in the sync-user health report and answered
 * with Failed.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Repositories;

namespace AldaNex.Enterprise.Connector.Handlers
{
    [HandlerCategory(typeof(IUserDigestRepository))]
    public class UserDeletedCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserDeletedCommandHandler));
        private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;
        private readonly IConnectorEventService _eventService;
        private readonly IUserDigestRepository _userRepository;

        public UserDeletedCommandHandler(IConnectorEventService eventService, IUserDigestRepository userRepository)
        {
            if (eventService == null) { throw new ArgumentNullException("eventService"); }
            if (userRepository == null) { throw new ArgumentNullException("userRepository"); }

            _eventService = eventService;
            _userRepository = userRepository;
        }

        public override string CommandName
        {
            // ForestUserDeletedCommandHandler uses the same command name, but that handler's
            // replies omit cmd and id.
            get { return @"user_deleted"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            // A null request gives a null reply.
            if (request == null) { return null; }
            var response = new CommandMessage();

            response.WriteLine("cmd", "user_deleted_rsp");
            response.WriteLine("id", request.ReadLine("id"));

            var dn = request.ReadLine("dn");
            var externalId = request.ReadLine("external_id");
            if (!string.IsNullOrEmpty(externalId))
            {
                var deletedUser = _userRepository.Get(externalId);
                if (deletedUser != null)
                {
                    _logger.InfoFormat("Removing {0} from AldaNex User Repository Cache", deletedUser);
                }
                // Remove runs even when Get returned null, so the reply is Ok whether or not the
                // id was cached.
                _userRepository.Remove(externalId);
                response.WriteResult(CommandMessageResult.Ok); ;
                return response;
            }

            var userExternalIdMissingError = "Unable to process user deleted command because the request does not contain a valid external id";
            _logger.Warn(userExternalIdMissingError);
            // Reported to sync-user health rather than command handler health, with the dn to
            // identify the request.
            _syncUserHealth.ReportError(userExternalIdMissingError, dn, externalId);
            response.WriteResult(CommandMessageResult.Failed);
            return response;
        }
    }
}
