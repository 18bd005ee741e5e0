namespace AldaNex.Enterprise.Contracts
{
    public class AuthenticationRequest
    {
        public string UserName { get; set; } 

        public UserAccountNameFormat Format { get; set; }
        
        public string Password { get; set; }

        /// <summary>
        /// This is only used when Authenticating with LDAP via account Windows DN.
        /// </summary>
        public string DN { get; set; }

        public override string ToString()
        {
            // The password is written as one asterisk per character, so a log shows only its
            // length; a null or empty password prints as empty.
            return string.Format("AuthenticationRequest - UserName: [{0}] | Format: [{1}] | Password: [{2}]", UserName, Format, string.IsNullOrEmpty(Password) ? null : new string('*', Password.Length));
        }
    }
}
