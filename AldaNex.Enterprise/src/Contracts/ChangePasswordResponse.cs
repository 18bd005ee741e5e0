/*
 * Carries the outcome of a password change: result, fail reason and any exception. ToString
 * appends the exception's type name and message only when Error is not null, because
 * Error.GetType() would otherwise throw.
 */
using System;

namespace AldaNex.Enterprise.Contracts
{
    public class ChangePasswordResponse
    {
        public string UserName { get; set; }

        public SecurityOperationResult Result { get; set; }

        public ChangePasswordFailReason FailReason { get; set; }

        public Exception Error { get; set; }

        public override string ToString()
        {
            if (Error == null)
            {
                return string.Format("ChangePasswordResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}]", UserName, Result, FailReason);
            }

            return string.Format("ChangePasswordResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}] | Error: [{3} - '{4}']", UserName, Result, FailReason, Error.GetType().Name, Error.Message);
        }
    }
}
