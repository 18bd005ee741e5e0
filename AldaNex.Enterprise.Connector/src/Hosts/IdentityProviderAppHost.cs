/*
 * Hosts the SSO identity provider endpoint on a throttled HTTP listener. The constructor stores
 * the identity provider and directory configuration and the event service. Configure, called by
 * the ServiceStack host, registers them and the token service, maps the token and image routes
 * under AppBaseUrl, binds token requests to the caller's principal and restricts the endpoint
 * settings. Requests under AppBaseUrl require Windows authentication, and OPTIONS requests pass
 * anonymously. AddDirectory and ClearDirectories change which directories the container's single
 * claims repository uses.
 */
using Funq;
using System.Net;
using AldaNex.Enterprise.IdentityModel.Claims;
using AldaNex.Enterprise.IdentityModel.Repositories;
using AldaNex.Enterprise.IdentityModel;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Web;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.Logging;
using ServiceStack.ServiceHost;
using System.Reflection;
using ServiceStack.Logging.Log4Net;
using ServiceStack.WebHost.Endpoints.Formats;

namespace AldaNex.Enterprise.Connector.Hosts
{
    public class IdentityProviderAppHost : ThrottledHttpListenerAppHost
    {
        /// <summary>
        /// Read on every request by GetAuthenticationScheme for AppBaseUrl and the Kerberos flag,
        /// and by Configure for routes and repositories.
        /// </summary>
        private readonly IdentityProviderConfiguration _idpConfig;
        private readonly DirectoryServiceConfiguration _directoryConfig;
        private readonly IConnectorEventService _eventService;

        public IdentityProviderAppHost(IdentityProviderConfiguration idpConfig, DirectoryServiceConfiguration directoryConfig, IConnectorEventService eventService)
            : base("IdentityProviderAppHost", idpConfig.UseKerberosUnderSSO, idpConfig.SemaphoreTimeout, typeof(ThrottledHttpListenerAppHost).Assembly)
        {
            if (idpConfig == null)
                throw new System.ArgumentNullException("idpConfig");

            if (directoryConfig == null)
                throw new System.ArgumentNullException("directoryConfig");

            if (eventService == null)
                throw new System.ArgumentNullException("eventService");

            _idpConfig = idpConfig;
            _directoryConfig = directoryConfig;
            _eventService = eventService;
        }

        /// <summary>
        /// Picks the listener's authentication scheme per request. OPTIONS is anonymous so that
        /// CORS preflights, which browsers send without credentials, are not challenged. Other
        /// paths outside AppBaseUrl get the base class choice.
        /// </summary>
        protected override AuthenticationSchemes GetAuthenticationScheme(HttpListenerRequest request)
        {
            if (request.HttpMethod == "OPTIONS")
            {
                return AuthenticationSchemes.Anonymous;
            }
            else if (request.Url.AbsolutePath.StartsWith(_idpConfig.AppBaseUrl))
            {
                // IntegratedWindowsAuthentication negotiates Kerberos or NTLM; without the
                // Kerberos flag only NTLM is offered.
                if (_idpConfig.UseKerberosUnderSSO)
                {
                    return AuthenticationSchemes.IntegratedWindowsAuthentication;
                }
                else
                {
                    return AuthenticationSchemes.Ntlm;
                }
            }
            else
            {
                return base.GetAuthenticationScheme(request);
            }
        }

