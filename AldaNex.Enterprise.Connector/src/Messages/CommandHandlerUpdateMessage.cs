/*
 * Message carrying a list of command handlers; the property stays null until assigned.
 */
using AldaNex.Enterprise.Connector.Handlers;
using AldaNex.Enterprise.Models;
using System.Collections.Generic;

namespace AldaNex.Enterprise.Connector.Messages
{
    public class CommandHandlerUpdateMessage
    {
        public IList<ICommandHandler> UpdatedHandlers { get; set; }
    }
}
