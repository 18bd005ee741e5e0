/*
 * Stores and reads the request's IPrincipal in the request Items dictionary under the key
 * "Principal", so a principal attached by the host can be read back later in the pipeline.
 */
using System.Security.Principal;
using ServiceStack.ServiceHost;

namespace AldaNex.Enterprise.Web
{
    public static class IHttpRequestExtensions
    {
        public static bool HasPrincipal(this IHttpRequest request)
        {
            object principal;
            // A missing key, or a value under the key that is not an IPrincipal, yields false.
            request.Items.TryGetValue("Principal", out principal);
            return principal is IPrincipal;
        }

        public static IPrincipal GetPrincipal(this IHttpRequest request)
        {
            object item;
            request.Items.TryGetValue("Principal", out item);
            // The as-cast returns null for a missing or non-IPrincipal value.
            var principal = item as IPrincipal;
            return principal;
        }

        public static void SetPrincipal(this IHttpRequest request, IPrincipal principal)
        {
            request.Items["Principal"] = principal;
        }

    }
}
