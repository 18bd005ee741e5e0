/*
 * Fluent helpers that set up an HttpWebRequest, send it with a body, and read or check the
 * response. Each With method sets one property and returns the same request, so calls can be
 * chained before sending. WithContentType and HasContentType both use ToMediaType, so what a
 * request declares and what a response is checked against are the same strings. SendRequestWith
 * encodes the body, writes it, and then returns the response. SendAsyncRequestWith runs that same
 * path on a pool thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AldaNex.Enterprise.Extensions
{
    /// <summary>
    /// XML is an alias with the same value as Xml. Xml and XmlUtf8 differ only by the charset
    /// parameter that ToMediaType adds.
    /// </summary>
    public enum ContentType
    {
        Xml,
        XML = Xml,
        XmlUtf8,
        JSON,
        FormUrlEncoded
    }

    /// <summary>
    /// GET and PUT are aliases of Get and Put. WithMethod upper-cases whichever name ToString
    /// gives, so either spelling sends the same verb.
    /// </summary>
    public enum HttpMethod
    {
        Get,
        GET = Get,
        Post,
        Put,
        PUT = Put
    }

    /// <summary>The media type a request asks for in its Accept header; None sends none.</summary>
    public enum AcceptType
    {
        Xml,
        XML = Xml,
        JSON,
        None
    }

    public static class HttpExtensions
    {
        public static HttpWebRequest WithMethod(this HttpWebRequest request, HttpMethod method)
        {
            // Upper-casing turns Get or GET into "GET" and Post into "POST".
            request.Method = method.ToString().ToUpperInvariant();
            return request;
        }

        public static HttpWebRequest WithContentType(this HttpWebRequest request, ContentType contentType)
        {
            // For example, XmlUtf8 becomes "application/xml; charset=utf-8".
            request.ContentType = contentType.ToMediaType();
            return request;
        }

        public static HttpWebRequest WithCompression(this HttpWebRequest request, DecompressionMethods methods)
        {
            request.AutomaticDecompression = methods;
            return request;
        }

        public static HttpWebRequest WithResponseAs(this HttpWebRequest request, AcceptType acceptType)
        {
            // None leaves any Accept header already set in place. Any value other than JSON,
            // meaning Xml or XML, asks for XML.
            if (acceptType != AcceptType.None)
                request.Accept = acceptType == AcceptType.JSON ? "application/json" : "application/xml";
            return request;
        }

        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds. It bounds the synchronous GetRequestStream
        /// and GetResponse calls made in SendRequestWith.
        /// </summary>
        public static HttpWebRequest WithWithTimeout(this HttpWebRequest request, int milliseconds)
        {
            request.Timeout = milliseconds;
            return request;
        }

        /// <summary>Writes the body in the encoding given and returns the response; an HTTP error throws WebException.</summary>
        public static HttpWebResponse SendRequestWith(this HttpWebRequest request, string body, Encoding encoding)
        {
            // A null body is sent as an empty one, so ContentLength becomes 0. ContentLength has
            // to be set before GetRequestStream opens the stream.
            var bytes = encoding.GetBytes(body ?? string.Empty);
            request.ContentLength = bytes.Length;
            // The using block closes the request stream before GetResponse is called. The caller
            // owns the returned response and must dispose it.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        public static HttpWebResponse SendRequestWithUtf8(this HttpWebRequest request, string body)
        {
            return request.SendRequestWith(body, Encoding.UTF8);
        }

        /// <summary>Sends the body on a pool thread and closes the response; failures are dropped.</summary>
        public static void SendAsyncRequestWith(this HttpWebRequest request, string body, Encoding encoding)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The empty using block disposes the response as soon as it arrives. Nothing
                    // from the response is read.
                    using (request.SendRequestWith(body, encoding)) { }
                }
                catch (WebException)
                {
                }
            });
        }

        /// <summary>
        /// The default case covers Xml, its alias XML, and any value not listed.
        /// </summary>
        public static string ToMediaType(this ContentType contentType)
        {
            switch (contentType)
            {
                case ContentType.XmlUtf8: return "application/xml; charset=utf-8";
                case ContentType.JSON: return "application/json";
                case ContentType.FormUrlEncoded: return "application/x-www-form-urlencoded";
                default: return "application/xml";
            }
        }

        /// <summary>Whether the response's media type, without parameters such as charset, is the one given.</summary>
        public static bool HasContentType(this HttpWebResponse response, ContentType contentType)
        {
            // Only the part before the first ';' is compared. For example, "application/json;
            // charset=utf-8" becomes "application/json". A null ContentType becomes "", which
            // matches no type.
            var mediaType = (response.ContentType ?? string.Empty).Split(';')[0].Trim();
            // Parameters are stripped from the expected type as well, so a check for XmlUtf8
            // accepts a plain "application/xml" response, and the reverse.
            return string.Equals(mediaType, contentType.ToMediaType().Split(';')[0], StringComparison.OrdinalIgnoreCase);
        }

        public static string GetStringContentAsUtf8(this HttpWebResponse response)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            // Disposing the reader also closes the response stream.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
