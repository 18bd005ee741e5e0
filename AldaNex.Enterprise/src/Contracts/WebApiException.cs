/*
 * Reports a failed web API call as an exception that can carry the HTTP status and the
 * WebExceptionStatus. Both properties are nullable and stay null under any constructor that does
 * not take them.
 */
using System;
using System.Net;

namespace AldaNex.Enterprise.Contracts
{
    /// <summary>A failed call to the cloud's web API, with the HTTP status where one came back.</summary>
    public class WebApiException : Exception
    {
        public WebApiException(string message)
            : base(message)
        {
        }

        public WebApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public WebApiException(string message, HttpStatusCode? statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Chains to the three-argument constructor, so StatusCode is set before
        /// WebExceptionStatus.
        /// </summary>
        public WebApiException(string message, HttpStatusCode? statusCode, Exception innerException, WebExceptionStatus webExceptionStatus)
            : this(message, statusCode, innerException)
        {
            WebExceptionStatus = webExceptionStatus;
        }

        public HttpStatusCode? StatusCode { get; private set; }

        public WebExceptionStatus? WebExceptionStatus { get; private set; }

        /// <summary>
        /// Returns false when StatusCode is null and true only for status 400.
        /// </summary>
        public bool IsBadRequest()
        {
            return StatusCode == HttpStatusCode.BadRequest;
        }
    }
}
