using System;
#if NETFRAMEWORK
using System.IdentityModel.Tokens;
#else
using Microsoft.IdentityModel.Tokens;
#endif

namespace AldaNex.Enterprise.IdentityModel.Models
{
    /// <summary>
    /// The party a token is issued for: AppliesToAddress becomes the audience and the token is
    /// posted to ReplyToAddress.
    /// </summary>
    public class RelyingParty
    {
        public string AppliesToAddress { get; set; }

        public string Name { get; set; }

        public string ReplyToAddress { get; set; }

        public SigningCredentials SigningCredentials { get; set; }

        /// <summary>
        /// Claim type that identifies the user; a token is only issued when the user has it.
        /// </summary>
        public string SubjectNameClaimType { get; set; }

        public TimeSpan TokenLifetime { get; set; }

        public string TokenType { get; set; }
    }
}
