/*
 * Exception for API authentication failures whose flags read the inherited status code:
 * InvalidApiKey is true for HTTP 401 Unauthorized and ApiAccessDenied for HTTP 403 Forbidden, so
 * at most one of them holds.
 */
using System;
using System.Net;
using AldaNex.Enterprise.Security;

namespace AldaNex.Enterprise.Contracts
{
    public class WebApiAuthenticationException : WebApiException
    {
        public bool InvalidApiKey
        {
            get
            {
                return StatusCode == HttpStatusCode.Unauthorized;
            }
        }

        public bool ApiAccessDenied
        {
            get
            {
                return StatusCode == HttpStatusCode.Forbidden;
            }
        }

        public WebApiAuthenticationException(string message, HttpStatusCode statusCode, Exception innerException)
            : base(message, statusCode, innerException)
        { }
    }
}
