/*
 * Builds the connector's runtime settings from Settings.Default and gives value equality over
 * them. The constructor reads the API, mux and timeout settings and parses the two mux addresses
 * into HostPort pairs, with 443 as the default port. It also turns the pinned-hash and
 * domain-controller settings into arrays. Assigning a non-empty ApiKey derives ApiEncryptionKey
 * through the private SHA1 and StringToByteArray helpers. Equals and GetHashCode compare or
 * combine a chosen subset of the members, and HostPort supplies the host:port text that both use.
 */
using Newtonsoft.Json;
using AldaNex.Enterprise.Connector.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AldaNex.Enterprise.Connector.Workers.ListenerWorker;

namespace AldaNex.Enterprise.Connector
{
    /// <summary>
    /// Acts both as the value and as its own IEqualityComparer; the Equals and GetHashCode
    /// overrides forward to the two-argument comparer methods, passing this as the first argument.
    /// </summary>
    public class ConnectorConfiguration : IEqualityComparer<ConnectorConfiguration>
    {
        public Uri ApiBaseUrl { get; set; }

        public HostPort SuperMuxUri { get; set; }

        public HostPort MuxUri { set; get; }

        public bool SuperMuxUseSecure { get; set; }

        /// <summary>
        /// Stays null when the PinnedCertificateHash setting is blank or whitespace; otherwise it
        /// holds the upper-cased entries.
        /// </summary>
        public String[] PinnedCertificateHashes { get; set; }

        /// <summary>
        /// Get-only, so only the constructor sets it; after construction it is never null, and it
        /// holds an empty array when the setting has no entries.
        /// </summary>
        public String[] DomainControllerWhiteList { get; }

        private string _apiKey;
        public string ApiKey
        {
            get
            {
                return _apiKey;
            }
            set
            {
                _apiKey = value;
                // A null or empty key leaves ApiEncryptionKey as it was, so clearing the key does
                // not clear the derived key.
                if (!string.IsNullOrEmpty(value))
                {
                    // SHA1 yields 20 bytes, which become 40 hex characters. Lower-casing them and
                    // keeping the first 32 gives a 32-character string, so the key is always 32
                    // bytes, each the ASCII code of a hex digit character.
                    var shaText = SHA1(_apiKey).ToLower().Substring(0, 32);
                    ApiEncryptionKey = StringToByteArray(shaText);
                }
            }
        }
        public byte[] ApiEncryptionKey { get; private set; }

        public string DirectoryId { get; set; }

        public string Id { get; set; }

        private string _directoryToken;
        public string DirectoryToken
        {
            // Fetched from DirectoryTokenMgr on every read, independent of the backing field.
            get { return DirectoryTokenMgr.GetDirectoryToken_static(); }
            set
            {
                // Any assigned value is discarded and only the backing field is cleared, so what
                // the getter returns does not change.
                _directoryToken = null;
            }
        }

        /// <summary>
        /// Maximum amount of time in <seconds> allotted for processes within controller to stop
        /// Compared with the TickCount function which specifies an Int32, the maximum timeout is 24 days, 20 hours, 31 minutes, and 23.647 seconds.
        /// </summary>
        public TimeSpan ControllerStopTimeout { get; private set; }

        /// <summary>
        /// If true, upon completion of a registered log entry
        /// being sent to OL log service, the log will be uploaded
        /// to S3 using the uri at AldaNex/UploadLog
        /// </summary>
        public bool UploadLogThroughAldaNex { get; set; }

