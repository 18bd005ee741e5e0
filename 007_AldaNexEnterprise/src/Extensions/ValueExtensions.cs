using System;
using System.Linq;
using System.Threading;
using System.Xml;

namespace AldaNex.Enterprise.Extensions
{
    public static class ValueExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsGuid(this string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }

        /// <summary>The Guid the text holds, or null.</summary>
        public static Guid? ToGuid(this string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid) ? guid : (Guid?)null;
        }

        /// <summary>The parsed XML, or null for empty text.</summary>
        public static XmlDocument ToXmlDocument(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        /// <summary>The DN form "&lt;GUID=...&gt;" that finds an object by its objectGUID.</summary>
        public static string ToDN(this Guid guid)
        {
            return string.Format("<GUID={0}>", guid.ToString("D"));
        }

        public static string ToBase64String(this Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray());
        }

        public static string ToHexStringLower(this byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        public static string ToHexStringUpper(this byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        public static string ConvertToYesNo(this bool value)
        {
            return value ? "Yes" : "No";
        }

        /// <summary>Like "1d 02:03:04.005", the days only when there are any.</summary>
        public static string ToStringX(this TimeSpan span)
        {
            return span.Days > 0 ? span.ToString(@"d\d\ hh\:mm\:ss\.fff") : span.ToString(@"hh\:mm\:ss\.fff");
        }

        /// <summary>Whether the handle is signalled, without waiting.</summary>
        public static bool NonBlockIsSet(this WaitHandle handle)
        {
            return handle.WaitOne(0);
        }

        /// <summary>The URL with every query value replaced by "***", so keys and tokens stay out of logs.</summary>
        public static string ToObfuscatedUrl(this Uri uri)
        {
            if (uri == null)
                return string.Empty;
            if (string.IsNullOrEmpty(uri.Query))
                return uri.ToString();
            var query = uri.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=')[0] + "=***");
            return uri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query);
        }
    }
}
