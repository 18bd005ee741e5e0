using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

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

        /// <summary>The first four characters and asterisks for the rest, for logs.</summary>
        public static string Mask(this string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= 4)
                return new string('*', value == null ? 0 : value.Length);
            return value.Substring(0, 4) + new string('*', value.Length - 4);
        }

        /// <summary>The token's text, or null for a missing or null token.</summary>
        public static string ToSafeString(this JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        /// <summary>Type and message of the exception and of each inner exception, one line each.</summary>
        public static string GetInnerExceptionDetails(this Exception exception)
        {
            var details = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
                details.AppendFormat("{0}: {1}\r\n", e.GetType().FullName, e.Message);
            return details.ToString();
        }

        public static string CertificateDetails(this X509Certificate certificate)
        {
            if (certificate == null)
                return "No certificate";
            return string.Format("Subject: {0} | Issuer: {1} | Valid: {2} - {3} | Hash: {4}", certificate.Subject, certificate.Issuer,
                certificate.GetEffectiveDateString(), certificate.GetExpirationDateString(), certificate.GetCertHashString());
        }

        public static string CertificateChainDetails(this X509Chain chain)
        {
            if (chain == null)
                return "No chain";
            var details = new StringBuilder();
            foreach (var element in chain.ChainElements)
            {
                details.AppendLine(element.Certificate.CertificateDetails());
                foreach (var status in element.ChainElementStatus)
                    details.AppendLine("\t" + status.Status + ": " + status.StatusInformation);
            }
            return details.ToString();
        }
    }
}
