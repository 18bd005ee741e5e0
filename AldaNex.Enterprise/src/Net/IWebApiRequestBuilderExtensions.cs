/*
 * Lets callers pass the endpoint as a string. It is wrapped in a relative Uri, so an absolute URL
 * string throws UriFormatException, and a null builder throws ArgumentNullException.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace AldaNex.Enterprise.Net
{
    public static class IWebApiRequestBuilderExtensions
    {
        public static HttpWebRequest Create(this IWebApiRequestBuilder builder, string relativeUri, NameValueCollection queryParams = null)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }

            return builder.Create(new Uri(relativeUri, UriKind.Relative), queryParams);
        }
    }
}
