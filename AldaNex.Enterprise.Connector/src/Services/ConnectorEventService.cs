/*
 * Posts connector events to the API server as XML and keeps a per-process count of exception
 * messages for reporting. Publish first counts exception messages in a static dictionary shared by
 * all instances. It then asks the inherited History whether the message should be processed now,
 * and drops repeats only when the message also starts with a filtered prefix. Next it builds the
 * event XML, logs error-type events, and posts only when outbound communication is enabled,
 * logging and swallowing web failures. ClearErrorLog and ErrorReport reset and read the same
 * counts under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Web;


namespace AldaNex.Enterprise.Connector.Services
{
    public class ConnectorEventService : ConnectorWebService, IConnectorEventService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (ConnectorEventService));
        /// <summary>
        /// Lowercase prefixes checked against the trimmed, lowercased message. Only messages
        /// starting with one of these can be suppressed as repeats.
        /// </summary>
        static List<string> _filterthese = new List<string>() {
            "unable to receive directory change notification",
            "unable to resolve the well-known guid",
            "unable to access deleted objects container",
            "connector is unable to access the deleted objects",
            "unable to execute directory synchronization because the directory forest group search did not complete sucessfull",
            "error while attempting to connect to: "
            };

        /// <summary>
        /// Static: counts are shared by every instance; access is guarded by _errorLogLock.
        /// </summary>
        private static Dictionary<string, int> _errorLog = new Dictionary<string, int>();
        private static readonly object _errorLogLock = new object();

        void StoreMessageCount(string message)
        {
            // increment error
            try
            {
                lock (_errorLogLock)
                {
                    // The first occurrence adds a count of 1. Once a count reaches int.MaxValue,
                    // the else branch tries Add on an existing key, which throws; the empty catch
                    // swallows it, so the count stays at int.MaxValue.
                    if (_errorLog.ContainsKey(message) && _errorLog[message] < int.MaxValue)
                    {
                        _errorLog[message]++;
                    }
                    else
                    {
                        _errorLog.Add(message, 1);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the shared counts for every instance, not just this one.
        /// </summary>
        public void ClearErrorLog()
        {
            try
            {
                lock (_errorLogLock)
                {
                    _errorLog.Clear();
                }
            }
            catch { }
        }

        public string ErrorReport
        {
            get
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    lock (_errorLogLock)
                    {
                        foreach (var item in _errorLog)
                        {
                            // One line per message in the form "[count] - message" followed by
                            // CRLF, e.g. a message seen 3 times gives "[3] - message". Returns an
                            // empty string when nothing has been counted.
                            sb.AppendFormat("[{0}] - {1}\r\n", item.Value, item.Key);
                        }
                    }

                    return sb.ToString();
                }
                catch (Exception ex)
                {
                    return ex.ToString();
                }
            }
        }

        bool Filterable(string message)
        {
            // The prefix test is case-sensitive, but Publish trims and lowercases first, so "
            // Unable to resolve the well-known GUID x" still matches.
            return _filterthese.Any(a => message.StartsWith(a));
        }



        /// <summary>
        /// Passes 3600 and 3601 to the base constructor as History's minTime and maxAge; that
        /// constructor is the one that creates History.
        /// </summary>
        public ConnectorEventService(ConnectorConfiguration config) : base(config, 3600, 3601)
        {
        }

        #region IConnectorService Members

        public void Publish(ConnectorEventType eventType, string message, SyncUserAccount syncUserAccount = null)
        {
            // Only Exception and VisibleException are counted. ProvisionException is logged below
            // but not counted.
            if (eventType == ConnectorEventType.Exception || eventType == ConnectorEventType.VisibleException)
            {
                // increment error
                StoreMessageCount(message);
            }

            // An event is skipped only when both conditions hold: History does not answer Yes, and
            // the message matches a filtered prefix. Repeated messages without such a prefix are
            // still sent.
            if (this.History.ShouldProcess(message, DateTime.Now) != History.ShouldProcessResult.Yes && Filterable(message.Trim().ToLower()))
            {
                _logger.DebugFormat("Event has been sent to aldanex within last 60 minutes {0}", message);
                return;
            }
            // build XML message payload
            XElement root = new XElement("event");
            root.Add(new XElement("directory-id", this.Configuration.DirectoryId));
            // Format "d" writes the enum's numeric value, e.g. a member with value 2 becomes "2".
            root.Add(new XElement("event-type-id", eventType.ToString("d")));
            root.Add(new XElement("host", EnvironmentInfo.HostName));
            root.Add(new XElement("notes", message));

            // A user element is added only when an account with a non-empty distinguished name is
            // present.
            if (syncUserAccount != null && syncUserAccount.Account != null && !String.IsNullOrEmpty(syncUserAccount.Account.DistinguishedName))
            {
                // append user details
                XElement user = new XElement("user");
                XElement distinguished_name = new XElement("distinguished_name", syncUserAccount.Account.DistinguishedName);
                user.Add(distinguished_name);

                root.Add(user);
            }

            // create request
            HttpWebRequest request = CreateApiRequest("api/adc/v4/events/")
                .WithMethod(HttpMethod.Post)
                .WithContentType(ContentType.Xml)
                .WithCompression(DecompressionMethods.GZip)
                .WithResponseAs(AcceptType.None);

            switch (eventType)
            {
                case ConnectorEventType.Exception:
                case ConnectorEventType.ProvisionException:
                case ConnectorEventType.VisibleException:
                    _logger.ErrorFormat("Sending error message event to server: {0} - {1}", eventType, message);
                    break;
            }
            try
            {
                // When outbound communication is off, the request is built but never sent.
                if(this.IncludeOutboundComms)
                {
                    // Whatever SendRequestWithUtf8 returns is disposed at once without being read.
                    using(request.SendRequestWithUtf8(root.ToString(SaveOptions.DisableFormatting)))
                    {
                    }
                }
            }
            catch(WebException webException)
            {
                // Only WebException is handled here. It is turned into a readable message, logged
                // with the full exception and not rethrown; other exception types still reach the
                // caller.
                WebApiException expectedException = webException.ToApiException(string.Format("Publish event [{0}] with message '{1}' to AldaNex API", eventType, message), request.RequestUri);
                _logger.ErrorFormat("{0}\r\n{1}", expectedException.Message, webException.ToString());
                // eat error since we can't do anything about it
            }
            finally
            {
                request = null;
            }
        }


        #endregion
    }
}
