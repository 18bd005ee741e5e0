using System;

namespace AldaNex.Enterprise.Net
{
    /// <summary>
    /// This static class takes care about base64url-decoding and encoding.
    /// 
    /// It is just like base64-encoding except:
    /// '+' is '-'
    /// '/' is '_'
    /// Trailing '=' are removed.
    /// </summary>
    public static class Base64Url
    {
        /// <summary>
        /// base64url encodes a byte array into a string.
        /// </summary>
        /// <param name="arg">the byte array to encode.</param>
        /// <returns>the base64url encoded string.</returns>
        public static string Encode(byte[] arg)
        {
            //We can safely use string version of Base64 encoding because base64 produces an ASCII string.
            return Convert.ToBase64String(arg).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// decodes a base64url string into a byte array.
        /// </summary>
        /// <param name="arg">the string to decode.</param>
        /// <returns>the bytes of the string.</returns>
        public static byte[] Decode(string arg)
        {
            //We can safely use string version of Base64 decoding because base64 produces an ASCII string.
            string s = arg;
            // Maps the URL-safe alphabet back to standard base64, because FromBase64String rejects
            // '-' and '_'.
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');

            // Base64 length must be a multiple of four, so a 6-character input gets "==" and a
            // 7-character one gets "=". A remainder of 1 cannot come from encoding and is
            // rejected.
            switch (s.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    s += ("==");
                    break;
                case 3:
                    s += ("=");
                    break;
                default:
                    throw new Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(s);
        }
    }
}
