/*
 * Declares a named command handler that tests a message for a match and returns a reply.
 */
namespace AldaNex.Enterprise.Connector.Handlers {
    using System;
    using Messages;

    public interface ICommandHandler {
        string CommandName { get; }

        bool CanHandle(String messageType, CommandMessage request);

        CommandMessage Handle(CommandMessage request);
    }
}
