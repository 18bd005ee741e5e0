/*
 * Lookup the token service uses to find the relying party for a request.
 */
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    public interface IRelyingPartyRepository
    {
        RelyingParty GetRelyingParty(WebSecurityTokenRequest request);
    }
}
