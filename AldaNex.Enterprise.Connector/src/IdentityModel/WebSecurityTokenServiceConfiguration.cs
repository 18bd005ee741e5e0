using System;

namespace AldaNex.Enterprise.IdentityModel
{
    /// <summary>
    /// Issuer-wide token settings. A relying party's own lifetime is capped by
    /// MaximumTokenLifetime; DefaultTokenLifetime applies when it has none.
    /// </summary>
    public class WebSecurityTokenServiceConfiguration
    {
        public TimeSpan DefaultTokenLifetime { get; set; }

        public string DefaultTokenType { get; set; }

        public TimeSpan MaximumTokenLifetime { get; set; }

        public string TokenIssuerName { get; set; }
    }
}
