/*
 * Holds the user name, name format and both passwords for a password change, with a ToString that
 * never prints either password.
 */
namespace AldaNex.Enterprise.Contracts
{
    public class ChangePasswordRequest
    {
        public string UserName { get; set; }

        public UserAccountNameFormat Format { get; set; }

        public string CurrentPassword { get; set; }

        public string NewPassword { get; set; }

        public override string ToString()
        {
            // Each password is shown as asterisks of the same length, so "secret" logs as
            // "******"; a null or empty password yields null, which string.Format prints as empty.
            return string.Format("ChangePasswordRequest - UserName: [{0}] | Format: [{1}] | CurrentPassword: [{2}] | NewPassword: [{3}]",
                UserName, 
                Format, 
                string.IsNullOrEmpty(CurrentPassword) ? null : new string('*', CurrentPassword.Length), 
                string.IsNullOrEmpty(NewPassword) ? null : new string('*', NewPassword.Length));
        }
    }
}
