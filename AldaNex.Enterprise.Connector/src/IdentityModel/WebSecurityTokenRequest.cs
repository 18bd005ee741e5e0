using System.Security.Claims;

namespace AldaNex.Enterprise.IdentityModel
{
    /// <summary>
    /// Request for a token on behalf of the caller. The host binds Principal to the Windows user
    /// of the HTTP request, or to an anonymous principal when there is none.
    /// </summary>
    public class WebSecurityTokenRequest
    {
        public ClaimsPrincipal Principal { get; set; }
    }
}
