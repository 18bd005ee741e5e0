/*
 * Handles "user_deleted" across a forest of connected directories. It picks the first controller
 * whose user repository holds the request's external id and removes that user from that
 * repository. A missing external id, or an id that no controller holds, gives Failed plus a
 * health-report entry. A found id gives Ok. The reply carries only the result line, with no cmd or
 * id lines.
 */
using log4net;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class ForestUserDeletedCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ForestUserDeletedCommandHandler));
        /// <summary>
        /// Process-wide command handler health reporter, taken from the HealthReport singleton. The
        /// password and status handlers use the same reporter.
        /// </summary>
        private static readonly UserHealthBase _commandHandlerHealth = HealthReport.Instance.CommandHandlerHealth;

        public ForestConnectorController Forest { get; set; }

        public ForestUserDeletedCommandHandler(ForestConnectorController forest)
        {
            Forest = forest;
        }

        public override string CommandName
        {
            get { return "user_deleted"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            var result = new CommandMessage();

            var externalId = request.ReadLine("external_id");
            var dn = request.ReadLine("dn");

            // Checked before searching, because an empty id cannot identify a user in any
            // repository.
            if(string.IsNullOrEmpty(externalId))
            {
                var userExternalIdMissingError = "Unable to process user deleted command because the request does not contain a valid external id";
                _logger.Warn(userExternalIdMissingError);
                _commandHandlerHealth.ReportWarning(userExternalIdMissingError, dn, externalId);
                result.WriteResult(CommandMessageResult.Failed);
                return result;
            }

            // Scans controllers in order and each one's key set until the id is found. Only the
            // first matching directory is cleaned, even if several hold the id.
            ConnectorController controller = Forest.FirstOrDefault(f => f.UserRepository.GetKeys().Contains(externalId));
            if (controller != null)
            {
                var deletedUser = controller.UserRepository.Get(externalId);
                // If Get returns null, nothing is removed, yet the result is still Ok, because the
                // key was present.
                if (deletedUser != null)
                {
                    _logger.InfoFormat("Removing {0} from AldaNex User Repository Cache", deletedUser);
                    controller.UserRepository.Remove(externalId);
                }
                result.WriteResult(CommandMessageResult.Ok); ;
            }
            else
            {
                result.WriteResult(CommandMessageResult.Failed);
                _logger.WarnFormat("Unable to find this user ({0}) in any connected directory", externalId, Forest.Select(f => f.DistinguishedName).Aggregate((a, b) => a = a + " -> " + b));
                // Records the id and DN so the health report shows which user could not be found.
                _commandHandlerHealth.ReportError("Unable to find user in any connected directory", externalId, dn);
            }

            return result;
        }
    }
}
