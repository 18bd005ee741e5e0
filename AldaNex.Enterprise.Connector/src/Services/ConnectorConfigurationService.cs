/*
 * Fetches the connector's configuration XML from the AldaNex API, parses it into a Configuration
 * object, and sends base DN, user schema field names and user container DNs back to the API.
 * GetCurrent runs the GET and stores the raw response in the static LastResponse. It logs a copy
 * with secret elements masked, then hands off to FromLastResponse, which reads fields in a fixed
 * order inside one try block and also resets the log appender's upload filters.
 * TryGetConfiguration wraps GetCurrent so callers get a bool. Each update method builds a request,
 * sends it, and turns a WebException into a logged and rethrown API exception.
 */
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Extensions;
using static AldaNex.Enterprise.Connector.Helpers;
using AldaNex.Enterprise.Connector.Hosts;
using AldaNex.Enterprise.Connector.Logging;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Workers.ListenerWorker;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Utils;

using log4net;
using log4net.Appender;
using log4net.Filter;
using log4net.Repository.Hierarchy;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices.Protocols;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AldaNex.Enterprise.Connector.Services
{
	public class ConnectorConfigurationService : ConnectorWebService, IConnectorConfigurationService
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(ConnectorConfigurationService));

		/// <summary>
		/// Shared by every instance: GetCurrent writes it and FromLastResponse reads it, so
		/// FromLastResponse returns plain defaults until a GetCurrent call has succeeded in this
		/// process.
		/// </summary>
		protected static string LastResponse { get; set; } = "";

		public ConnectorConfigurationService(ConnectorConfiguration config) : base(config) { }

		/// <summary>
		/// Replaces the upload filters on the myappender found among the root log4net appenders,
		/// using /configuration/diagnostics/filters/filter. Nothing changes when the document, the
		/// diagnostics node, the appender or every filter element is missing.
		/// </summary>
		private static void AutoUploadLogsFilters(XmlDocument doc)
		{

			if (doc == null) return;
			XmlNode diagnosticNode = doc.SelectSingleNode("/configuration/diagnostics");

			if (diagnosticNode == null) return;

			myappender logApander = null;

			foreach (IAppender a in ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders)
			{
				// Takes the first matching root appender and stops looking; the cast below yields
				// null when the appender is not a myappender.
				if (a.GetType().IsAssignableFrom(typeof(myappender)))
				{
					logApander = a as myappender;
					break;
				}

			}

			if (logApander != null )
			{
				

				// Existing filters are cleared only when the server sends at least one filter
				// element. If every element then fails validation, the appender is left with no
				// filters at all.
				if (diagnosticNode.SelectNodes("/configuration/diagnostics/filters/filter").Count > 0)
				{

					// now we ok to clear and add server ones
					logApander.ClearFilters();

					foreach (XmlNode filterNode in diagnosticNode.SelectNodes("/configuration/diagnostics/filters/filter"))
					{

						TimeSpan min, max;

						// A filter is added only when minage and maxage both parse as TimeSpan
						// (for example "00:05:00") and regexpattern and title are both non-empty;
						// otherwise that element is skipped silently.
						if (TimeSpan.TryParse(filterNode.SelectSingleNode("minage").GetNonEmptyInnerTextOrDefault(""), out min) &&
						   TimeSpan.TryParse(filterNode.SelectSingleNode("maxage").GetNonEmptyInnerTextOrDefault(""), out max) &&
						   !string.IsNullOrEmpty(filterNode.SelectSingleNode("regexpattern").GetNonEmptyInnerTextOrDefault("")) &&
						   !string.IsNullOrEmpty(filterNode.SelectSingleNode("title").GetNonEmptyInnerTextOrDefault("")))
						{
							logApander.AddFilter(

								  new DenyAllSubsequentFilter()
								  {
									  AcceptOnMatch = true,
									  MaxAge = max,
									  MinAge = min,
									  Title = filterNode.SelectSingleNode("title").GetNonEmptyInnerTextOrDefault(""),
									  regexPattern = filterNode.SelectSingleNode("regexpattern").GetNonEmptyInnerTextOrDefault("")
								  });
						}
					}

					
					// The crash marker file is checked only inside this branch, so it is acted on
					// only when the server sent filters. A failed delete is ignored, so the same
					// marker may be found again on the next parse.
					if (File.Exists(Path.Combine(Helpers.Folders.CurrentVersoinFolder, "crahsed.dat")))
					{
						try 
						{
							File.Delete(Path.Combine(Helpers.Folders.CurrentVersoinFolder, "crahsed.dat"));
						
						}
						catch{}
						// Fixed crash filter with a 1 to 10 minute age window; its pattern
						// "adccrashed" appears in the info message logged just below.
						logApander.AddFilter(
						   new DenyAllSubsequentFilter()
						   {
							   AcceptOnMatch = true,
							   MaxAge = new TimeSpan(0, 10, 0),
							   MinAge = new TimeSpan(0, 1, 0),
							   Title = "ADCCrash",
							   regexPattern = "adccrashed"
						   });

						_logger.Info("adccrashed and logs should be uploaded");
						
					}

					
					
				}
			}
		
		}

		/// <summary>
		/// Builds a Configuration for the token from LastResponse and always returns a non-null
		/// object. Any exception inside the parse is logged as a warning and ends it. Fields set
		/// before the failing one keep their parsed values, and the rest keep their defaults.
		/// </summary>
		public static Configuration FromLastResponse(string directoryToken)
		{

			var config = new Configuration(directoryToken);

			XmlDocument doc = LastResponse.ToXmlDocument();



			// An unparseable or empty LastResponse yields a configuration with only the token set.
			if (doc == null) return config;

			try
			{
				config.Connector.ApiKey = doc.SelectSingleNode("/configuration/api_key").GetNonEmptyInnerTextOrDefault(string.Empty);
				// directory_id and connector_id are read through InnerText with no null check, so
				// a missing element throws and ends the parse here, before any later field is
				// read.
				config.Connector.DirectoryId = doc.SelectSingleNode("/configuration/directory_id").InnerText;
				config.Connector.Id = doc.SelectSingleNode("/configuration/connector_id").InnerText;

				var authattrib = doc.SelectSingleNode("/configuration/authentication_attribute");
				if (authattrib != null)
				{
					try
					{
						// Parsing ignores case. An empty or unknown value throws and is caught
						// here, so both a bad value and a missing element fall back to
						// SAMAccountName.
						config.UserSync.AuthAttribute = (UserAccountNameFormat)Enum.Parse(typeof(UserAccountNameFormat), authattrib.GetNonEmptyInnerTextOrDefault(string.Empty), true);
					}
					catch
					{
						config.UserSync.AuthAttribute = UserAccountNameFormat.SAMAccountName;
					}
				}
				else
				{
					config.UserSync.AuthAttribute = UserAccountNameFormat.SAMAccountName;
				}

				var requiredFields = doc.SelectSingleNode("/configuration/required_fields");
				var correlationFields = doc.SelectSingleNode("/configuration/user_correlation_fields");

				// The list is replaced only when the element exists; its directory_field children
				// are added in document order.
				if (requiredFields != null)
				{
					config.UserSync.RequiredFields = new List<string>();

					foreach (XmlNode node in requiredFields.SelectNodes("directory_field"))
					{
						config.UserSync.RequiredFields.Add(node.InnerText);
					}
				}


				if (correlationFields != null)
				{
					config.UserSync.UserCorrelationFields = new List<string>();

					foreach (XmlNode node in correlationFields.SelectNodes("directory_field"))
					{
						config.UserSync.UserCorrelationFields.Add(node.InnerText);
					}
				}



				var primaryGroup = doc.SelectSingleNode("/configuration/include_primary_group");
				if (primaryGroup != null)
				{
					// Convert.ToBoolean accepts only "true" or "false" in any case; other text
					// throws and ends the whole parse, not just this field.
					config.UserSync.IncludePrimaryGroup = Convert.ToBoolean(primaryGroup.GetNonEmptyInnerTextOrDefault("false"));
				}

				var baseDN = doc.SelectSingleNode("/configuration/base_dn");
				if (baseDN != null)
				{
					config.DirectoryService.BaseDN = baseDN.GetNonEmptyInnerTextOrDefault(string.Empty);
				}

				var isPrimary = doc.SelectSingleNode("/configuration/is_primary");
				if (isPrimary != null)
				{
					// "true" makes this connector active (Defined), "false" standby (Logging); any
					// other text throws and stops the parse.
					config.Workers.Profile = Convert.ToBoolean(isPrimary.InnerText) ? ConnectorProfile.Defined : ConnectorProfile.Logging;
				}

				var provisioningEnabled = doc.SelectSingleNode("/configuration/provisioning_enabled");
				if (provisioningEnabled != null)
				{
					config.Workers.IsProvisioningEnabled = Convert.ToBoolean(provisioningEnabled.GetNonEmptyInnerTextOrDefault("false"));
				}

				var throttledWorkers = doc.SelectSingleNode("/configuration/workers/max_concurrent_queue_workers");
				if (throttledWorkers != null)
				{
					int maxThreads = 0;
					// A non-numeric value leaves MaxConcurrentQueueWorkers at its prior value
					// instead of zero.
					if (int.TryParse(throttledWorkers.InnerText, out maxThreads))
					{
						config.Workers.MaxConcurrentQueueWorkers = maxThreads;
					}
				}

				var resolveDeletedUsers = doc.SelectSingleNode("/configuration/deletion_enabled");
				if (resolveDeletedUsers != null)
				{
					config.UserSync.ResolveDeletedUsers = Convert.ToBoolean(resolveDeletedUsers.GetNonEmptyInnerTextOrDefault("false"));
				}

				var syncDisabledUsers = doc.SelectSingleNode("/configuration/sync_disabled_users");
				if (syncDisabledUsers != null)
				{
					config.UserSync.syncDisabledUsers = Convert.ToBoolean(syncDisabledUsers.GetNonEmptyInnerTextOrDefault("true"));
				}

				var updateUserThroughput = doc.SelectSingleNode("/configuration/update_user_throughput");
				if (updateUserThroughput != null)
				{
					int throughput;
					// Empty text becomes "4" and parses; non-numeric text also ends at 4, so a
					// present element always yields a number.
					if (int.TryParse(updateUserThroughput.GetNonEmptyInnerTextOrDefault("4"), out throughput))
					{
						config.UserSync.updateUserThroughput = throughput;
					}
					else
					{
						config.UserSync.updateUserThroughput = 4;
					}
				}

				// The default is set first, so a missing or non-numeric element leaves a batch
				// size of 1.
				config.UserSync.UpdateUserBatchSize = 1;
				var updateUserBatchsize = doc.SelectSingleNode("/configuration/update_user_batchsize");
				{
					int size;

					if (updateUserBatchsize != null && int.TryParse(updateUserBatchsize.GetNonEmptyInnerTextOrDefault("1"), out size))
					{
						config.UserSync.UpdateUserBatchSize = size;
					}

					// 1.5 * 60 = 90 seconds, the same value as the "00:01:30" default text used
					// when the element is empty.
					config.UserSync.UpdateUserBatchTimeout = TimeSpan.FromSeconds(1.5 * 60);
					var updateUserBatchTimeout = doc.SelectSingleNode("/configuration/update_user_batchtimeout");
					{
						TimeSpan timeout;

						if (updateUserBatchTimeout != null && TimeSpan.TryParse(updateUserBatchTimeout.GetNonEmptyInnerTextOrDefault("00:01:30"), out timeout))
						{
							config.UserSync.UpdateUserBatchTimeout = timeout;
						}


						// Field names are added to the existing set, then the set is rebuilt
						// below.
						foreach (XmlNode fieldNode in doc.SelectNodes("/configuration/fields/field"))
						{
							config.UserSync.CustomUserAttributeNames.Add(fieldNode.InnerText);
						}

						// Drops "unicodePwd" in any letter case unless the UserSyncSendUnicodePwd
						// setting allows it; the filtered, sorted names then replace the old set.
						var sortedSequence = from key in config.UserSync.CustomUserAttributeNames
											 where Settings.Default.UserSyncSendUnicodePwd || !(key.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase))
											 orderby key
											 select key;

						config.UserSync.CustomUserAttributeNames = new HashSet<string>(sortedSequence);

						foreach (XmlNode containerNode in doc.SelectNodes("/configuration/ous/ou"))
						{
							config.UserSync.TargetUserContainers.Add(containerNode.InnerText);
						}

						foreach (XmlNode containerNode in doc.SelectNodes("/configuration/ous_excluded/ou"))
						{
							config.UserSync.ExcludeUserContainers.Add(containerNode.InnerText);
						}

						// Container maps are built only when at least one OU is excluded; with
						// only target OUs, UserContainers is not filled here.
						if (config.UserSync.ExcludeUserContainers.Count > 0)
						{
							PopulateUserContainers(config.UserSync);
						}

						foreach (XmlNode sgNode in doc.SelectNodes("/configuration/securitygroupfilters/sg"))
						{
							config.UserSync.TargetSecurityGroupsFilter.Add(sgNode.InnerText);
						}


						var identityProviderNode = doc.SelectSingleNode("/configuration/sso_idp");

						// The SSO section is read only when sso_idp carries an "enabled"
						// attribute. The child queries use absolute paths, so they resolve from
						// the document root rather than relative to this node.
						if (identityProviderNode != null && identityProviderNode.Attributes["enabled"] != null)
						{
							config.IdentityProvider.IsEnabled = Convert.ToBoolean(identityProviderNode.Attributes["enabled"].Value);
							config.IdentityProvider.IssuerUri = identityProviderNode.SelectSingleNode("/configuration/sso_idp/issuer").GetNonEmptyInnerTextOrDefault(string.Empty);
							config.IdentityProvider.Audience = identityProviderNode.SelectSingleNode("/configuration/sso_idp/audience").GetNonEmptyInnerTextOrDefault(string.Empty);
							config.IdentityProvider.ReplyToUrl = identityProviderNode.SelectSingleNode("/configuration/sso_idp/consumer_url").GetNonEmptyInnerTextOrDefault(string.Empty);
							// A missing endpoints element or appBaseUrl attribute throws here, and
							// that exception ends the whole parse.
							config.IdentityProvider.AppBaseUrl = identityProviderNode.SelectSingleNode("/configuration/sso_idp/endpoints").Attributes["appBaseUrl"].GetNonEmptyValueOrDefault(string.Empty);

						
							// Only the Kerberos flag has its own try block, so a failure reading
							// it sets false and lets the parse go on.
							try
							{
								bool useKerb = false;
								var xml = identityProviderNode.SelectSingleNode("/configuration/sso_idp/usekerberos");
								if (xml != null && bool.TryParse(xml.GetNonEmptyValueOrDefault("false"), out useKerb))
								{
									config.IdentityProvider.UseKerberosUnderSSO = useKerb;
								}

							}
							catch
							{
								config.IdentityProvider.UseKerberosUnderSSO = false;
							}

							foreach (var attrValue in identityProviderNode.SelectNodes("/configuration/sso_idp/endpoints/endpoint"))
							{
								var attr = ((XmlNode)attrValue).Attributes["url"];
								// Endpoint elements whose url attribute is empty are skipped.
								if (!string.IsNullOrEmpty(attr.Value))
								{
									config.IdentityProvider.EndpointUrls.Add(attr.Value);
								}
							}

							var signingKeySectionNode = identityProviderNode.SelectSingleNode("/configuration/sso_idp/signing_key");

							if (signingKeySectionNode != null)
							{
								var signingKeyFormatAttr = signingKeySectionNode.Attributes["format"];
								// The signing key is read only when format is "base64" in any
								// letter case; any other format leaves Base64SigningKey unset.
								if (signingKeyFormatAttr != null && !string.IsNullOrEmpty(signingKeyFormatAttr.Value) && string.Equals(signingKeyFormatAttr.Value, "base64", StringComparison.OrdinalIgnoreCase))
								{
									config.IdentityProvider.Base64SigningKey = signingKeySectionNode.GetNonEmptyInnerTextOrDefault(string.Empty);
								}
							}
						}

					

						var ignroeSSLCERT = doc.SelectSingleNode("/configuration/forest/validatessl");

						if (ignroeSSLCERT != null)
						{
							// An empty validatessl element means "True", so SSL certificate
							// validation stays on unless the server sends "false".
							config.Connector.ValidateSSLCertificate = Convert.ToBoolean(ignroeSSLCERT.GetNonEmptyInnerTextOrDefault("True"));
						}

						var useCuredUAC = doc.SelectSingleNode("/configuration/forest/ignoreComputedUAC");
						if (useCuredUAC != null)
						{
							// Both a missing element and an empty one fall back to the
							// UseCompuedUAC setting.
							config.UseCompuedUAC = Convert.ToBoolean(useCuredUAC.GetNonEmptyInnerTextOrDefault(Settings.Default.UseCompuedUAC.ToString()));
						}
						else
							config.UseCompuedUAC = Settings.Default.UseCompuedUAC;

						var useStatMethod = doc.SelectSingleNode("/configuration/forest/UseStatusMethod2");

						if (useStatMethod != null)
						{
							config.UseStatusMethod2 = Convert.ToBoolean(useStatMethod.GetNonEmptyInnerTextOrDefault(Settings.Default.UseStatusMethod2.ToString()));
						}
						else
							config.UseStatusMethod2 = Settings.Default.UseStatusMethod2;


						var logTargets = doc.SelectSingleNode("/configuration/forest/logtargets");

						if (logTargets != null)
						{
							// Each child of logtargets is offered to LogProviderFactory, and only
							// the providers it accepts are kept.
							foreach (XmlNode logNode in logTargets.ChildNodes)
							{
								ILogProvider provider;
								if (LogProviderFactory.GetProvider(config.Connector, logNode, out provider))
								{
									config.ForestService.LogProviders.Add(provider);
								}
							}
						}
						// Guarantees at least one log provider: when none were configured or none
						// were accepted, the default provider is added.
						if (!config.ForestService.LogProviders.Any())
						{
							config.ForestService.LogProviders.Add(LogProviderFactory.GetDefaultProvider(config.Connector));
						}

						var forcefullsync = doc.SelectSingleNode("/configuration/forest/forcefullsync");
						if (forcefullsync != null)
						{
							config.ForestService.ForceSyncRegardlessOfQUeue = Convert.ToBoolean(forcefullsync.GetNonEmptyInnerTextOrDefault("False"));
						}

						// Reads the same forcefullsync node as the block above; its boolean text is
						// no number, so RepoSizeMultiplierFilter then keeps its setting.
						var logMultiplier = doc.SelectSingleNode("/configuration/forest/forcefullsync");
						short multiplier;
						if (logMultiplier != null && Int16.TryParse(logMultiplier.GetNonEmptyInnerTextOrDefault("2"), out multiplier))
						{
							config.ForestService.RepoSizeMultiplierFilter = multiplier;
						}

						var forestdiscovery = doc.SelectSingleNode("/configuration/forest/discovery");

						// Each discovery child is read only when it exists, so domain lists stay
						// empty when the discovery node is absent.
						if (forestdiscovery != null && forestdiscovery.SelectSingleNode("localcacheenabled") != null)
						{
							config.ForestService.LocalLoadEnabled = Convert.ToBoolean(forestdiscovery.SelectSingleNode("localcacheenabled").GetNonEmptyInnerTextOrDefault("true"));
						}

						if (forestdiscovery != null && forestdiscovery.SelectSingleNode("included") != null)
						{
							foreach (XmlNode includeNode in forestdiscovery.SelectSingleNode("included").ChildNodes)
							{
								config.ForestService.IncludeDomains.Add(includeNode.InnerText);
							}
						}


						if (forestdiscovery != null && forestdiscovery.SelectSingleNode("excluded") != null)
						{
							foreach (XmlNode excludeNode in forestdiscovery.SelectSingleNode("excluded").ChildNodes)
							{
								config.ForestService.ExcludeDomains.Add(excludeNode.InnerText);
							}
						}




						// ou publishing
						var publishOUsNode = doc.SelectSingleNode("/configuration/publish_ous_disabled");

						if (publishOUsNode != null)
						{
							// Inverted flag: publish_ous_disabled "true" sets
							// PublishUserContainers to false; an empty element counts as "false"
							// and turns publishing on.
							config.UserSync.PublishUserContainers = !Convert.ToBoolean(publishOUsNode.GetNonEmptyInnerTextOrDefault("false"));
						}


						// User sync is switched on when at least one target OU was listed; it is
						// never switched off here.
						if (config.UserSync.TargetUserContainers.Count > 0)
						{
							config.Workers.IsUserSyncEnabled = true;
						}

						// DirectoryId is set on the appender before the filters are rebuilt, and
						// only once the parse has got this far without an exception.
						myappender.DirectoryId = config.Connector.DirectoryId;
						AutoUploadLogsFilters(doc);


					}
				}
			}
			catch (Exception e)
			{
				_logger.Warn("At least one configuration field could not be parsed. Using default values", e);
			}
			return config;
		}

		/// <summary>
		/// Requests the current configuration with version, token and mux as request parameters and
		/// GZip decompression. It stores the response in LastResponse and returns the parsed result
		/// with this instance's MuxService copied in, since the parse does not set it.
		/// </summary>
		public Configuration GetCurrent()
		{
			var body = new NameValueCollection();
			body["version"] = AldaNex.Enterprise.Connector.Configuration.Version;
			body["token"] = Configuration.DirectoryToken;
			body["mux"] = ((int)Configuration.MuxService).ToString();

			// Sets TLS 1.2 process-wide, which affects every later request made through
			// ServicePointManager, not just this one.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			var request = CreateApiRequest("api/adc/v4/configuration", body).WithMethod(AldaNex.Enterprise.Extensions.HttpMethod.Get).WithCompression(DecompressionMethods.GZip).WithResponseAs(AcceptType.Xml);
			body.Clear();
			body = null;

			XmlDocument responseDoc = null;

			try
			{
				using (var resp = request.GetResponse() as HttpWebResponse)
				{
					responseDoc = GetUtf8XmlDocument(resp);

					// LastResponse keeps the real values. Only the clone has api_key and
					// signing_key replaced with "***" before it is written to the log.
					LastResponse = responseDoc.DocumentElement.OuterXml;

					var loggedDoc = (XmlDocument)responseDoc.Clone();
					foreach (XmlNode secretNode in loggedDoc.SelectNodes("/configuration/api_key | /configuration/sso_idp/signing_key"))
					{
						secretNode.InnerText = "***";
					}

					_logger.InfoFormat("Configuration <= {0}{1}{2}", request.RequestUri, Environment.NewLine, loggedDoc.OuterXml);
				}
			}
			catch (WebException e)
			{
				// On a WebException LastResponse is left as it was, and the converted exception is
				// logged and rethrown.
				var ex = e.ToApiException("Retrieve configuration from AldaNex API", request.RequestUri);
				_logger.ErrorFormat("{0}\r\n{1}", ex.Message, e.ToString());
				throw ex;
			}
			finally { request = null; }

			Configuration config = FromLastResponse(Configuration.DirectoryToken);
			config.Connector.MuxService = Configuration.MuxService;
			return config;
		}

		/// <summary>
		/// Posts the base DN as the form field configuration[base_dn], ASCII-encoded; the response
		/// is disposed without being read.
		/// </summary>
		public void UpdateBaseDN(string baseDN)
		{
			var body = new NameValueCollection();
			body["version"] = AldaNex.Enterprise.Connector.Configuration.Version;

			var request = CreateApiRequest("api/adc/v4/configuration", body).WithMethod(AldaNex.Enterprise.Extensions.HttpMethod.Post).WithContentType(ContentType.FormUrlEncoded).WithResponseAs(AcceptType.Xml);

			var formData = new NameValueCollection();
			formData["configuration[base_dn]"] = baseDN;

			try
			{
				using (request.SendRequestWith(formData.ToUrlEncodedString(), Encoding.ASCII)) { }
			}
			catch (WebException e)
			{
				var ex = e.ToApiException("Update discovered directory service base DN in AldaNex API", request.RequestUri);
				_logger.ErrorFormat("{0}\r\n{1}", ex.Message, e.ToString());
				throw ex;
			}
			finally { request = null; }
		}

		/// <summary>
		/// Joins the names of the mandatory and then the optional attributes with commas and PUTs
		/// them as the "fields" form value. For example, mandatory cn and optional mail, title
		/// become "cn,mail,title".
		/// </summary>
		public void UpdateUserSchema(DirectorySchemaClass userSchema)
		{
			if (userSchema == null) throw new ArgumentNullException("userSchema");

			var delimitedString = (from a in userSchema.MandatoryAttributes.Concat(userSchema.OptionalAttributes) select a.Name).ToDelimitedString(",");
			try
			{
				// Errors while recording the status count are ignored so they cannot block the
				// upload.
				Helpers.StatusReport.FieldsCountSentToAldaNex = delimitedString.Count();
			}
			catch { }


			var request = CreateApiRequest("api/adc/v4/fields").WithMethod(AldaNex.Enterprise.Extensions.HttpMethod.Put).WithContentType(ContentType.FormUrlEncoded).WithResponseAs(AcceptType.Xml);

			var formData = new NameValueCollection();
			formData["fields"] = delimitedString;

			try
			{
				// When IncludeOutboundComms is false nothing is sent and the method returns
				// normally.
				if (IncludeOutboundComms)
					using (request.SendRequestWith(formData.ToUrlEncodedString(), Encoding.ASCII)) { }
			}
			catch (WebException e)
			{
				var ex = e.ToApiException("Update directory service user schema attribute names in AldaNex API", request.RequestUri);
				_logger.ErrorFormat("{0}\r\n{1}", ex.Message, e.ToString());
				throw ex;
			}
			finally
			{
				request = null;
				if (delimitedString != null)
					delimitedString = null;
			}
		}

		/// <summary>
		/// Returns true only when the list is non-empty and every DN value passes BaseDnEx.DCMatch
		/// against rootou. When any value fails, each pair is logged with its own match result
		/// before false is returned.
		/// </summary>
		private bool ValidateOURequest(IList<KeyValuePair<string, string>> dnList, string rootou)
		{

			if (dnList == null)
			{
				_logger.Error("dnlist is null:");
				_logger.DebugFormat("Returning [{0}] from ValidateOURequest", "FALSE!!!");
				return false;
			}

			if (dnList.Count() < 1)
			{
				_logger.Error("dnlist is empty:");
				_logger.DebugFormat("Returning [{0}] from ValidateOURequest", "FALSE!!!");
				return false;
			}

			var ousOutsideRoot = dnList.Where(
				d =>
				{
					var p = d;
					return !BaseDnEx.DCMatch(p.Value, rootou);

				}
				).Select(
				d =>
				{
					var p = d;
					return p.Value;
				}
				).ToList();

			if (ousOutsideRoot != null && ousOutsideRoot.Count() > 0)
			{
				foreach (var p in dnList)
				{
					_logger.DebugFormat("is {0} child of {1}   [{2}]", p.Value, rootou, BaseDnEx.DCMatch(p.Value, rootou));
				}

			}
			_logger.DebugFormat("Returning [{0}] from ValidateOURequest [{1}]", ousOutsideRoot.Count() == 0, ousOutsideRoot.Count());
			return ousOutsideRoot.Count() == 0;
		}

		public void UpdateUserContainers(IList<KeyValuePair<string, string>> dnList, string rootou)
		{

			// Empty and null lists are rejected before validation, with the message stored in the
			// exception's parameter-name slot.
			if (dnList == null || dnList.Count < 1)
				throw new ArgumentNullException("OUList is null or empty and will not be transmitted to server");

			if (!ValidateOURequest(dnList, rootou))
				throw new ArgumentNullException("some of OUList items are not children of " + rootou + " and will not be transmitted to server");

			// Builds <ous directory-id="..."><subtree>rootou</subtree> followed by one <ou
			// guid="key">dn</ou> per accepted pair, sent unformatted as UTF-8.
			var xml = new XElement("ous");
			xml.SetAttributeValue("directory-id", Configuration.DirectoryId);
			xml.Add(new XElement(XName.Get("subtree"), rootou));

			foreach (var d in dnList)
			{
				// A DN must be shorter than 500 characters: one of 499 is kept, while one of 500
				// is logged and left out without failing the upload.
				if (d.Value.Length < 500)
				{
					var element = new XElement(new XElement("ou", d.Value));
					element.Add(new XAttribute("guid", d.Key));
					xml.Add(element);
				}
				else
				{
					_logger.ErrorFormat("DN is too long and will not be uploaded. ( 500 max ) [{0}]", d);
				}
			}

			// The timeout is raised to 10 minutes (600000 ms) for this upload.
			var request = CreateApiRequest("api/adc/v4/ous").WithMethod(AldaNex.Enterprise.Extensions.HttpMethod.Put).WithContentType(ContentType.Xml).WithCompression(DecompressionMethods.GZip).WithResponseAs(AcceptType.Xml).WithWithTimeout((int)TimeSpan.FromMinutes(10).TotalMilliseconds);

			try
			{
				if (IncludeOutboundComms)
					using (request.SendRequestWithUtf8(xml.ToString(SaveOptions.DisableFormatting))) { }
			}
			catch (WebException e)
			{
				var ex = e.ToApiException("Update directory user container distinguished names in AldaNex API", request.RequestUri);
				_logger.ErrorFormat("{0}\r\n{1}", ex.Message, e.ToString());
				throw ex;
			}
			finally { request = null; }
		}

		/// <summary>
		/// An empty token throws rather than returning false. Any other failure, including an API
		/// error from GetCurrent, is swallowed and returns false with config null.
		/// </summary>
		public static bool TryGetConfiguration(string directoryToken, AbstractListenWorker.MuxType muxService, out Configuration config)
		{
			if (String.IsNullOrEmpty(directoryToken))
			{
				throw new ArgumentNullException("A directory token is required to load configuration");
			}

			config = null;

			try
			{
				var configRepository = new ConnectorConfigurationService(new ConnectorConfiguration() { DirectoryToken = directoryToken, MuxService = muxService });
				config = configRepository.GetCurrent();

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Order matters: excluded DNs are written as false first and target DNs as true second. A
		/// DN listed in both ends up included, because the second pass overwrites the entry.
		/// </summary>
		public static void PopulateUserContainers(DirectorySyncConfiguration dirSyncConfig)
		{
			PopulateUserContainers(dirSyncConfig.UserContainers, dirSyncConfig.ExcludeUserContainers, false);
			PopulateUserContainers(dirSyncConfig.UserContainers, dirSyncConfig.TargetUserContainers, true);
		}

		private static void PopulateUserContainers(Dictionary<string, bool> userContainers, HashSet<string> ouDNs, bool included)
		{
			foreach (string containerDN in ouDNs)
			{
				// The key is the string that DN converts to, and a later assignment for the same
				// key replaces the earlier value.
				DN tempDN = new DN(containerDN);
				userContainers[tempDN] = included;
			}
		}
	}
}
