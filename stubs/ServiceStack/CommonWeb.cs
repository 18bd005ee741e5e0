// Stand-in for ServiceStack v3 ServiceStack.Common.Web (and the Common.Extensions namespace), written from this project's call sites.
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace ServiceStack.Common.Web
{
    /// <summary>
    /// Written as-is: its status, its content type and its Response as text.
    /// </summary>
    public class HttpResult
    {
        public HttpResult(object response, string contentType)
        {
            Response = response;
            ContentType = contentType;
            StatusCode = HttpStatusCode.OK;
        }

        public object Response { get; set; }

        public string ContentType { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// A result with an error status whose body is the message as plain text.
    /// </summary>
    public class HttpError : HttpResult
    {
        public HttpError(HttpStatusCode statusCode, string errorMessage)
            : base(errorMessage, "text/plain")
        {
            StatusCode = statusCode;
        }
    }

    public static class ContentType
    {
        public const string Html = "text/html";

        /// <summary>
        /// Compares only the media types, the parts before any ';', ignoring case.
        /// </summary>
        public static bool MatchesContentType(this string contentType, string matchesContentType)
        {
            if (contentType == null || matchesContentType == null)
            {
                return false;
            }

            return String.Equals(contentType.Split(';')[0].Trim(), matchesContentType.Split(';')[0].Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace ServiceStack.Common.Extensions
{
    internal static class ServiceTypeExtensions
    {
        /// <summary>
        /// The public method named after the verb (any case) that takes exactly the request type.
        /// </summary>
        internal static MethodInfo GetVerbMethod(this Type serviceType, string httpMethod, Type requestType)
        {
            return serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                String.Equals(m.Name, httpMethod, StringComparison.OrdinalIgnoreCase)
                && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType == requestType);
        }
    }
}
