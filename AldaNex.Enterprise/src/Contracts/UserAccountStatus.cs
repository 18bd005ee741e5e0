/*
 * Request and response contracts for changing a user account's status. The request carries the
 * name, its format and the target status. The response carries the result, the fail reason and an
 * optional exception, and each object renders itself as one log line.
 */
using System;

namespace AldaNex.Enterprise.Contracts
{
    public class UserAccountStatusRequest
    {
        public UserAccountStatusRequest()
        {
        }


        public string UserName { get; set; }
        public UserAccountNameFormat Format { get; set; }
        public UserAccountStatus Status { get; set; }

        public override string ToString()
        {
            // None of these three values is sensitive, so all are written as they are.
            return string.Format("UserAccountStatusRequest - UserName: [{0}] | Format: [{1}] | Status: [{2}]", UserName, Format, Status);
        }
    }

    public class UserAccountStatusResponse
    {
        public UserAccountStatusResponse()
        {
        }

        public string UserName { get; set; }
        public SecurityOperationResult Result { get; set; }
        public UserAccountStatusFailReason FailReason { get; set; }
        public Exception Error { get; set; }

        public override string ToString()
        {
            // Error is optional. The shorter form avoids reading the type and message of a null
            // exception.
            if (Error == null)
            {
                return string.Format("UserAccountStatusResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}]",
                UserName, Result, FailReason);
            }

            // Only the exception's type name and Message appear, which keeps the log entry on one
            // line.
            return string.Format("UserAccountStatusResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}] | Error: [{3} - '{4}']",
                UserName, Result, FailReason, Error.GetType().Name, Error.Message);
        }
    }
}