        public ConnectorConfiguration()
        {
            ApiBaseUrl = new Uri(Settings.Default.ApiBaseUrl);

            SuperMuxUri = new HostPort(Settings.Default.SuperMuxUri, 443);

            SuperMuxUseSecure = Settings.Default.SuperMuxUseSecure;

            MuxUri = new HostPort(Settings.Default.MuxUri, 443); ;
         

            // ApiKey's setter skips empty values, so this line leaves ApiEncryptionKey alone; the
            // next line sets it to an empty array explicitly.
            ApiKey = String.Empty;

            ApiEncryptionKey = new Byte[0];

            DirectoryId = String.Empty;

            Id = String.Empty;

            // Has no effect on later DirectoryToken reads, since the setter ignores its value.
            DirectoryToken = String.Empty;

            ControllerStopTimeout = Settings.Default.ControllerStopTimeout;

            UploadLogThroughAldaNex = Settings.Default.UploadLogThroughAldaNex;



            // Certificate validation is off only when the API base URL contains "aldanex.local",
            // compared without regard to case.
            ValidateSSLCertificate = Settings.Default.ApiBaseUrl.IndexOf("aldanex.local", StringComparison.OrdinalIgnoreCase) == -1;

            // Setup PinnedCertificateHashes if they are configured
            if (!string.IsNullOrWhiteSpace(Settings.Default.PinnedCertificateHash))
            {
                // For example, "ab12, cd34;ef56" becomes ["AB12", "CD34", "EF56"]; the empty piece
                // between "," and " " is dropped by RemoveEmptyEntries.
                PinnedCertificateHashes = Settings.Default.PinnedCertificateHash
                                            .ToUpper()
                                            .Split(new[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (Settings.Default.DomainControllerWhiteList.Count > 0)
            {
                // Copies the configured entries into a new array, so later changes to the setting
                // collection do not alter this property's contents.
                DomainControllerWhiteList = new String[Settings.Default.DomainControllerWhiteList.Count];
                Settings.Default.DomainControllerWhiteList.CopyTo(DomainControllerWhiteList, 0);
            }
            else
            {
                DomainControllerWhiteList = new String[0];
            }
        }



        /// <summary>
        /// Maps each character to one byte by keeping the low eight bits of its code; every
        /// hex-digit character passed in here fits in one byte.
        /// </summary>
        private byte[] StringToByteArray(string st)
        {
            byte[] bytes = new byte[st.Length];
            for (int i = 0; i < st.Length; i++)
            {
                bytes[i] = (byte)st[i];
            }
            return bytes;
        }

        /// <summary>
        /// Hashes the ASCII-encoded bytes of input and returns the digest as upper-case hex, two
        /// characters per byte; characters outside ASCII are replaced by the ASCII encoder before
        /// hashing.
        /// </summary>
        private String SHA1(String input)
        {
            byte[] inBuff = Encoding.ASCII.GetBytes(input);
            using (SHA1CryptoServiceProvider SHA1 = new SHA1CryptoServiceProvider())
            {
                byte[] hash = SHA1.ComputeHash(inBuff);
                String hashText = "";
                foreach (byte b in hash)
                {
                    hashText += b.ToString("X2");
                }

                return hashText;
            }
        }
        #region IEquality Members

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // An obj of another type becomes null through the as cast, and the comparer's null
            // checks then return false.
            return Equals(this, obj as ConnectorConfiguration);
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        /// <summary>
        /// Compares ApiBaseUrl, both mux addresses, SuperMuxUseSecure, ApiKey, ApiEncryptionKey
        /// byte by byte, DirectoryId, DirectoryToken and ControllerStopTimeout. Id,
        /// UploadLogThroughAldaNex, PinnedCertificateHashes, DomainControllerWhiteList,
        /// ValidateSSLCertificate and MuxService do not affect the result.
        /// </summary>
        public bool Equals(ConnectorConfiguration x, ConnectorConfiguration y)
        {
            // Also covers both arguments being null, which counts as equal.
            if (ReferenceEquals(x, y))
            {
                return true; // this should be very fast, if it is we are done = true!
            }

            if (x == null && y != null)
            {
                return false;
            }

            if (x != null && y == null)
            {
                return false;
            }

            if (!x.ApiBaseUrl.Equals(y.ApiBaseUrl))
            {
                return false;
            }

            // HostPort values are compared by their host:port text, ignoring case, so "Mux:443"
            // and "mux:443" match.
            if (String.Compare(x.SuperMuxUri.ToString(), y.SuperMuxUri.ToString(), StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (String.Compare(x.MuxUri.ToString(), y.MuxUri.ToString(), StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (x.SuperMuxUseSecure != y.SuperMuxUseSecure)
            {
                return false;
            }


            // The key, directory id and token texts are compared without regard to case.
            if (String.Compare(x.ApiKey, y.ApiKey, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (!x.ApiEncryptionKey.SequenceEqual(y.ApiEncryptionKey))
            {
                return false;
            }

            if (String.Compare(x.DirectoryId, y.DirectoryId, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            // Both reads go through the same static DirectoryTokenMgr call rather than through
            // per-instance state.
            if (String.Compare(x.DirectoryToken, y.DirectoryToken, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (x.ControllerStopTimeout != y.ControllerStopTimeout)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Combines the same members that Equals compares, in the same order, through
        /// CombineHashCode. Null string and array members are replaced by empty values before
        /// combining, while a null argument throws ArgumentNullException.
        /// </summary>
        public int GetHashCode(ConnectorConfiguration obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return
                // Start with 0, each composed element takes the previous hash into account
                0.GetHashCode()
                    .CombineHashCode(obj.ApiBaseUrl)
                    .CombineHashCode(obj.SuperMuxUri.ToString())
                    .CombineHashCode(obj.MuxUri.ToString())
                    .CombineHashCode(obj.SuperMuxUseSecure)
                    .CombineHashCode(obj.ApiKey ?? string.Empty) // do not forget to handle null elements, they must not be nullreference bombs
                    .CombineHashCode(obj.ApiEncryptionKey ?? new Byte[0])
                    .CombineHashCode(obj.DirectoryId ?? string.Empty)
                    .CombineHashCode(obj.DirectoryToken ?? string.Empty)
                    .CombineHashCode(obj.ControllerStopTimeout)
                ;
        }
        #endregion

        /// <summary>
        /// If true, ApiBaseurl is validated for a public or signed certificate
        /// </summary>
        public bool ValidateSSLCertificate { get; set; }
        public Workers.ListenerWorker.AbstractListenWorker.MuxType MuxService { get; set; }
    }

    /// <summary>
    /// Holds a host name and a port parsed from one configuration string.
    /// </summary>
    public class HostPort
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// "mux.example:8443" gives Host "mux.example" and Port 8443, while "mux.example" with
        /// defaultPort 443 gives Port 443. Only the first two colon-separated parts are read, and
        /// Int32.Parse throws if the port text is not a number.
        /// </summary>
        public HostPort(string config, int defaultPort)
        {
            if (config.Contains(':'))
            {
                var bits = config.Split(':');

                Host = bits[0];
                Port = Int32.Parse(bits[1]);
            }
            else
            {
                Host = config;
                Port = defaultPort;
            }
        }
        /// <summary>
        /// Produces the host:port text that ConnectorConfiguration's Equals and GetHashCode use,
        /// for example "mux.example:443".
        /// </summary>
        public string ToString()
        {
            return Host + ":" + Port;
        }
    }
}
