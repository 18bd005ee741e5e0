/*
 * Fetches pending user provisioning work from a remote HTTP API as XML, turns each user's XML into
 * a UserAccountProvisionRequest, and reports provisioning results back. A caller can use Poll to
 * get the queued user IDs, GetRequest to fetch and parse one user, and SubmitResponse to PUT
 * outcomes for one or more users. GetRequest relies on ParseRequest, which uses ParseGroups for
 * group write-back data and ConvertToUserAccountAttribute to map some attributes to directory
 * attribute names and value arrays. Each public call makes a new GUID correlation id and sends it
 * as both the adccorid query parameter and the x-ol-request-id header. The only shared state is
 * the base class configuration and a static logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Services
{
    /// <summary>
    /// Builds its HTTP requests through the base class's CreateApiRequest, so the API address and
    /// connection settings come from the configuration passed to the constructor.
    /// </summary>
    public class ConnectorProvisioningQueueService : ConnectorWebService, IConnectorProvisioningQueueService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConnectorProvisioningQueueService));

        public ConnectorProvisioningQueueService(ConnectorConfiguration config)
            : base(config)
        {
        }

        /// <summary>
        /// Maps one attribute to a directory attribute name and its values; the returned key can
        /// differ from the input name, as with status, which becomes userAccountControl.
        /// </summary>
        private KeyValuePair<string, string[]> ConvertToUserAccountAttribute(string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentNullException("attributeName");
            }
            // An empty or null value keeps the name but yields a zero-length array, not an array
            // holding one empty string.
            if (string.IsNullOrEmpty(attributeValue))
            {
                KeyValuePair<string, string[]> noop = new KeyValuePair<string, string[]>(attributeName, new string[] { });
                return noop;
            }

            switch (attributeName)
            {
                case "status":
                    #region user.status
                    // Convert.ToInt32 throws FormatException on non-numeric text. The integer is
                    // cast to the enum without a range check, then converted to control flags.
                    var status = (UserAccountStatus)Convert.ToInt32(attributeValue);
                    var statusFlags = status.ToControlFlags();
                    // The "d" format writes the flags as a decimal number, so a flags value of 512
                    // becomes the string "512" rather than member names.
                    var strStatusFlags = ((Enum)statusFlags).ToString("d");
                    KeyValuePair<string, string[]> mappedStatus = new KeyValuePair<string, string[]>("userAccountControl", new string[] { strStatusFlags });

                    return mappedStatus;
                    #endregion
                case "memberOf":
                    #region user.membership
                    // Splits on semicolons with empty entries kept, so "A;B" gives two values and
                    // "A;" gives "A" and an empty string.
                    KeyValuePair<string, string[]> mappedMembership = new KeyValuePair<string, string[]>("memberOf", attributeValue.Split(';'));
                    return mappedMembership;
                #endregion
                default:
                    // Unknown names are logged and returned with no values, so the caller still
                    // adds the key, but empty.
                    _logger.WarnFormat("No mapping defined for AldaNex attribute {0}", attributeName);
                    KeyValuePair<string, string[]> none = new KeyValuePair<string, string[]>(attributeName, new string[] { });
                    return none;
            }
        }

        /// <summary>
        /// The operation is always AccountUpdate. Attributes are split between CreateAccount and
        /// UpdateAccount according to each attribute's operation.
        /// </summary>
        private UserAccountProvisionRequest ParseRequest(XmlDocument doc)
        {
            UserAccountProvisionRequest account = new UserAccountProvisionRequest();
            account.Operation = ProvisionOperation.AccountUpdate;

            XmlNode userId = doc.SelectSingleNode("/user/user_id");
            if (userId != null && !string.IsNullOrEmpty(userId.InnerText))
            {
                account.UserID = userId.InnerText;
            }

            XmlNode account_id = doc.SelectSingleNode("/user/external_id");
            if (account_id != null && !string.IsNullOrEmpty(account_id.InnerText))
            {
                // FromBase64String throws FormatException on bad input, and the Guid constructor
                // throws unless exactly 16 bytes decode. SubmitResponse encodes the id back to
                // base64.
                byte[] bytes = Convert.FromBase64String(account_id.InnerText);
                account.AccountID = new Guid(bytes).ToString();
            }

            XmlNode adccorid = doc.SelectSingleNode("/user/adccorid");
            if (adccorid != null && !string.IsNullOrEmpty(adccorid.InnerText))
            {
                account.CorrelationId = adccorid.InnerText;
            }

            // Null when the XML has no directories_groups_write_back element.
            account.DirectoryGroupsWriteBack = ParseGroups(doc);

            account.CreateAccount = new DirectoryUserAccount();
            account.UpdateAccount = new DirectoryUserAccount();

            foreach (XmlNode attribUsage in doc.SelectNodes("/user/attributes/attribute"))
            {
                // Attribute elements whose name resolves to null or empty are skipped entirely.
                string name = attribUsage.Attributes["name"].GetNonEmptyValueOrDefault(null);

                if (!string.IsNullOrEmpty(name))
                {
                    string value = attribUsage.Attributes["value"].GetNonEmptyValueOrDefault(string.Empty);
                    // A missing type defaults to ldap and a missing operation to upsert; both are
                    // compared case-insensitively below.
                    string type = attribUsage.Attributes["type"].GetNonEmptyValueOrDefault("ldap");
                    string operation = attribUsage.Attributes["operation"].GetNonEmptyValueOrDefault("upsert");

                    KeyValuePair<string, string[]> attrib;
                    // Only type aldanex goes through the mapping. Every other type passes the name
                    // through unchanged, except memberOf, which is still split on semicolons.
                    switch (type.ToLowerInvariant())
                    {
                        case "aldanex":
                            attrib = ConvertToUserAccountAttribute(name, value);
                            break;
                        default:
                            if (name == "memberOf")
                            {
                                attrib = ConvertToUserAccountAttribute(name, value);
                            }
                            else
                            {
                                // Here an empty value gives a one-element array holding an empty
                                // string, unlike the zero-length array the mapping path returns.
                                attrib = new KeyValuePair<string, string[]>(name, new string[] { value });
                            }
                            break;
                    }

                    // create fills only the create set, update only the update set, upsert both.
                    // Any other operation drops the attribute without a log entry.
                    switch (operation.ToLowerInvariant())
                    {
                        case "create":
                            account.CreateAccount.AddAttribute(attrib.Key, attrib.Value);
                            break;
                        case "upsert":
                            account.CreateAccount.AddAttribute(attrib.Key, attrib.Value);
                            account.UpdateAccount.AddAttribute(attrib.Key, attrib.Value);
                            break;
                        case "update":
                            account.UpdateAccount.AddAttribute(attrib.Key, attrib.Value);
                            break;
                    }
                }
            }

            return account;
        }

        /// <summary>
        /// Returns null when the write-back element is absent; otherwise returns lists that may be
        /// empty.
        /// </summary>
        private DirectoryGroupsWriteBack ParseGroups(XmlDocument doc)
        {
            XmlNode groupsWriteBack = doc.SelectSingleNode("/user/directories_groups_write_back");
            if (groupsWriteBack != null)
            {
                List<string> baseOUs = new List<string>();
                List<ProvisionGroup> groups = new List<ProvisionGroup>();

                XmlNode baseOusNode = groupsWriteBack.SelectSingleNode("base_ous");
                if (baseOusNode != null)
                {
                    foreach (XmlNode ouNode in baseOusNode.SelectNodes("ou"))
                    {
                        // OU elements that are empty or whitespace-only are left out.
                        if (!string.IsNullOrWhiteSpace(ouNode.InnerText))
                        {
                            baseOUs.Add(ouNode.GetNonEmptyInnerTextOrDefault(string.Empty));
                        }
                    }
                }

                XmlNode groupsNode = groupsWriteBack.SelectSingleNode("groups");
                if (groupsNode != null)
                {
                    foreach (XmlNode groupNode in groupsNode.SelectNodes("group"))
                    {
                        XmlNode createNode = groupNode.SelectSingleNode("create");
                        XmlNode ouNode = groupNode.SelectSingleNode("ou");
                        XmlNode cnNode = groupNode.SelectSingleNode("cn");
                        XmlNode extIdNode = groupNode.SelectSingleNode("external_id");
                        XmlNode idNode = groupNode.SelectSingleNode("id");
                        XmlNode scopeNode = groupNode.SelectSingleNode("scope");
                        XmlNode typeNode = groupNode.SelectSingleNode("type");

                        ProvisionGroupScope scope = ProvisionGroupScope.None;
                        // TryParse overwrites scope whether or not it succeeds. On failure it
                        // holds the enum's zero value. Matching is case-sensitive and also accepts
                        // numeric text.
                        Enum.TryParse(scopeNode.GetNonEmptyInnerTextOrDefault(string.Empty), out scope);

                        ProvisionGroupType type = ProvisionGroupType.None;
                        Enum.TryParse(typeNode.GetNonEmptyInnerTextOrDefault(string.Empty), out type);

                        // Each child element is optional; a missing one falls back to the default
                        // passed here, with Create defaulting to false.
                        ProvisionGroup group = new ProvisionGroup()
                        {
                            CN = cnNode.GetNonEmptyInnerTextOrDefault(string.Empty),
                            OU = ouNode.GetNonEmptyInnerTextOrDefault(string.Empty),
                            Create = createNode.GetNonEmptyInnerTextOrDefault(false),
                            ExternalId = extIdNode.GetNonEmptyInnerTextOrDefault(string.Empty),
                            Id = idNode.GetNonEmptyInnerTextOrDefault(string.Empty),
                            Scope = scope,
                            Type = type
                        };

                        groups.Add(group);
                    }
                }

                return new DirectoryGroupsWriteBack()
                {
                    BaseOUs = baseOUs,
                    Groups = groups
                };
            }
            return null;
        }

        /// <summary>
        /// Issues a GET for queued updates and returns the non-empty user_id texts; the list is
        /// empty when none are found.
        /// </summary>
        public IList<string> Poll()
        {
            string correlationId = Guid.NewGuid().ToString();
            var queryString = new NameValueCollection();
            queryString.Add("adccorid", correlationId);

            var requestHeaders = new WebHeaderCollection();
            requestHeaders.Add("x-ol-request-id", correlationId);

            var request = CreateApiRequest("api/adc/v4/users/updates/", queryString, requestHeaders)
                .WithMethod(HttpMethod.Get)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.Xml);

            XmlDocument xml = null;
            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    xml = this.GetUtf8XmlDocument(response);
                }
            }
            catch (WebException exc)
            {
                // Only WebException is converted, logged with the correlation id in the message,
                // and rethrown as WebApiException; other exceptions propagate unchanged.
                WebApiException exception = exc.ToApiException(String.Format("{0} => Retrieve user updates (provisioning) from API", correlationId), request.RequestUri);
                _logger.ErrorFormat("{0}\r\n{1}", exception.Message, exc.ToString());
                throw exception;
            }
            finally
            {
                request = null;
            }

            List<string> userIds = new List<string>();

            // GetElementsByTagName matches user_id elements at any depth, not just direct children
            // of the root.
            XmlNodeList queue = xml.GetElementsByTagName("user_id");
            if (queue != null)
            {
                foreach (XmlNode userId in queue)
                {
                    if (!string.IsNullOrEmpty(userId.InnerText))
                    {
                        userIds.Add(userId.InnerText);
                    }
                }
            }

            return userIds;
        }

        /// <summary>
        /// Returns null when the API answers 404. The out correlationId is always the id generated
        /// here, even if the returned request carries one taken from the XML.
        /// </summary>
        public UserAccountProvisionRequest GetRequest(string userId, out string correlationId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException("userId");
            }

            correlationId = Guid.NewGuid().ToString();
            var queryString = new NameValueCollection();
            queryString.Add("adccorid", correlationId);

            var requestHeaders = new WebHeaderCollection();
            requestHeaders.Add("x-ol-request-id", correlationId);

            var request = CreateApiRequest("api/adc/v4/users/" + userId, queryString, requestHeaders)
                .WithMethod(HttpMethod.Get)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.Xml);

            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    XmlDocument xml = this.GetUtf8XmlDocument(response);
                    UserAccountProvisionRequest user = ParseRequest(xml);
                    // A correlation id parsed from the server's adccorid element wins; the
                    // generated one is used only when the XML lacks it.
                    if (string.IsNullOrEmpty(user.CorrelationId))
                    {
                        user.CorrelationId = correlationId;
                    }
                    return user;
                }
            }
            catch (WebException exc)
            {
                WebApiException exception = exc.ToApiException(String.Format("retrieve user provisioning request [{0}] from API", userId), request.RequestUri);
                // A 404 returns null without logging. Any other status, or a failure with no
                // status, is logged and thrown.
                if (exception.StatusCode.HasValue)
                {
                    if (exception.StatusCode.Value == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }
                _logger.ErrorFormat("{0}\r\n{1}", exception.Message, exc.ToString());
                throw exception;
            }
            finally
            {
                request = null;
            }
        }

        /// <summary>
        /// A new correlation id is produced even when responses is null, in which case no request
        /// is sent. An empty array still sends an empty users element.
        /// </summary>
        public void SubmitResponse(out string correlationId, params UserAccountProvisionResponse[] responses)
        {
            correlationId = Guid.NewGuid().ToString();

            if (responses == null)
            {
                return;
            }

            var queryString = new NameValueCollection();
            queryString.Add("adccorid", correlationId);

            var requestHeaders = new WebHeaderCollection();
            requestHeaders.Add("x-ol-request-id", correlationId);

            XElement users = new XElement("users");

            foreach (var resp in responses)
            {
                XElement user = new XElement("user");

                // The finally appends the element even when building it throws, but that exception
                // still leaves the method before any request is sent.
                try
                {
                    user.Add(new XElement("user_id", resp.UserID));
                    // A null or empty AccountID yields an empty external_id element. A non-GUID
                    // AccountID makes the Guid constructor throw FormatException.
                    user.Add(new XElement("external_id", string.IsNullOrEmpty(resp.AccountID) ? null : new Guid(resp.AccountID).ToBase64String()));
                    // bool.ToString gives "True"/"False", so it is lowered to "true"/"false".
                    user.Add(new XElement("success", (resp.Result == ProvisionOperationResult.Success).ToString().ToLowerInvariant()));
                    // The status is written as its decimal value, not as its name.
                    user.Add(new XElement("user_status", ((Enum)resp.AccountStatus).ToString("d")));
                    user.Add(new XElement("error_description", resp.Error != null ? resp.Error.Message : null));
                }
                finally
                {
                    users.Add(user);
                }
            }

            // The body is the users element serialized without indentation and sent as UTF-8 XML.
            var request = CreateApiRequest("/api/adc/v4/users/updates", queryString, requestHeaders)
                .WithMethod(HttpMethod.Put)
                .WithContentType(ContentType.Xml)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.Xml);
            try
            {
                using (var response = request.SendRequestWithUtf8(users.ToString(SaveOptions.DisableFormatting)))
                {
                    // NOOP, we don't do anything with the response, everything is good if no exception is thrown
                }
            }
            catch (WebException exc)
            {
                // Unlike Poll's, this message carries no correlation id; callers get it through
                // the out parameter.
                WebApiException exception = exc.ToApiException("submit provision responses to AldaNex API", request.RequestUri);
                _logger.ErrorFormat("{0}\r\n{1}", exception.Message, exc.ToString());
                throw exception;
            }
            finally
            {
                request = null;
            }
        }
    }
}
