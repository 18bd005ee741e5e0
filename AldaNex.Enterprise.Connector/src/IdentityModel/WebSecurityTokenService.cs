using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using AldaNex.Enterprise.IdentityModel.Models;
using AldaNex.Enterprise.IdentityModel.Repositories;
using AldaNex.Enterprise.IdentityModel.ServiceModel;
using Microsoft.IdentityModel.SecurityTokenService;

namespace AldaNex.Enterprise.IdentityModel
{
    /// <summary>
    /// Issues a signed JWT with the directory claims of an authenticated Windows user to the
    /// relying party.
    /// </summary>
    public class WebSecurityTokenService
    {
        private readonly WebSecurityTokenServiceConfiguration _configuration;
        private readonly IRelyingPartyRepository _relyingPartyRepository;
        private readonly IClaimsRepository _claimsRepository;

        public WebSecurityTokenService(WebSecurityTokenServiceConfiguration configuration, IRelyingPartyRepository relyingPartyRepository, IClaimsRepository claimsRepository)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            if (relyingPartyRepository == null)
                throw new ArgumentNullException("relyingPartyRepository");

            if (claimsRepository == null)
                throw new ArgumentNullException("claimsRepository");

            _configuration = configuration;
            _relyingPartyRepository = relyingPartyRepository;
            _claimsRepository = claimsRepository;
        }

        /// <summary>
        /// Throws FailedAuthenticationException for an anonymous caller and
        /// FailedRequiredClaimsException when the user has no subject name claim, which the host
        /// maps to 401.
        /// </summary>
        public WebSecurityTokenResponse Issue(WebSecurityTokenRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            var principal = request.Principal;
            if (principal == null || principal.Identity == null || !principal.Identity.IsAuthenticated)
            {
                throw new FailedAuthenticationException("The caller is not authenticated.");
            }

            var relyingParty = _relyingPartyRepository.GetRelyingParty(request);
            if (relyingParty == null)
            {
                throw new NoMatchInScopeException("No relying party matches the request.");
            }

            var claims = _claimsRepository.GetClaims(principal, relyingParty);
            var subject = claims.FirstOrDefault(c => c.Type == relyingParty.SubjectNameClaimType);
            if (subject == null)
            {
                throw new FailedRequiredClaimsException(string.Format("No [{0}] claim was found for user [{1}].", relyingParty.SubjectNameClaimType, principal.Identity.Name));
            }

            var lifetime = relyingParty.TokenLifetime > TimeSpan.Zero ? relyingParty.TokenLifetime : _configuration.DefaultTokenLifetime;
            if (_configuration.MaximumTokenLifetime > TimeSpan.Zero && lifetime > _configuration.MaximumTokenLifetime)
            {
                lifetime = _configuration.MaximumTokenLifetime;
            }

            // The subject name claim also becomes the token's subject.
            var identity = new ClaimsIdentity(claims, principal.Identity.AuthenticationType, relyingParty.SubjectNameClaimType, null);
            identity.AddClaim(new Claim(JwtRegisteredClaimNames.Sub, subject.Value));

            var now = DateTime.UtcNow;
            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateJwtSecurityToken(
                _configuration.TokenIssuerName,
                relyingParty.AppliesToAddress,
                identity,
                now,
                now.Add(lifetime),
                now,
                GetJwtSigningCredentials(relyingParty));

            return new WebSecurityTokenResponse
            {
                ReplyToAddress = relyingParty.ReplyToAddress,
                Token = handler.WriteToken(token)
            };
        }

        private static Microsoft.IdentityModel.Tokens.SigningCredentials GetJwtSigningCredentials(RelyingParty relyingParty)
        {
            // Never issue an unsigned token.
            if (relyingParty.SigningCredentials == null)
                throw new InvalidOperationException(string.Format("Relying party [{0}] has no signing credentials.", relyingParty.Name));
#if NETFRAMEWORK
            // The relying party holds System.IdentityModel credentials; the JWT handler signs with
            // the same symmetric key and algorithm.
            var credentials = relyingParty.SigningCredentials;
            var key = (System.IdentityModel.Tokens.SymmetricSecurityKey)credentials.SigningKey;
            return new Microsoft.IdentityModel.Tokens.SigningCredentials(
                new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(key.GetSymmetricKey()),
                credentials.SignatureAlgorithm,
                credentials.DigestAlgorithm);
#else
            return relyingParty.SigningCredentials;
#endif
        }
    }
}
