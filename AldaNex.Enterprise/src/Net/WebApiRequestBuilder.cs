/*
 * Builds HttpWebRequest objects for the API from a fixed base URL, an optional API key and an
 * optional user agent, all set once at construction.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.Net
{
    public class WebApiRequestBuilder : IWebApiRequestBuilder
    {
        public virtual Uri ApiBaseUrl { get; protected set; }

        public virtual string ApiKey { get; protected set; }

        public virtual string UserAgent { get; protected set; }

        /// <summary>
        /// Only the base URL is required; a null or empty key or user agent just leaves that value
        /// off the requests made by Create.
        /// </summary>
        public WebApiRequestBuilder(Uri apiBaseUrl, string apiKey, string userAgent)
        {
            if (apiBaseUrl == null)
            {
                throw new ArgumentNullException("apiBaseUrl");
            }

            ApiBaseUrl = apiBaseUrl;
            ApiKey = apiKey;
            UserAgent = userAgent;
        }

        /// <summary>
        /// Creates a new API request based on the specified request Uri appended to the internal API base Uri
        /// </summary>
        /// <param name="relativeUri">API endpoint</param>
        /// <param name="queryParams">URL query string containing request parameters</param>
        /// <returns>An API request</returns>
        public HttpWebRequest Create(Uri relativeUri, NameValueCollection queryParams = null)
        {
            UriBuilder builder = new UriBuilder(new Uri(ApiBaseUrl, relativeUri));

            if (queryParams != null)
            {
                // Setting Query replaces any query string carried by the relative URI.
                builder.Query = queryParams.ToUrlEncodedString();
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(builder.Uri);

            if (!string.IsNullOrEmpty(ApiKey))
            {
                request.Headers["X-ALDANEX_API_KEY"] = ApiKey;
            }

            request.KeepAlive = true;

            if (!string.IsNullOrEmpty(UserAgent))
            {
                request.UserAgent = UserAgent;
            }

            return request;
        }
    }
}
