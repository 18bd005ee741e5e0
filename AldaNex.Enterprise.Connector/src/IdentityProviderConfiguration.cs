/*
 * Describes the connector's built-in identity provider: whether its HTTP listener runs, where it
 * listens, and how it issues tokens. Several properties prefer a Settings.Default value and fall
 * back to a field filled by the setter or the constructor. A fixed, shared map from directory
 * attributes to claim types feeds both GetClaimMapRepository and the relying party's subject
 * claim. The relying party and the token service both use a 60-minute JWT lifetime, with HMAC
 * credentials built from Base64SigningKey. GetListenerUrls joins each endpoint URL with the first
 * segment of AppBaseUrl to form listener prefixes.
 */
using Newtonsoft.Json;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.IdentityModel;
using AldaNex.Enterprise.IdentityModel.Models;
using AldaNex.Enterprise.IdentityModel.Repositories;
using AldaNex.Enterprise.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;

namespace AldaNex.Enterprise.Connector
{
    public class IdentityProviderConfiguration
    {
        private bool _isEnabled;

        /// <summary>
        /// Static, so every instance shares one map; AttributeClaimMap hands out this same
        /// dictionary, so changes made through it are seen by GetClaimMapRepository and by every
        /// other instance.
        /// </summary>
        private static readonly Dictionary<string, string> _attributeClaimMap = new Dictionary<string, string>()
        {
            { "objectGUID", "urn:aldanex:user:id" },
            { "distinguishedName", "urn:aldanex:user:distinguishedname" },
            { "mail", "urn:aldanex:user:email" },
            { "givenName", "urn:aldanex:user:givenname" },
            { "sn", "urn:aldanex:user:surname" },
                    { "memberOf", "urn:aldanex:user:memberof" },
                    { "sAMAccountName", "urn:aldanex:user:samaccountname" },
            { "userPrincipalName", "urn:aldanex:user:userprincipalname" },
        };

        /// <summary>
        /// Enable or disable all _Form services
        /// </summary>
        public bool IsEnabled
        {
            // A non-null EnableHttpListener setting always wins; the value given to the setter
            // counts only when that setting is null.
            get { return Settings.Default.EnableHttpListener ?? _isEnabled; }
            set { _isEnabled = value; }
        }
        public IDictionary<string, string> AttributeClaimMap { get { return _attributeClaimMap; } }



        private HashSet<string> _endpointUrls;
        /// <summary>
        /// Absolute Base URL for HTTPListener
        /// Example http://*:8080
        /// Example http://example.local/
        /// </summary>
        /// <remarks>"HttpListener url must end with '/'."</remarks>
        public ICollection<string> EndpointUrls
        {
            get
            {
                // Configured URLs win when there is at least one, and each read then builds a new
                // list, so items added to the returned collection are not kept. Otherwise the
                // case-insensitive set created in the constructor is returned.
                if (Settings.Default.HttpListenerUrls != null && Settings.Default.HttpListenerUrls.Count != 0)
                {
                    return Settings.Default.HttpListenerUrls.OfType<String>().ToList();
                }
                return _endpointUrls;
            }
        }

        /// <summary>
        /// If enabled, web services can use the client user credentials 
        /// for the LDAP connection when possible
        /// </summary>
        private bool _UseKerberosUnderSSO;
        public bool UseKerberosUnderSSO { get { return _UseKerberosUnderSSO; } set { _UseKerberosUnderSSO = value; } }




        private TimeSpan _semaphoreTimeout;
        /// <summary>
        /// If a new HTTP connection is not released by servicing processes 
        /// within this time span, ServiceUnavailable (503) status code is 
        /// returned to the remote party
        /// </summary>
        public TimeSpan SemaphoreTimeout { get { return _semaphoreTimeout; } set { _semaphoreTimeout = value; } }

        private string _appBaseUrl;
        /// <summary>
        /// A non-empty IdentityProviderAppBaseUrl setting overrides whatever was assigned,
        /// including the constructor's default.
        /// </summary>
        public string AppBaseUrl { get { return string.IsNullOrEmpty(Settings.Default.IdentityProviderAppBaseUrl) ? _appBaseUrl : Settings.Default.IdentityProviderAppBaseUrl; } set { _appBaseUrl = value; } }

        /// <summary>
        /// Must be a valid value for IdentityProviderConfiguration.Audience
        /// </summary>
        public string IssuerUri { get; set; }


        public string Audience { get; set; }

        public string ReplyToUrl { get; set; }

        /// <summary>
        /// Base-64 encoded key for encrypting and signing
        /// </summary>
        public string Base64SigningKey { get; set; }

        public int MaxConcurrentHttpListenerRequests { get; set; }

