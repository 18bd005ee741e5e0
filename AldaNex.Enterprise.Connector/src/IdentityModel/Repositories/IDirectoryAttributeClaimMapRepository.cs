using System.Collections.Generic;
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    public interface IDirectoryAttributeClaimMapRepository
    {
        /// <summary>
        /// Directory attribute name to claim type, for the claims issued to the relying party.
        /// </summary>
        IDictionary<string, string> GetClaimMap(RelyingParty relyingParty);
    }
}
