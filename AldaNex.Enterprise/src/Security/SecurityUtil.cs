using System.Net;

namespace AldaNex.Enterprise.Security
{
    public static class SecurityUtil
    {
        /// <summary>Lets outbound HTTPS use TLS 1.2.</summary>
        public static void SetSupportedSecurityProtocolToSecured()
        {
            // The assignment replaces the whole flag set, so TLS 1.2 alone is enabled process-wide
            // from here on.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
