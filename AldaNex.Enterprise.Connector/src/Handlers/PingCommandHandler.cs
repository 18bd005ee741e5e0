/*
 * Answers "ping" with ping_rsp, which echoes the request id and carries the current status-report
 * profile and an Ok result. The request is read directly, so it must not be null.
 */
using log4net;
using AldaNex.Enterprise.Connector.Messages;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class PingCommandHandler : CommandHandler
    {
        public override string CommandName
        {
            get { return "ping"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            var response = new CommandMessage();

            response.WriteLine("cmd", "ping_rsp");
            response.WriteLine("id", request.ReadLine("id"));
            response.WriteLine("profile", Helpers.StatusReport.Profile.ToString());
            response.WriteResult(CommandMessageResult.Ok);

            return response;
        }
    }
}
