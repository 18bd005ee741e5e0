/*
 * Sends user changes from the directory connector to the AldaNex REST API and reads back the
 * digests the API holds, using requests built by the base class's CreateApiRequest. A single
 * upsert passes four gates in order: the static Filters set of DN and digest pairs rejected
 * earlier with status 422, the History throttle and stale check, the History processing claim, and
 * then the request. The claim is released in a finally block. Deletes, candidate deletes and batch
 * upserts go straight to the API. Each call turns a WebException into an API exception, logs it
 * and rethrows, except for the 410 and 422 cases each method handles itself, and the write methods
 * skip the network call when IncludeOutboundComms is false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Xml;
using log4net;
using Newtonsoft.Json.Linq;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Extensions;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Utils;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;

namespace AldaNex.Enterprise.Connector.Services
{
    public class ConnectorUserService : ConnectorWebService, IConnectorUserService
    {
        /// <summary>
        /// Thrown by UpsertUser when History reports the account was sent too recently, or when
        /// another call already holds its processing claim; it carries no message.
        /// </summary>
        public class TimeSpanTooShortException : Exception
        {
            public TimeSpanTooShortException()
            {
            }
        }
        /// <summary>
        /// Thrown by UpsertUser when the account's InternalCreatedAt is older than the time History
        /// last stored for the same ObjectGuid.
        /// </summary>
        public class StaleDataException : Exception
        {
            public StaleDataException()
            {
            }
        }

        /// <summary>
        /// Logs under the ConnectorWebService type name, not this class, so entries follow that
        /// logger's configuration.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConnectorWebService));
        private readonly DirectorySyncConfiguration _syncConfig;

        // Status codes that should be retried
        public static ReadOnlyCollection<HttpStatusCode> RetryStatusCodes { get; private set; }
        /// <summary>
        /// Transport-level failures that ShouldRetry treats as retryable when the HTTP status code
        /// alone does not qualify.
        /// </summary>
        public static ReadOnlyCollection<WebExceptionStatus> RetryWebExceptionStatus { get; private set; }

        /// <summary>
        /// Fills both retry lists once, as read-only collections, before any static member is used.
        /// </summary>
        static ConnectorUserService()
        {
            RetryStatusCodes = new List<HttpStatusCode>
            {
                HttpStatusCode.BadGateway,
                HttpStatusCode.GatewayTimeout,
                HttpStatusCode.InternalServerError,
                HttpStatusCode.RequestTimeout,
                HttpStatusCode.ServiceUnavailable
            }.AsReadOnly();

            RetryWebExceptionStatus = new List<WebExceptionStatus>
            {
                WebExceptionStatus.KeepAliveFailure
            }.AsReadOnly();

            _hashLock = new object();
        }


        /// <summary>
        /// Process-wide memory of DN and digest pairs the API rejected with status 422, so
        /// UpsertUser does not resend the same unchanged account; a DN's entries are dropped after
        /// a later successful upsert of that DN.
        /// </summary>
        public static class Filters
        {
            private static object _SyncMe = new object();
            static Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();

            /// <summary>
            /// Records the digest under the DN, creating the DN's inner set first; adding the same
            /// pair again only overwrites the empty value.
            /// </summary>
            public static void Add(string dn, string hash)
            {
                lock (_SyncMe)
                {
                    if (!data.ContainsKey(dn))
                    {
                        Helpers.noexception(() => data.Add(dn, new Dictionary<string, string>()));
                    }

                    Helpers.noexception(() => data[dn][hash] = string.Empty);
                }
            }
            /// <summary>
            /// True only when this exact DN and digest pair was added, so a changed digest for the
            /// same DN is sent again.
            /// </summary>
            public static bool Contains(string dn, string hash)
            {
                return data.ContainsKey(dn) && data[dn].ContainsKey(hash);
            }
            /// <summary>
            /// Empties every inner set and then the outer map, under the same lock as Add.
            /// </summary>
            internal static void Clear()
            {
                lock (_SyncMe)
                {
                    foreach (var item in data)
                        Helpers.noexception(() => item.Value.Clear());

                    Helpers.noexception(() => data.Clear());
                }
            }
            /// <summary>
            /// Forgets all digests for one DN; an absent DN is left alone.
            /// </summary>
            internal static void Clear(string dn)
            {
                lock (_SyncMe)
                {
                    Helpers.noexception(() =>
                       {
                           if (data.ContainsKey(dn))
                           {
                               Helpers.noexception(() => data[dn].Clear());
                               Helpers.noexception(() => data.Remove(dn));
                           }
                       });
                }
            }
            /// <summary>
            /// Number of distinct DNs held, not the number of digests.
            /// </summary>
            public static int Count
            {
                get
                {
                    return data.Count;
                }
            }
            public static int MaxHashSize
            {
                get
                {
                    // Largest digest count of any DN, or 0 when no DN is held; it stays -1 unless
                    // the assignment inside the wrapper runs. For DNs holding 3 and 1 digests the
                    // result is 3.
                    var hashSize = -1;
                    Helpers.noexception(() => hashSize = data.Count > 0 ? data.Max(m => m.Value.Count()) : 0);
                    return hashSize;
                }
            }
            public static int AvgHashSize
            {
                get
                {
                    var hashSize = -1;
                    // Mean digest count per DN, truncated by the int cast: DNs holding 2 and 1
                    // digests give 1.5, returned as 1.
                    Helpers.noexception(() => hashSize = data.Count > 0 ? (int)data.Average(m => m.Value.Count()) : 0);
                    return hashSize;
                }

            }
        }
        private IConnectorEventService _eventService;
        /// <summary>
        /// Passes the configuration and the values 5 and 60 to the base constructor. Only
        /// syncConfig is checked for null, and the event service is stored before that check.
        /// </summary>
        public ConnectorUserService(ConnectorConfiguration connectorConfig, DirectorySyncConfiguration syncConfig,IConnectorEventService eventService) :
            base(connectorConfig,5,60)
        {
            _eventService = eventService;
            if (syncConfig == null)
            {
                throw new ArgumentNullException("syncConfig");
            }

            _syncConfig = syncConfig;
        }

        /// <summary>
        /// Returns whether or not the exception should be retried.
        /// Checks REST Api error codes
        /// </summary>
        public static bool ShouldRetry(WebApiException ex)
        {
            // A listed HTTP status decides first; for example 503 returns true whatever the
            // transport status is.
            if (ex.StatusCode.HasValue && RetryStatusCodes.Contains(ex.StatusCode.Value))
            {
                return true;
            }

            // Without a listed status code, the transport status decides and only KeepAliveFailure
            // is retried, so a 404 carrying KeepAliveFailure still returns true.
            if (ex.WebExceptionStatus.HasValue)
            {
                return RetryWebExceptionStatus.Contains(ex.WebExceptionStatus.Value);
            }

            // No listed status code and no transport status means the error is not retried.
            return false;
        }

        /// <summary>
        /// Formats both codes for a log line, leaving an empty bracket pair for whichever one is
        /// absent.
        /// </summary>
        public static string GetStatusCodesForLogging(WebApiException ex)
        {
            return String.Format(
                "HttpStatusCode: [{0}], WebExceptionStatus: [{1}]",
                ex.StatusCode.HasValue ? ex.StatusCode.Value.ToString() : String.Empty,
                ex.WebExceptionStatus.HasValue ? ex.WebExceptionStatus.Value.ToString() : String.Empty);
        }

        /// <summary>
        /// Reads one page of user digests starting at fromId and reports through lastId the last id
        /// that parsed, in document order. Returned ids 101, 102 and 103 for fromId 100 give lastId
        /// 103; lastId stays equal to fromId when the page has no users or no parsable id.
        /// </summary>
        public ICollection<DigestUserAccount> GetCurrentDigests(int fromId, out int lastId)
        {
            lastId = fromId;

            var args = new NameValueCollection();
            args["from_id"] = fromId.ToString();

            HttpWebRequest req = CreateApiRequest("api/adc/v4/users/", args)
                .WithMethod(HttpMethod.GET)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.XML);
            XmlDocument usersDoc = null;
            try
            {
                using (var resp = req.GetResponse() as HttpWebResponse)
                {
                    // The response is parsed while still open; the using block then disposes it.
                    usersDoc = GetUtf8XmlDocument(resp);
                }
            }
            catch (WebException ex)
            {
                // Only a WebException is wrapped; parse errors and other exceptions leave the
                // method unchanged.
                var assembled = ex.ToApiException("Retrieve user digests from API", req.RequestUri);
                _logger.ErrorFormat("{0}\r\n{1}", assembled.Message, ex.ToString());
                throw assembled;

            }
            finally
            {
                req = null;
            }

            var usersList = usersDoc.GetElementsByTagName("user");
            var users = new List<DigestUserAccount>(usersList.Count);

            foreach (XmlNode userNode in usersList)
            {
                var user = new DigestUserAccount();
                // MD5 is the default for users whose element has no hash algorithm child.
                user.Algorithm = AldaNexDigestBuilder.DigestAlgorithm.MD5;

                
                // Child elements with names not listed below are ignored.
                foreach (XmlNode prop in userNode.ChildNodes)
                {
                    switch (prop.Name)
                    {
                        case "external_id":
                            user.ExternalId = prop.InnerText; break;
                        // The id is not stored on the user; it only advances lastId, so an
                        // unparsable id keeps the earlier value.
                        case "id":
                            var tmp = 0;
                            if (Int32.TryParse(prop.InnerText, out tmp))
                                lastId = tmp;
                            break;
                        case "digest":
                            user.Digest = prop.InnerText; break;
                        case "dn":
                            user.DistinguishedName = prop.InnerText; break;
                        case "hash_algorithm":
                        case "hashAlgorithm":
                            // Matching ignores case, and any value other than sha1 or md5 falls
                            // back to SHA1, not to the MD5 default.
                            switch (prop.InnerText.ToLower())

                            {
                                case "sha1":
                                    user.Algorithm = AldaNexDigestBuilder.DigestAlgorithm.SHA1; break;
                                case "md5":
                                    user.Algorithm = AldaNexDigestBuilder.DigestAlgorithm.MD5; break;
                                default:
                                    user.Algorithm = AldaNexDigestBuilder.DigestAlgorithm.SHA1; break;
                            }
                            break;
                    }
                }
                users.Add(user);
            }

            return users;
        }

        /// <summary>
        /// Asks the destroy endpoint to remove the user with this external id, passing the reason,
        /// which may be null, as a query argument. Returns false when the API answers 410 Gone and
        /// true otherwise; other HTTP failures are logged and thrown.
        /// </summary>
        public bool DeleteUser(String externalId, String reason)
        {
            if (String.IsNullOrEmpty(externalId))
            {
                throw new ArgumentNullException("externalId");
            }

            var args = new NameValueCollection();
            args["id"] = externalId;
            args["reason"] = reason;

            HttpWebRequest req = CreateApiRequest("api/adc/v4/users/destroy", args)
                .WithMethod(HttpMethod.PUT)
                .WithResponseAs(AcceptType.XML);
            try
            {
                // The response body is not read, because a successful status is enough. With
                // outbound calls off, nothing is sent and the deletion is reported as done.
                if (IncludeOutboundComms)
                {
                    using (var resp = req.GetResponse() as HttpWebResponse)
                    {
                        return true;
                    }
                }
                else
                {
                    _logger.DebugFormat("DeleteUser - [{0}]", externalId);
                    return true;
                }
            }
            catch (WebException ex)
            {
                var assembled = ex.ToApiException(
                        String.Format(
                            "Delete user [{0}] in AldaNex API Status={1}", 
                            externalId,
                            ex.Status
                        ),
                        req.RequestUri
                    );
                // A 410 Gone answer returns false without logging an error.
                if (assembled.StatusCode.HasValue)
                {
                    if (assembled.StatusCode.Value == HttpStatusCode.Gone)
                    {
                        return false;
                    }
                }
                _logger.ErrorFormat("{0}\r\n{1}", assembled.Message, ex.ToString());
                throw assembled;

            }
            finally
            {
                req = null;
            }
        }

        /// <summary>
        /// Sends the user's external id, DN and base DN as an XML body to the delete_candidate
        /// endpoint, with the reason as a query argument. All three values are required and reason
        /// may be null. Return values match DeleteUser: false for 410 Gone, and true on success or
        /// when outbound calls are off.
        /// </summary>
        public bool DeleteUserAsCandidate(String externalId, String userDN, String directoryBaseDN, String reason)
        {
            if (String.IsNullOrEmpty(externalId))
            {
                throw new ArgumentNullException("externalId");
            }
            if (String.IsNullOrEmpty(userDN))
            {
                throw new ArgumentNullException("userDN");
            }
            if (String.IsNullOrEmpty(directoryBaseDN))
            {
                throw new ArgumentNullException("directoryBaseDN");
            }

            // The body has the shape user containing external-id, distinguished-name and base-dn,
            // serialized without indentation.
            var userXml = new XElement("user");
            userXml.Add(new XElement("external-id", externalId));
            userXml.Add(new XElement("distinguished-name", userDN));
            userXml.Add(new XElement("base-dn", directoryBaseDN));

            var args = new NameValueCollection();
            args["reason"] = reason;

            HttpWebRequest req = CreateApiRequest("api/adc/v4/users/delete_candidate", args)
                .WithMethod(HttpMethod.PUT)
                .WithContentType(ContentType.XML)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.XML);
            try
            {
                if (IncludeOutboundComms)
                {
                    using (req.SendRequestWithUtf8(userXml.ToString(SaveOptions.DisableFormatting)))
                    {
                        return true;
                    }
                }
                else
                {
                    _logger.DebugFormat("DeleteUserAsCandidate - [{0}]", userXml.ToString(SaveOptions.DisableFormatting));
                    return true;
                }
            }
            catch (WebException ex)
            {
                var assembled = ex.ToApiException(
                        String.Format(
                            "Delete user [{0}] with DN [{1}] from [{2}] in AldaNex API Status={3}", externalId, userDN, directoryBaseDN, ex.Status),
                        req.RequestUri
                    );
                if (assembled.StatusCode.HasValue)
                {
                    if (assembled.StatusCode.Value == HttpStatusCode.Gone)
                    {
                        return false;
                    }
                }
                _logger.ErrorFormat("{0}\r\n{1}", assembled.Message, ex.ToString());
                throw assembled;

            }
            finally
            {

                req = null;
            }
        }

        /// <summary>
        /// Creates or updates one account through a single PUT. A repeat of a known 422 rejection
        /// returns after an info log. Skips from History are signalled by the two nested
        /// exceptions. A new 422 publishes a visible event instead of throwing.
        /// </summary>
        public void UpsertUser(SyncUserAccount user)
        {
            // The guard fails when the ObjectGuid comes back empty, raising ArgumentNullException
            // named user.
            if (String.IsNullOrEmpty(Helpers.nonull(() => user.Account.ObjectGuid, "")))
            {
                throw new ArgumentNullException("user");
            }
            // This check runs before the try block, so a filtered account neither consults History
            // nor touches its processing flag.
            if (Filters.Contains(user.Account.DistinguishedName,user.Digest)) {
                _logger.Info(String.Format("Past Unprocessable - [{0}], [{1}], [{2}], [{3}]", user.Account.DistinguishedName, user.Account.ObjectGuid, user.Account.SamAccountName, user.Digest));
                return;
            }
            try
            {
                // History compares the account's InternalCreatedAt with the time stored for this
                // ObjectGuid; only Yes, or a result not named here, goes on to send.
                switch(this.History.ShouldProcess(user.Account.ObjectGuid, user.Account.InternalCreatedAt))
                {
                    case Services.History.ShouldProcessResult.No_TooSoon:
                        throw new TimeSpanTooShortException();
                    case Services.History.ShouldProcessResult.No_Stale:
                        throw new StaleDataException();
                    case Services.History.ShouldProcessResult.Yes:
                    default:
                        {
                            // SetProcessing returns false when another call already holds the
                            // claim for this ObjectGuid, and that case is reported as too soon.
                            var claimed = this.History.SetProcessing(user.Account.ObjectGuid, true);
                            if (!claimed)
                            {
                                _logger.DebugFormat("The request for updating user: [{0}] cannot be done now because it is now being updated.", user.Account);
                                throw new TimeSpanTooShortException();
                            }
                            
                            var args = new NameValueCollection();

                            // These diagnostic values travel as query arguments, not in the XML
                            // body.
                            args.Add("comp", user.Account.debug_Computed);
                            args.Add("lkt", user.Account.debug_LockoutTime);
                            args.Add("pls", user.Account.debug_PwdLastSet);
                            args.Add("ac", user.Account.debug_uac);
                            args.Add("sip", user.debug_ServerIP);
                            args.Add("adccorid", user.debug_correlationid);
                            
                            HttpWebRequest req = null;
                            req = CreateApiRequest("api/adc/v4/users", args)
                                .WithMethod(HttpMethod.PUT)
                                .WithContentType(ContentType.XML)
                                .WithCompression(DecompressionMethods.GZip)
                                .WithResponseAs(AcceptType.XML);
                            // The per-request timeout comes from application settings, not from
                            // the sync configuration that SendBatch uses.
                            req.Timeout = Settings.Default.UserSyncTimeout;
                            var sw2 = Stopwatch.StartNew();
                            try
                            {
                                _logger.DebugFormat("Sending Request for {0}", user.ToString());
                                if (IncludeOutboundComms)
                                {
                                    // The response is disposed without being read.
                                    using (req.SendRequestWith(user.ToXml(_syncConfig,Configuration), Encoding.UTF8))
                                    {
                                    }
                                }
                                // The success log and the filter reset also run when outbound
                                // calls are off.
                                _logger.DebugFormat("Created/Updated User in {0}=> {1}{2}", sw2.Elapsed, Environment.NewLine, user.ToString());
                                // A successful send drops every earlier 422 digest for this DN, so
                                // any later rejection must be recorded again.
                                ConnectorUserService.Filters.Clear(user.Account.DistinguishedName);
                            }
                            catch (WebException ex)
                            {
                                var assembled = ex.ToApiException(
                                            String.Format("Create {0} in AldaNex API in {1} with Status= {2}", user.ToString(), sw2.Elapsed, ex.Status),
                                            req.RequestUri
                                        );
                                _logger.ErrorFormat("{0}\r\n{1}", assembled.Message, ex.ToString());
                                if (assembled.StatusCode.HasValue)
                                {
                                    // For 422 the DN and digest pair is remembered and a visible
                                    // event is published. The break then leaves the switch, so no
                                    // exception reaches the caller and the same digest is skipped
                                    // on later calls.
                                    if (assembled.StatusCode.Value == (HttpStatusCode)422)
                                    {
                                        ConnectorUserService.Filters.Add(user.Account.DistinguishedName, user.Digest);
                                        this._eventService.Publish(ConnectorEventType.VisibleException, assembled.Message);
                                        break;
                                    }
                                }
                                throw assembled;
                            }
                            finally
                            {
                                req = null;
                            }
                        }
                        break;
                }

                
            }
            finally
            {
                // Runs on every exit after the filter check, including the throws raised before
                // the claim was taken, and clears the processing flag for this ObjectGuid.
                this.History.SetProcessing(user.Account.ObjectGuid, false);
            }
            
        }

        private static readonly object _hashLock;



        /// <summary>
        /// Sends a JSON array of users in one PUT, tagged with the correlation id, and returns the
        /// per-record results the API sends back. Returns null both when outbound calls are off and
        /// when the API answers 422, so the return value alone does not tell these cases apart.
        /// </summary>
        public BatchRecord[] SendBatch(JArray users, String correlationId)
        {
            var args = new NameValueCollection();
            args.Add("adccorid", correlationId);
            
            HttpWebRequest req = null;
            req = CreateApiRequest("api/adc/v4/users/batch", args)
                .WithMethod(HttpMethod.PUT)
                .WithContentType(ContentType.JSON)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.JSON);
            // The timeout comes from the batch setting in the sync configuration, cast to whole
            // milliseconds; 90 seconds gives 90000.
            req.Timeout = (int)_syncConfig.UpdateUserBatchTimeout.TotalMilliseconds;
            var sw2 = Stopwatch.StartNew();
            try
            {
                _logger.DebugFormat("{1} => Sending Request for {0} users", users.Count, correlationId);
                if (IncludeOutboundComms)
                {
                    string JSONtxt = users.ToString();
                    _logger.DebugFormat("{2} => Serializing users in {0} => Number of users {1}", sw2.Elapsed, users.Count, correlationId);

                    using (var response = req.SendRequestWith(JSONtxt, Encoding.UTF8))
                    {
                        _logger.DebugFormat("{2} => Created/Updated Users in {0} => Number of users {1}", sw2.Elapsed, users.Count, correlationId);
                        // The response text is read as UTF-8 and deserialized into BatchRecord
                        // entries.
                        var batchArray = JsonConvert.DeserializeObject<BatchRecord[]>(response.GetStringContentAsUtf8());
                        _logger.DebugFormat("{2} => Deserializing Users in {0} => Number of users {1}", sw2.Elapsed, users.Count, correlationId);
                        return batchArray;
                    }
                }
            }
            catch (WebException ex)
            {
                var assembled = ex.ToApiException(
                            String.Format("AldaNex API failed in {0} with Status= {1}", sw2.Elapsed, ex.Status),
                            req.RequestUri
                        );
                _logger.ErrorFormat("{2} => {0}\r\n{1}", assembled.Message, ex.ToString(), correlationId);
                if (assembled.StatusCode.HasValue)
                {
                    // A 422 answer publishes the message as a visible event and returns null
                    // instead of throwing; unlike UpsertUser, nothing is added to Filters.
                    if (assembled.StatusCode.Value == (HttpStatusCode)422)
                    {
                        this._eventService.Publish(ConnectorEventType.VisibleException, assembled.Message);
                        return null;
                    }
                }
                throw assembled;
            }
            finally
            {
                req = null;
            }
            // Reached only when outbound calls are off.
            return null;
        }

       
    }
}
