using System;
#if NETFRAMEWORK
using System.IdentityModel.Tokens;
#else
using Microsoft.IdentityModel.Tokens;
#endif

namespace AldaNex.Enterprise.IdentityModel.Tokens
{
    /// <summary>
    /// HMAC-SHA256 signing with a shared symmetric key given as base-64 text.
    /// </summary>
    public class HmacSigningCredentials : SigningCredentials
    {
        private const string HmacSha256Signature = "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256";
        private const string Sha256Digest = "http://www.w3.org/2001/04/xmlenc#sha256";

        public HmacSigningCredentials(string base64Key)
            : base(CreateKey(base64Key), HmacSha256Signature, Sha256Digest)
        {
        }

        private static SecurityKey CreateKey(string base64Key)
        {
            if (string.IsNullOrEmpty(base64Key))
            {
                throw new ArgumentNullException("base64Key");
            }
#if NETFRAMEWORK
            return new InMemorySymmetricSecurityKey(Convert.FromBase64String(base64Key));
#else
            return new SymmetricSecurityKey(Convert.FromBase64String(base64Key));
#endif
        }
    }
}