        public override void Configure(Container container)
        {
            // Register connector event service
            container.Register<IConnectorEventService>(_eventService);

            // Register with the IoC container
            container.Register<IRelyingPartyRepository>(_idpConfig.GetRelyingPartyRepository());
            container.Register<IDirectoryAttributeClaimMapRepository>(_idpConfig.GetClaimMapRepository());
            // Created on first Resolve and then reused for the container's lifetime. This way
            // AddDirectory, ClearDirectories and every other resolver get the same repository
            // instance.
            container.Register<IClaimsRepository>(c =>
                {
                    // Create an initially empty directory-service based repository; the Bridge
                    // will populate it using the directory services we give it elsewhere.
                    return new DirectoryServiceClaimsRepository(
                        _directoryConfig.CreateDirectoryService(), // source ctor creates empty dir ops reference collection; populated by bridge during init
                        c.Resolve<IDirectoryAttributeClaimMapRepository>(),
                        _idpConfig.IssuerUri
                    );
                }).ReusedWithin(ReuseScope.Container);

            container.Register<WebSecurityTokenServiceConfiguration>(_idpConfig.GetTokenServiceConfiguration());

            // Register services & configure
            container.RegisterAutoWired<WebSecurityTokenService>();
            container.RegisterAutoWired<IdentityProviderService>();

            this.RegisterService<IdentityProviderService>(_idpConfig.AppBaseUrl);

            // Setup routes manually; [Route] attributes on IService implementation in a seperate DLL doesn't get picked up
            Routes
                .Add<WebSecurityTokenRequest>(_idpConfig.AppBaseUrl, "GET,OPTIONS")
                .Add<ImageRequest>(_idpConfig.AppBaseUrl + ".png", "GET");

            // Request binders - support anonymous client's with OPTIONS verb ; no credentials; no auth header
            RequestBinders.Add(typeof(WebSecurityTokenRequest), (httpReq) =>
                {
                    var principal = httpReq.GetPrincipal();

                    // OPTIONS requests get an anonymous principal whatever the listener supplied.
                    // For other verbs a null principal also becomes anonymous. A principal that is
                    // not a ClaimsPrincipal becomes null through the 'as' cast.
                    if (httpReq.HttpMethod == "OPTIONS")
                    {
                        return new WebSecurityTokenRequest
                        {
                            Principal = AnonymousClaimsPrincipal.Create()
                        };
                    }
                    else
                    {
                        return new WebSecurityTokenRequest
                        {
                            Principal = principal == null ? AnonymousClaimsPrincipal.Create() : principal as System.Security.Claims.ClaimsPrincipal
                        };
                    }
                });

            // Configure ServiceStack for STS
            this.SetConfig(new EndpointHostConfig
            {
                LogFactory = new Log4NetFactory(false),

                // Disable other endpoints
                EnableFeatures = Feature.Html | Feature.RequestInfo,

                // Don't want JSONP, but will force more security via CORS in production.
                AllowJsonpRequests = false,

                AppendUtf8CharsetOnContentTypes = new System.Collections.Generic.HashSet<string>() { "text/html" },
                DefaultContentType = "text/html",
                MetadataVisibility = EndpointAttributes.None,
                WriteErrorsToResponse = false,
                GlobalResponseHeaders = 
                {
                    { "Access-Control-Allow-Origin", "*" },
                    { "Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS" },
                    { "Access-Control-Allow-Headers", "X-PINGOTHER" }
                },

                MapExceptionToStatusCode =
                {
                    { typeof(Microsoft.IdentityModel.SecurityTokenService.FailedAuthenticationException), 401 },
                    { typeof(Microsoft.IdentityModel.SecurityTokenService.FailedRequiredClaimsException), 401 },
                    { typeof(Microsoft.IdentityModel.SecurityTokenService.NoMatchInScopeException), 400 },
                    { typeof(Microsoft.IdentityModel.SecurityTokenService.InvalidRequestException), 400 }, 
                    { typeof(Microsoft.IdentityModel.SecurityTokenService.RequestException), 400 } 
                },
                DebugMode = false
            });

            // HtmlFormat settings are static, so these titles and the template apply to every HTML
            // response in the process. HtmlTitleFormat fills two placeholders.
            HtmlFormat.TitleFormat = "AldaNex SSO Identity Provider - {0}";
            HtmlFormat.HtmlTitleFormat = "AldaNex SSO Identity Provider - <i>{0}</i> on <b>{1}</b>";
            HtmlFormat.HtmlTemplate = Web.Templates.HtmlFormat.Template;
        }


        /// <summary>
        /// Listens on the URLs taken from the identity provider configuration.
        /// </summary>
        public void Start()
        {
            Start(_idpConfig.GetListenerUrls());
        }

        internal void AddDirectory(Enterprise.DirectoryServices.DirectoryService directoryService)
        {
            // Does nothing before a container exists. Otherwise resolving creates the claims
            // repository if it does not yet exist, and both Resolve calls return the same reused
            // instance.
            if (Container != null && Container.Resolve<IClaimsRepository>() != null)
            {
                Container.Resolve<IClaimsRepository>().AddDirectory(directoryService);
            }
        }

        internal void ClearDirectories()
        {
            // Uses the same guard as AddDirectory, so it acts on the repository instance that
            // AddDirectory filled.
            if (Container != null && Container.Resolve<IClaimsRepository>() != null)
            {
                Container.Resolve<IClaimsRepository>().ClearDirectories();
            }
        }
    }
}
