/*
 * Adapts a delegate to IRelyingPartyRepository, so choosing the relying party can be given as a
 * function.
 */
using System;
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    /// <summary>
    /// Picks the relying party for a request with the given function.
    /// </summary>
    public class SimpleRelyingPartyRepository : IRelyingPartyRepository
    {
        private readonly Func<WebSecurityTokenRequest, RelyingParty> _selector;

        public SimpleRelyingPartyRepository(Func<WebSecurityTokenRequest, RelyingParty> selector)
        {
            if (selector == null)
                throw new ArgumentNullException("selector");

            _selector = selector;
        }

        /// <summary>
        /// The function runs once per request; a null result makes WebSecurityTokenService.Issue
        /// throw NoMatchInScopeException.
        /// </summary>
        public RelyingParty GetRelyingParty(WebSecurityTokenRequest request)
        {
            return _selector(request);
        }
    }
}
