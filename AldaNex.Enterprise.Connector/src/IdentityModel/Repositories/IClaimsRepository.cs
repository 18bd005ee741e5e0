using System.Collections.Generic;
using System.Security.Claims;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    public interface IClaimsRepository
    {
        /// <summary>
        /// Claims of the principal's user for the relying party; empty when the user is not
        /// found.
        /// </summary>
        IList<Claim> GetClaims(ClaimsPrincipal principal, RelyingParty relyingParty);

        void AddDirectory(DirectoryService directoryService);

        void ClearDirectories();
    }
}
