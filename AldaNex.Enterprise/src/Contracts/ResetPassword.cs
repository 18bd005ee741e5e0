/*
 * Request and response contracts for resetting a user's password, each with a ToString that builds
 * a one-line log text. The request hides the new password, and the response adds exception details
 * only when Error is set.
 */
using System;

namespace AldaNex.Enterprise.Contracts
{
    public class ResetPasswordRequest
    {
        public ResetPasswordRequest()
        {
        }

        public string UserName { get; set; }
        public UserAccountNameFormat Format { get; set; }
        public string NewPassword { get; set; }

        public override string ToString()
        {
            // Each character of the password becomes an asterisk, so the log shows only its
            // length. For example, "abc" shows as "***", and a null or empty password leaves the
            // slot blank.
            return string.Format("ResetPasswordRequest - UserName: [{0}] | Format: [{1}] | NewPassword: [{2}]", UserName, Format,
                string.IsNullOrEmpty(NewPassword) ? null : new string('*', NewPassword.Length));
        }
    }

    public class ResetPasswordResponse
    {
        public ResetPasswordResponse()
        {
        }

        public string UserName { get; set; }
        public SecurityOperationResult Result { get; set; }
        public ResetPasswordFailReason FailReason { get; set; }
        public Exception Error { get; set; }

        public override string ToString()
        {
            // Without an Error, the text stops at FailReason, so no member of a null exception is
            // read.
            if (Error == null)
            {
                return string.Format("ResetPasswordResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}]",
                UserName, Result, FailReason);
            }

            // Only the exception's type name and Message are written, not its stack trace or inner
            // exceptions.
            return string.Format("ResetPasswordResponse - UserName: [{0}] | Result: [{1}] | FailReason: [{2}] | Error: [{3} - '{4}']",
                UserName, Result, FailReason, Error.GetType().Name, Error.Message);
        }
    }
}
