using System;
using System.IO;
using System.Net;
using System.Text;

namespace AldaNex.Enterprise.Extensions
{
    public enum ContentType
    {
        Xml,
        XML = Xml,
        XmlUtf8,
        JSON,
        FormUrlEncoded
    }

    public static class HttpExtensions
    {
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
            var mediaType = (response.ContentType ?? string.Empty).Split(';')[0].Trim();
            return string.Equals(mediaType, contentType.ToMediaType().Split(';')[0], StringComparison.OrdinalIgnoreCase);
        }

        public static string GetStringContentAsUtf8(this HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
