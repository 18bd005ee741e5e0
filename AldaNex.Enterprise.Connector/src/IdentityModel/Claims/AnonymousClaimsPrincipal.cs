using System.Security.Claims;

namespace AldaNex.Enterprise.IdentityModel.Claims
{
    /// <summary>
    /// Principal for callers that sent no credentials. Its identity has no authentication type,
    /// so IsAuthenticated is false and the token service refuses it.
    /// </summary>
    public static class AnonymousClaimsPrincipal
    {
        public static ClaimsPrincipal Create()
        {
            return new ClaimsPrincipal(new ClaimsIdentity());
        }
    }
}
