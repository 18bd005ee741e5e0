using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.Connector.Validators
{
    /// <summary>
    /// Callback used by the connector's outgoing HTTPS requests to decide whether a server
    /// certificate is accepted; behaviour depends on the ValidateSSLCertificate setting.
    /// </summary>
    public class ServerCertificateValidator
    {
        private readonly ILog _logger;
        private ConnectorConfiguration _connectorConfig { get; }

        /// <summary>
        /// Static, so shared by every instance: certificate details are logged once per distinct
        /// certificate hash across all validators, not once per instance.
        /// </summary>
        private static string _lastLoggedCertHash;

        public ServerCertificateValidator(ConnectorConfiguration connectorConfig)
        {
            _logger = LogManager.GetLogger(typeof(ServerCertificateValidator));
            _connectorConfig = connectorConfig;
        }

        /// <summary>
        /// Default callback for validating server certificates.
        /// </summary>
        /// <param name="sender"> The sender object passed in from the corresponding SslStream.AuthenticateAsClient(Async) call.</param>
        /// <param name="certificate">The certificate used to authenticate the remote party.</param>
        /// <param name="chain">The certificate chain.</param>
        /// <param name="sslPolicyErrors">One or more errors associated with the remote certificate.</param>
        /// <returns>A System.Boolean value that determines whether the specified certificate is accepted for authentication.
        /// true to accept; otherwise, false.</returns>
        public bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if(_connectorConfig.ValidateSSLCertificate)
            {
                // Logs details only when the presented certificate differs from the last one
                // logged, keeping repeated handshakes to the same server out of the debug log.
                if(_lastLoggedCertHash == null || _lastLoggedCertHash != certificate.GetCertHash().ToHexStringUpper())
                {
                    _lastLoggedCertHash = certificate.GetCertHash().ToHexStringUpper();

                    _logger.Debug(certificate.CertificateDetails());
                    _logger.Debug(chain.CertificateChainDetails());
                }

                // CHeck if cert is valid yet
                DateTime effectiveDateDt = DateTime.MinValue;
                // A certificate whose effective date is in the future is rejected before pinning
                // or policy checks; if the date string fails to parse the check is skipped.
                if(DateTime.TryParse(certificate.GetEffectiveDateString(), out effectiveDateDt) && effectiveDateDt > DateTime.Now)
                {
                    return false;
                }

                // Pinning applies only when at least one hash is configured; with none, acceptance
                // rests on sslPolicyErrors alone.
                if(_connectorConfig.PinnedCertificateHashes != null && _connectorConfig.PinnedCertificateHashes.Length > 0)
                {
                    // Check the pinned certificates
                    HashSet<string> hashes = new HashSet<string>();

                    // Get all the cert hashes starting with the server certificate and each element in the chain.
                    hashes.Add(certificate.GetCertHash().ToHexStringUpper());

                    // Any element of the chain may match a pin, so pinning an intermediate or root
                    // certificate accepts every server it signs.
                    foreach (var element in chain.ChainElements)
                    {
                        if (element.Certificate != null)
                        {
                            hashes.Add(element.Certificate.GetCertHash().ToHexStringUpper());
                        }
                    }

                    // Hashes are compared as upper-case hex strings, so configured pins must use
                    // the same form to match.
                    if (!_connectorConfig.PinnedCertificateHashes.Any(hash => hashes.Contains(hash)))
                    {
                        this._logger.Error("Certificate does not match pinned certificate hash");
                        return false;
                    }
                }

                // A pin match does not override policy errors; the certificate must still pass
                // normal chain validation.
                return sslPolicyErrors == SslPolicyErrors.None;
            }
            else
            {
                // With validation turned off no date or pin checks run, but policy errors still
                // reject the certificate.
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        }

    }
}
