/*
 * Describes the result of a user account provisioning operation, with a factory that builds a
 * failure response from the originating request.
 */
using System;

namespace AldaNex.Enterprise.Contracts
{
    public class UserAccountProvisionResponse
    {
        public ProvisionOperationResult Result { get; set; }

        public string UserID { get; set; }

        public string AccountID { get; set; }

        public UserAccountStatus AccountStatus { get; set; }

        public Exception Error { get; set; }

        public override string ToString()
        {
            // A null Error prints as an empty string instead of throwing on Error.Message.
            return string.Format("UserAccountProvisionResponse [{0}] - UserID: [{1}] | AccountID: [{2}] | Status: [{3}] | Error [{4}]",
                    Result,
                    UserID,
                    AccountID,
                    AccountStatus,
                    Error != null ? Error.Message : string.Empty);
        }

        /// <summary>
        /// Copies the request's user and account IDs, sets the result to Fail and the status to
        /// Unknown. Error comes from msg when it is non-empty, otherwise from BypassCreateError;
        /// with both empty, Error stays null. For example, msg "" and BypassCreateError "skipped"
        /// give Error.Message "skipped". A null request throws on the first property read.
        /// </summary>
        public static UserAccountProvisionResponse ErrorResponseFromRequest(UserAccountProvisionRequest request, string msg = "")
        {
            UserAccountProvisionResponse errorResponse = new UserAccountProvisionResponse();
            errorResponse.AccountID = request.AccountID;
            errorResponse.Result = ProvisionOperationResult.Fail;
            errorResponse.UserID = request.UserID;
            errorResponse.AccountStatus = UserAccountStatus.Unknown;

            if (!string.IsNullOrEmpty(msg))
            {
                errorResponse.Error = new Exception(msg);
            }
            else if (!string.IsNullOrEmpty(request.BypassCreateError))
            {
                errorResponse.Error = new Exception(request.BypassCreateError);
            }

            return errorResponse;
        }
    }
}
