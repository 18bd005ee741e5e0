/*
 * Turns a WebException from an API call into a WebApiException with a readable message.
 * ToApiException sorts the failure by kind. HTTP protocol errors with status 401 or 403, found by
 * IsApiAuthenticationException, become WebApiAuthenticationException. Other protocol errors become
 * WebApiException, with any code and message that GetErrorReason reads from an XML error body.
 * Transport failures such as timeouts become WebApiException naming the WebExceptionStatus.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Security;

namespace AldaNex.Enterprise.Contracts
{
    public static class WebExceptionExtensions
    {
        /// <summary>
        /// True only for a protocol error whose HTTP response status is 401 or 403; a null
        /// exception yields false instead of throwing.
        /// </summary>
        public static bool IsApiAuthenticationException(this WebException webException)
        {
            return webException != null
                && webException.Status == WebExceptionStatus.ProtocolError
                && (((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized
                    || ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Forbidden);
        }

        public static WebApiException ToApiException(this WebException webException, string operationMessage, Uri requestUri = null)
        {
            if (webException == null)
            {
                throw new ArgumentNullException("innerException");
            }

            if (string.IsNullOrEmpty(operationMessage))
            {
                throw new ArgumentException("Operation message is required", "operationMessage");
            }

            if (webException.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse httpResponse = (HttpWebResponse)webException.Response;

                // The request URI, when supplied, wins over the response URI; the chosen one is
                // converted by an extension before it goes into the message.
                string obfuscatedUriString = (requestUri ?? webException.Response.ResponseUri).ToObfuscatedUrl();

                if (webException.IsApiAuthenticationException())
                {
                    // 403 maps to the account-not-enabled text and 401 to the invalid-key text;
                    // the status code is printed as a number, for example 401.
                    return new WebApiAuthenticationException(
                        string.Format("Unable to {0} due to an API authentication error '{1}' [HTTP Uri: {2} => StatusCode: {3} - {4}]",
                            operationMessage,
                            httpResponse.StatusCode == HttpStatusCode.Forbidden ? "Your AldaNex account is not enabled for API access" : "Your API Key is not valid",
                            obfuscatedUriString,
                            (int)httpResponse.StatusCode,
                            httpResponse.StatusDescription),
                        httpResponse.StatusCode,
                        webException);
                }

                // The inner exception's message is preferred over the WebException's own, and the
                // reason read from the XML body, or an empty string, closes the bracket.
                return new WebApiException(
                        string.Format("Unable to {0} due to HTTP error '{1}' [HTTP Uri: {2} => StatusCode: {3} - {4} - {5}]",
                            operationMessage,
                            webException.InnerException != null ? webException.InnerException.Message : webException.Message,
                            obfuscatedUriString,
                            (int)httpResponse.StatusCode,
                            httpResponse.StatusDescription,
                            GetErrorReason(httpResponse)),
                        httpResponse.StatusCode,
                        webException,
                        webException.Status);
            }

            // For non-protocol failures the message names the status, for example Timeout. The
            // status code is taken only when a response exists and is an HttpWebResponse;
            // otherwise it is null.
            return new WebApiException(
                    string.Format("Unable to {0} due to {1} - '{2}'",
                        operationMessage,
                        webException.Status,
                        webException.InnerException != null ? webException.InnerException.Message : webException.Message),
                        (webException.Response != null ? (HttpStatusCode?)(webException.Response as HttpWebResponse)?.StatusCode : null),
                        webException,
                        webException.Status);
        }

        /// <summary>
        /// Returns "code  message" from the first code and message elements of a UTF-8 XML body,
        /// for example "E42  Bad key" with two spaces. Any other content type, a null document or
        /// any exception thrown while reading yields an empty string.
        /// </summary>
        public static string GetErrorReason(HttpWebResponse response)
        {
            try
            {
                if (response != null
                    && response.HasContentType(ContentType.XmlUtf8))
                {
                    XmlDocument doc = response.GetStringContentAsUtf8().ToXmlDocument();

                    if (doc != null)
                    {
                        StringBuilder sb = new StringBuilder();

                        XmlNodeList messageNodes = doc.GetElementsByTagName("code");

                        if (messageNodes.Count > 0)
                        {
                            sb.Append(string.Format("{0} ", messageNodes[0].InnerText));
                        }

                        messageNodes = doc.GetElementsByTagName("message");

                        if (messageNodes.Count > 0)
                        {
                            sb.Append(string.Format(" {0}", messageNodes[0].InnerText));
                        }

                        return sb.ToString();
                    }
                }
            }
            catch
            { }

            return string.Empty;
        }
    }
}
