/*
 * Builds a text by appending strings, each followed by '#', then hashes that text's bytes (UTF-8
 * unless another encoding is given) with SHA-1 or MD5. It returns the digest as bytes or as
 * lower-case hex. Append returns the builder so that calls chain, and the text is never cleared,
 * so each digest covers every value appended so far.
 */
using System.Security.Cryptography;
using System.Text;
using AldaNex.Enterprise.Extensions;
using log4net;

namespace AldaNex.Enterprise.Utils
{
    public class AldaNexDigestBuilder
    {
        HashAlgorithm hasher;
        StringBuilder builder = new StringBuilder();
        Encoding encoding = System.Text.Encoding.UTF8;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AldaNexDigestBuilder));
        public enum DigestAlgorithm
        {
            SHA1,
            MD5
        }

        public AldaNexDigestBuilder(DigestAlgorithm hashAlgorithm, Encoding enc = null)
        {
            switch (hashAlgorithm)
            {
                case DigestAlgorithm.SHA1:
                    hasher = new SHA1CryptoServiceProvider();
                    break;
                case DigestAlgorithm.MD5:
                    hasher = new MD5CryptoServiceProvider();
                    break;
                // Values outside the enum, such as a cast integer, fall back to SHA-1.
                default:
                    hasher = new SHA1CryptoServiceProvider();
                    break;
            }
            
            if (enc != null)
            {
                this.encoding = enc;
            }
        }

        public AldaNexDigestBuilder(HashAlgorithm hashAlgorithm)
        {
            // This constructor keeps the UTF-8 default encoding.
            this.hasher = hashAlgorithm; 
        }

        public AldaNexDigestBuilder Append(string value)
        {
            builder.Append(value);
            // Append("a").Append("b") yields "a#b#" while Append("ab").Append("") yields "ab##",
            // so the two inputs hash differently.
            builder.Append('#');
            return this;
        }

        public override string ToString()
        {
            return builder.ToString();
        }

        public byte[] DigestBytes()
        {
            return this.hasher.ComputeHash(this.encoding.GetBytes(this.builder.ToString()));
        }

        public string DigestAsHexString()
        {
            _logger.DebugFormat("Predigest: [{0}]", builder.ToString());
            return this.DigestBytes().ToHexStringLower();
        }
    }
}
