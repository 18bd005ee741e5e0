/*
 * Base class for command handlers: callers ask CanHandle(messageType, request) whether a handler
 * matches a message and call Handle on the one that does. A match needs the command name to equal
 * the message type, ignoring case, and the overridable request check to pass. By default that
 * check only requires a non-null request.
 */
using System;
using log4net;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public abstract class CommandHandler : ICommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(CommandHandler));
        public abstract string CommandName { get; }
        public abstract CommandMessage Handle(CommandMessage request);
        protected virtual bool CanHandle(CommandMessage request)
        {
            return request != null;
        }

        /// <summary>
        /// &amp;&amp; short-circuits, so a subclass's request check runs only after the name
        /// matches. Any exception is logged with the message type and request id, then rethrown.
        /// </summary>
        public bool CanHandle(string messageType, CommandMessage request)
        {
            try
            {
                return string.Compare(CommandName, messageType, StringComparison.OrdinalIgnoreCase) == 0 && CanHandle(request);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error while attempting to find valid command handler for command ({2}): [{0}] [{1}] ", messageType, request != null ? request.ReadLine("id") : null, ex.Message), ex);
                throw;
            }
        }

        /// <summary>
        /// Case-insensitive: "SamAccountName" gives SamAccountName and true. Null or unknown input
        /// returns false and leaves format at Email, so callers that ignore the return value get
        /// Email.
        /// </summary>
        protected bool TryGetUserNameFormat(string userNameAttribute, out UserAccountNameFormat format)
        {
            format = UserAccountNameFormat.Email;
            if (userNameAttribute == null) { return false; }

            switch (userNameAttribute.ToLowerInvariant())
            {
                case "email":
                    format = UserAccountNameFormat.Email;
                    break;
                case "samaccountname":
                    format = UserAccountNameFormat.SamAccountName;
                    break;
                case "userprincipalname":
                    format = UserAccountNameFormat.UserPrincipalName;
                    break;
                case "distinguishedname":
                    format = UserAccountNameFormat.DistinguishedName;
                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
