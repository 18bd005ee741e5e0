/*
 * Checks the identity provider in two ways. The first rewrites the console's sso_idp configuration
 * and reloads it, so the console's own listener must start, answer OPTIONS, and stop again after
 * the original is restored. The next ones start an AnonymousHost in process on the port after the
 * console's and check its status codes: 300 for service errors, 415, 503 when the only slot is
 * held past the semaphore timeout, and 404. The last builds a WebSecurityTokenService directly
 * against the test directory. It validates the signed JWT from the form it returns with the same
 * issuer, audience and symmetric key. Every configuration here comes from the shared constants.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Connector.Hosts;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.IdentityModel;
using AldaNex.Enterprise.IdentityModel.Repositories;
using AldaNex.Enterprise.IdentityModel.Templates;
using AldaNex.Enterprise.Models;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Security.Tests
{
    [Collection("connector")]
    public class IdentityProviderTests
    {
        /// <summary>
        /// Each of these values is both written into the provider's configuration and checked in
        /// the tokens and forms it returns.
        /// </summary>
        private const string Issuer = "urn:aldanex:test:idp", Audience = "https://sso.aldanex.test/", ConsumerUrl = "https://sso.aldanex.test/consume";

        /// <summary>
        /// The key is 32 ASCII bytes in base64, that is a 256-bit symmetric key. It is used both to
        /// sign tokens and, in the last test, to validate them.
        /// </summary>
        private static readonly string Key = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef"));

        /// <summary>The console's listener takes the port after the cloud stand-in's two, the hosts started here the next.</summary>
        private static readonly int ConsolePort = new Uri(ConnectorFixture.CloudUrl).Port + 2, HostPort = ConsolePort + 1;

        private readonly ConnectorFixture _connector;

        /// <summary>
        /// The timeout makes a hung listener fail the request rather than block the test.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public IdentityProviderTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        /// <summary>The identity provider's host, answering every request anonymously: HttpListener has no Windows authentication off Windows.</summary>
        private class AnonymousHost : IdentityProviderAppHost
        {
            /// <summary>
            /// MaxConcurrentRequests and the request handler are set before Init and Start run. A
            /// null onRequest adds no handler.
            /// </summary>
            public AnonymousHost(TimeSpan semaphoreTimeout, int maxConcurrentRequests, Action<HttpListenerContext> onRequest = null)
                : base(Idp(semaphoreTimeout), new DirectoryServiceConfiguration(), new ConnectorEventService(new ConnectorConfiguration()))
            {
                MaxConcurrentRequests = maxConcurrentRequests;
                ReceiveWebRequest += onRequest;
                Init();
                Start();
            }

            /// <summary>
            /// Each request gets the anonymous scheme, so the listener never challenges for
            /// credentials and the service sees no Windows user.
            /// </summary>
            protected override AuthenticationSchemes GetAuthenticationScheme(HttpListenerRequest request)
            {
                return AuthenticationSchemes.Anonymous;
            }
        }

        /// <summary>
        /// The endpoint uses HostPort, so AnonymousHost listens there. The semaphore timeout is the
        /// only value that varies between callers.
        /// </summary>
        private static IdentityProviderConfiguration Idp(TimeSpan semaphoreTimeout)
        {
            var idp = new IdentityProviderConfiguration { IssuerUri = Issuer, Audience = Audience, ReplyToUrl = ConsumerUrl, Base64SigningKey = Key, SemaphoreTimeout = semaphoreTimeout };
            idp.EndpointUrls.Add("http://127.0.0.1:" + HostPort + "/");
            return idp;
        }

        /// <summary>
        /// Returns null when the request itself fails, for example when it is refused because
        /// nothing listens or when it times out, since .Result wraps that in AggregateException.
        /// The WaitFor loops rely on null to see a listener come up or go down. Error status codes
        /// still return a response.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string url, string contentType = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (contentType != null)
                request.Content = new StringContent("", Encoding.UTF8, contentType);
            try
            {
                return _http.SendAsync(request).Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        private static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void Sso_configuration_starts_the_listener_that_answers_options_and_asks_gets_for_windows_auth()
        {
            var appUrl = "http://127.0.0.1:" + ConsolePort + "/aldanex/idp/";
            var original = File.ReadAllText(_connector.ConfigFile);
            // Singleline lets .* span line breaks. Because .* is greedy, everything up to the last
            // closing sso_idp tag is replaced. The new element enables the provider on ConsolePort
            // under /aldanex/idp/.
            File.WriteAllText(_connector.ConfigFile, Regex.Replace(original, "<sso_idp .*</sso_idp>", "<sso_idp enabled=\"true\"><endpoints appBaseUrl=\"/aldanex/idp/\"><endpoint url=\"http://127.0.0.1:" + ConsolePort + "/\" /></endpoints>"
                + "<issuer>" + Issuer + "</issuer><audience>" + Audience + "</audience><consumer_url>" + ConsumerUrl + "</consumer_url><signing_key format=\"base64\">" + Key + "</signing_key></sso_idp>", RegexOptions.Singleline));
            // The finally block restores the original file and reloads it even when an assert
            // fails, so later tests see the console unchanged.
            try
            {
                Assert.Equal("ok", (string)_connector.Command("{\"cmd\":\"reload_config\"}")["result"]);
                HttpResponseMessage options = null;
                // The listener starts after the reload reply, so OPTIONS is retried until any
                // response arrives.
                ConnectorFixture.WaitFor(() => (options = Send(HttpMethod.Options, appUrl)) != null, "the identity provider's listener");

                Assert.Equal(HttpStatusCode.OK, options.StatusCode);
                Assert.True(options.Headers.CacheControl.NoCache && options.Headers.CacheControl.NoStore);
                Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("text/html; charset=utf-8", options.Content.Headers.ContentType.ToString());
                Assert.Contains("AldaNex SSO Identity Provider - <i>WebSecurityTokenRequest</i>", Text(options));

                // The other paths need NTLM, which HttpListener has only on Windows; here it refuses them itself.
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, appUrl).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, appUrl + ".png").StatusCode);
            }
            finally
            {
                File.WriteAllText(_connector.ConfigFile, original);
                _connector.Command("{\"cmd\":\"reload_config\"}");
            }
            // Waiting until requests fail again frees the port before other tests run.
            ConnectorFixture.WaitFor(() => Send(HttpMethod.Options, appUrl) == null, "the listener to stop");
        }

        [Fact]
        public void Png_answers_300_with_the_System_Drawing_error_off_Windows()
        {
            // The host allows 10 concurrent requests and waits up to 5 seconds for a slot, so this
            // single request is never throttled.
            using (new AnonymousHost(TimeSpan.FromSeconds(5), 10))
            {
                var png = Send(HttpMethod.Get, "http://127.0.0.1:" + HostPort + "/aldanex/idp/.png");

                Assert.Equal(HttpStatusCode.MultipleChoices, png.StatusCode);
                Assert.True(png.Headers.CacheControl.NoCache && png.Headers.CacheControl.NoStore);
                // System.Drawing.Common (GDI+) works only on Windows; the service answers its exception's message.
                Assert.Equal("The type initializer for 'Windows.Win32.PInvokeGdiPlus' threw an exception.", Text(png));
            }
        }

        [Fact]
        public void Token_get_without_a_windows_user_answers_300_and_other_media_types_415()
        {
            using (new AnonymousHost(TimeSpan.FromSeconds(5), 10))
            {
                var url = "http://127.0.0.1:" + HostPort + "/aldanex/idp/";
                var get = Send(HttpMethod.Get, url);

                // FailedAuthenticationException maps to 401 (MapExceptionToStatusCode), but the service catches it first.
                Assert.Equal(HttpStatusCode.MultipleChoices, get.StatusCode);
                Assert.Equal("The caller is not authenticated.", Text(get));
                // A GET that carries a JSON content type is refused with 415.
                Assert.Equal(HttpStatusCode.UnsupportedMediaType, Send(HttpMethod.Get, url, "application/json").StatusCode);
            }
        }

        [Fact]
        public async Task Request_past_the_semaphore_timeout_gets_503_and_an_unknown_path_404()
        {
            // There is one slot and a 300 ms semaphore timeout. The handler holds the first
            // request for up to 20 seconds until release is set.
            var release = new ManualResetEventSlim();
            using (var host = new AnonymousHost(TimeSpan.FromMilliseconds(300), 1, c => release.Wait(TimeSpan.FromSeconds(20))))
            {
                var held = _http.GetAsync("http://127.0.0.1:" + HostPort + "/aldanex/unknown");
                // A request count of 1 shows the held request already occupies the only slot
                // before the second request is sent.
                ConnectorFixture.WaitFor(() => host.TotalRequestCount == 1, "the first request to take the only slot", 10);

                // The second request cannot get the slot within 300 ms, so it is answered 503.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(HttpMethod.Get, "http://127.0.0.1:" + HostPort + "/aldanex/idp/.png").StatusCode);
                release.Set();
                // Once released, the first request finishes, and its unknown path answers 404.
                Assert.Equal(HttpStatusCode.NotFound, (await held).StatusCode);
            }
        }

        [Fact]
        public void Issue_signs_the_directory_claims_of_a_DC_user_for_the_audience_for_60_minutes()
        {
            // No listener is started here, so this configuration only feeds the token service.
            var idp = Idp(TimeSpan.Zero);
            // Kerberos needs the DC's name, as in the console's settings (LdapConnectionUseServerDnsName).
            using var directory = new DirectoryService(new LdapConnectionConfiguration { DnsDomainName = "test.aldanex.lan", NTDomainName = "TEST", UseServerDnsName = true, ConnectionTimeout = TimeSpan.FromSeconds(30) });
            // The claims repository reads the user from the directory and maps attributes to
            // claims through the provider's claim map, under this issuer.
            var service = new WebSecurityTokenService(idp.GetTokenServiceConfiguration(), idp.GetRelyingPartyRepository(), new DirectoryServiceClaimsRepository(directory, idp.GetClaimMapRepository(), Issuer));
            // A non-empty authentication type makes the ClaimsIdentity count as authenticated. The
            // Name claim carries the account in DOMAIN\name form.
            Func<string, WebSecurityTokenRequest> request = name => new WebSecurityTokenRequest { Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "Negotiate")) };

            var form = WebTokenResponse.GetHtmlPostForm(service.Issue(request(@"TEST\alice.anders")));

            Assert.Contains("<form method=\"post\" action=\"" + ConsumerUrl + "\">", form);
            // Takes the JWT from the hidden token field of the post form. If it is missing, the
            // empty string fails validation.
            var jwt = Regex.Match(form, "name=\"token\" value=\"([^\"]+)\"").Groups[1].Value;
            SecurityToken validated;
            // Validation checks the signature with the same key, plus the issuer, the audience and
            // the lifetime.
            new JwtSecurityTokenHandler().ValidateToken(jwt, new TokenValidationParameters { ValidIssuer = Issuer, ValidAudience = Audience, IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(Key)) }, out validated);
            var token = (JwtSecurityToken)validated;
            Func<string, string> claim = type => token.Claims.Single(c => c.Type == type).Value;
            Assert.Equal(TimeSpan.FromMinutes(60), token.ValidTo - token.ValidFrom);
            Assert.Equal("alice.anders", claim("urn:aldanex:user:samaccountname"));
            Assert.Equal("alice.anders@test.aldanex.lan", claim("urn:aldanex:user:email"));
            Assert.Equal("CN=Sales Team,OU=Sales,DC=test,DC=aldanex,DC=lan", claim("urn:aldanex:user:memberof"));
            // The subject equals the user id claim and must parse as a GUID.
            Assert.Equal(claim("urn:aldanex:user:id"), claim("sub"));
            Assert.True(Guid.TryParse(claim("sub"), out _));

            // An account the directory does not know gives no required claims, and Issue throws.
            Assert.Throws<FailedRequiredClaimsException>(() => service.Issue(request("nobody.here")));
        }
    }
}
