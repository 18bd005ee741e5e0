/*
 * Base class for services that call the API server. It builds HttpWebRequest objects that carry
 * the connector's identity in the query string, a certificate validation callback, the default
 * proxy and a user agent, and it parses XML responses. Every string-based CreateApiRequest
 * overload funnels into the Uri-based one. The static constructor sets the process-wide connection
 * limit once, before the type is first used. Only the three-argument constructor creates History;
 * with the one-argument constructor it stays null.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Xml;
using log4net;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Web;


namespace AldaNex.Enterprise.Connector.Services
{
    public abstract class ConnectorWebService
    {
        readonly ConnectorConfiguration _config;
        readonly ILog _logger;
        readonly ServerCertificateValidator _serverCertificateValidator;

        protected ConnectorConfiguration Configuration
        {
            get { return _config; }
        }

        /// <summary>
        /// Runs once, before the first use of the type, and applies DefaultConnectionLimit to every
        /// outgoing HTTP connection in the process, not only this service's.
        /// </summary>
        static ConnectorWebService()
        {
            // Powershell ADC needs ability to increase connection limit
            ServicePointManager.DefaultConnectionLimit = Settings.Default.DefaultConnectionLimit;
        }

        public ConnectorWebService(ConnectorConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            this._config = config;
            // GetType gives the logger the concrete subclass's name rather than this base class's.
            this._logger = LogManager.GetLogger(this.GetType());
            this._serverCertificateValidator = new ServerCertificateValidator(config);
        }

        public ConnectorWebService(ConnectorConfiguration config, int minTime, int maxAge) : this(config)
        {
            // Runs after the one-argument constructor, so _logger is already set when History
            // receives it.
            this.History = new History(minTime, maxAge, _logger);
        }

        protected virtual HttpWebRequest CreateApiRequest(string relativeUri, NameValueCollection queryParams = null)
        {
            return CreateApiRequest(new Uri(relativeUri, UriKind.Relative), queryParams, null);
        }

        protected virtual HttpWebRequest CreateApiRequest(string relativeUri, WebHeaderCollection headers)
        {
            return CreateApiRequest(new Uri(relativeUri, UriKind.Relative), null, headers);
        }

        protected virtual HttpWebRequest CreateApiRequest(string relativeUri, NameValueCollection queryParams, WebHeaderCollection headers)
        {
            return CreateApiRequest(new Uri(relativeUri, UriKind.Relative), queryParams, headers);
        }
        /// <summary>
        /// Adds api_key, directory_id, directory_token and connector_id only when the configured
        /// value is non-empty, and always adds adcVersion. A caller's parameter with the same name
        /// is overwritten.
        /// </summary>
        protected HttpWebRequest CreateApiRequest(Uri relativeUri, NameValueCollection queryParams = null, WebHeaderCollection headers = null)
        {
            if (queryParams == null)
            {
                queryParams = new NameValueCollection();
            }

            // appy any required query parameters
            if (!String.IsNullOrEmpty(this._config.ApiKey))
            {
                queryParams["api_key"] = _config.ApiKey;
            }
            if (!String.IsNullOrEmpty(this._config.DirectoryId))
            {
                queryParams["directory_id"] = this._config.DirectoryId;
            }
            if (!String.IsNullOrEmpty(this._config.DirectoryToken))
            {
                queryParams["directory_token"] = this._config.DirectoryToken;
            }
            if (!String.IsNullOrEmpty(this._config.Id))
            {
                queryParams["connector_id"] = this._config.Id;
            }

            // add version
            queryParams["adcVersion"] = global::AldaNex.Enterprise.Connector.Configuration.Version;

            // Create server URI with query string
            var requestUri = new UriBuilder(new Uri(this._config.ApiBaseUrl, relativeUri));
            // The relative path is resolved against ApiBaseUrl by standard Uri rules. A base
            // ending in /app/ plus api/adc/v4/health/ gives .../app/api/adc/v4/health/, while a
            // base ending in /app without the slash drops the app segment.
            requestUri.Query = queryParams.ToUrlEncodedString();
            // Once the query string is built, the credential entries are blanked and the
            // collection is cleared, so a collection the caller passed in comes back empty.
            queryParams["directory_token"] = String.Empty;
            queryParams["api_key"] = String.Empty;
            queryParams.Clear();

            // create new HTTP request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri.Uri);
            // Clearing the builder afterwards does not change the request, which keeps the Uri it
            // was created with.
            requestUri.Query = String.Empty;
            requestUri.Path = String.Empty;

            // enable keep-alive
            request.KeepAlive = true;

            // bind server certificate validation callback
            request.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(this._serverCertificateValidator.ServerCertificateValidationCallback);

            // Caller headers are added only when there is at least one.
            if (headers != null && headers.Count > 0)
            {
                request.Headers.Add(headers);
            }

            // Uses WebRequest.DefaultWebProxy, whereas the S3 PUT path uses the system proxy; both
            // get the default network credentials.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                request.Proxy = proxy;
            }
            // Set the user agent string for the AldaNex server to identify this ADC
            request.UserAgent = "ADC " + global::AldaNex.Enterprise.Connector.Configuration.Version;

            // The finally block only clears the local variable after the return value has been
            // taken, so the caller still receives the request.
            try
            {
                return request;
            }
            finally
            {
                request = null;
            }
        }

        protected XmlDocument GetUtf8XmlDocument(HttpWebResponse response)
        {
            string xml;
            string errorMessage;

            // Validate content type to avoid blind cast
            if (!response.HasContentType(ContentType.Xml))
            {
                errorMessage = String.Format("Unable to read XML response from [{0}] due to invalid content type [{1}]", response.ResponseUri.ToObfuscatedUrl(), response.ContentType);
                this._logger.Error(errorMessage);

                throw new WebApiException(errorMessage);
            }

            // Read response w/ UTF-8 encoding
            try
            {
                xml = response.GetStringContentAsUtf8();
            }
            catch (Exception readException)
            {
                errorMessage = String.Format("Unable to read XML response from [{0}] due to error '{1}'", response.ResponseUri.ToObfuscatedUrl(), readException.Message);
                this._logger.ErrorFormat("{0}\r\n{1}", errorMessage, readException.ToString());

                throw new WebApiException(errorMessage, readException);
            }
            // Parse XML document
            XmlDocument document = null;
            try
            {
                document = xml.ToXmlDocument();

                // ToXmlDocument returning null means there was no content. This WebApiException is
                // not an XmlException, so it passes the handler below and reaches the caller
                // without being logged here.
                if (document == null)
                {
                    // directory didn't return any content
                    throw new WebApiException(String.Format("Xml content is empty from [{0}]", response.ResponseUri.ToObfuscatedUrl()));
                }
            }
            catch (XmlException parseException)
            {
                errorMessage = String.Format("Unable to parse XML response from [{0}] due to error '{1}'", response.ResponseUri.ToObfuscatedUrl(), parseException.Message);
                this._logger.ErrorFormat("{0}\r\n{1}", errorMessage, parseException.ToString());
                // The raw response body is logged, at debug level only, when parsing fails.
                this._logger.Debug(xml);

                throw new WebApiException(errorMessage, parseException);
            }

            return document;
        }

        protected bool IncludeOutboundComms
        {
            get
            {
                // Returns false only when a debugger is attached and INCLUDEOUTBOUNDCOMMS is
                // false. In every other case the IncludeOutboundComms setting decides, e.g. with a
                // debugger attached and the flag true, the setting's value is returned.
                return (Debugger.IsAttached && !global::AldaNex.Enterprise.Connector.Configuration.INCLUDEOUTBOUNDCOMMS) ? false : Settings.Default.IncludeOutboundComms;
            }
        }

        /// <summary>
        /// Set only by the three-argument constructor and null otherwise, so any subclass that
        /// calls History.ShouldProcess needs that constructor.
        /// </summary>
        protected History History { get; set; }
    }
}