        public IdentityProviderConfiguration()
        {
            _endpointUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AppBaseUrl = "/aldanex/idp/";
            // Dns.GetHostEntry with an empty name resolves the local machine, so the issuer is
            // "urn:aldanex:windows:idp:" followed by that machine's host name.
            IssuerUri = "urn:aldanex:windows:idp:" + Dns.GetHostEntry(string.Empty).HostName;
            MaxConcurrentHttpListenerRequests = Settings.Default.MaxConcurrentHttpListenerRequests;
        }

        public IDirectoryAttributeClaimMapRepository GetClaimMapRepository()
        {
            // Ignores the relying-party argument and returns the shared attribute map for every
            // relying party.
            return new SimpleDirectoryAttributeClaimMapRepository((rp) => { return _attributeClaimMap; });
        }

        public SigningCredentials GetSigningCredentials()
        {
            // Creates new credentials from Base64SigningKey on each call, so the key in effect is
            // the one set when the method is called.
            return new HmacSigningCredentials(Base64SigningKey);
        }

        public IRelyingPartyRepository GetRelyingPartyRepository()
        {
            // Built once per call, and the repository's lambda returns this same instance for any
            // request; later changes to Audience, ReplyToUrl or the key need a new repository to
            // take effect.
            var relyingParty = new RelyingParty
            {
                AppliesToAddress = Audience,
                Name = "AldaNex",
                ReplyToAddress = ReplyToUrl,
                SigningCredentials = GetSigningCredentials(),
                // Must be a valid value for AttributeClaimMap.Value
                SubjectNameClaimType = _attributeClaimMap["objectGUID"],
                TokenLifetime = TimeSpan.FromMinutes(60),
                TokenType = "urn:ietf:params:oauth:token-type:jwt"
            };

            return new SimpleRelyingPartyRepository((r) => { return relyingParty; });
        }

        public WebSecurityTokenServiceConfiguration GetTokenServiceConfiguration()
        {
            // The default and maximum lifetimes are equal and match the relying party's 60
            // minutes.
            return new WebSecurityTokenServiceConfiguration
            {
                DefaultTokenLifetime = TimeSpan.FromMinutes(60),
                DefaultTokenType = "urn:ietf:params:oauth:token-type:jwt",
                MaximumTokenLifetime = TimeSpan.FromMinutes(60),
                TokenIssuerName = IssuerUri
            };
        }
        public string[] GetListenerUrls()
        {
            var endpoint = String.Empty;

            // With an empty AppBaseUrl the endpoint stays empty, and each listener becomes the
            // base URL plus one slash.
            if (!String.IsNullOrEmpty(AppBaseUrl))
            {
                // Only the first path segment of AppBaseUrl is kept, with its trailing slash. For
                // example, "/aldanex/idp/" gives "aldanex/".
                endpoint = AppBaseUrl.TrimStart('/', '\\');

                // When a slash follows the first character, the text is cut just after it; a value
                // with no slash, such as "idp", is used whole and then has no trailing slash.
                var slash = endpoint.IndexOf('/');
                if (slash > 0)
                {
                    endpoint = endpoint.Substring(0, slash + 1);
                }
            }
            var listners = new List<string>();
            foreach (var url in EndpointUrls)
            {
                listners.Add(url.TrimEnd('/', '\\') + "/" + endpoint);
            }
            return listners.ToArray();
        }

        #region IEquality Members

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // An obj of another type becomes null through the as cast and compares unequal.
            return Equals(this, obj as IdentityProviderConfiguration);
        }

        /// <summary>
        /// Compares the endpoint URLs as equal-sized collections holding the same items, the string
        /// properties ignoring case, IsEnabled and MaxConcurrentHttpListenerRequests;
        /// UseKerberosUnderSSO and SemaphoreTimeout are not compared.
        /// </summary>
        public bool Equals(IdentityProviderConfiguration x, IdentityProviderConfiguration y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null && y != null)
            {
                return false;
            }

            if (x != null && y == null)
            {
                return false;
            }

            // EndpointUrls is re-read on each access. Contains ignores case on the constructor's
            // set but is case-sensitive on a list built from settings.
            if (x.EndpointUrls.Count != y.EndpointUrls.Count || !x.EndpointUrls.All(ep => y.EndpointUrls.Contains(ep)))
            {
                return false;
            }

            if (!String.Equals(x.AppBaseUrl, y.AppBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!String.Equals(x.Audience, y.Audience, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!String.Equals(x.Base64SigningKey, y.Base64SigningKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (x.IsEnabled != y.IsEnabled)
            {
                return false;
            }

            if (!String.Equals(x.IssuerUri, y.IssuerUri, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!String.Equals(x.ReplyToUrl, y.ReplyToUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (x.MaxConcurrentHttpListenerRequests != y.MaxConcurrentHttpListenerRequests)
            {
                return false;
            }



            return true;
        }

        #endregion
    }
}
