/*
 * Collects the connector's health state in one process-wide report object, reached through
 * Instance, which creates it on first access. Callers fill run details with Init and the scalar
 * properties, and the component objects accumulate errors, warnings and counters.
 * ResetHealthMetrics zeroes those components between periods. The same object is serialized to XML
 * or JSON, and ToString renders a fixed-layout text report: a header, then per-directory blocks.
 * The sync queue, connection, connector, command handler and footer sections are added only when
 * the profile is Active, and every rendering helper appends to one shared StringBuilder in that
 * order.
 */
namespace AldaNex.Enterprise.Models
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using AldaNex.Enterprise.Extensions;
    using AldaNex.Enterprise.Models.Health;
    using Environment = System.Environment;

    [Serializable]
    [XmlRoot("healthReport")]
    public class HealthReport
    {
        /// <summary>
        /// Three-space indent unit; nested lines repeat it two or three times through {0}{0} and
        /// {0}{0}{0}.
        /// </summary>
        private static readonly string EXTRA_SPACE = new string(' ', 3);
        private static volatile HealthReport _instance;
        /// <summary>
        /// Explicit CRLF used to seed the report, start some section headings and end the
        /// AppendFormat line; AppendLine itself appends Environment.NewLine.
        /// </summary>
        private const string NEW_LINE = "\r\n";

        /// <summary>
        /// The component objects are created once in the constructor and these fields are never
        /// reassigned, so references returned by the getters stay the same across
        /// ResetHealthMetrics. SuperMuxHealth is the exception, being a settable property.
        /// </summary>
        private readonly SyncUserHealth _syncUserHealth;
        private readonly HealthBase _connectorHealth;
        private readonly UserHealthBase _commandHandlerHealth;
        private readonly DirectoryHealthMapping _directoryHealthMappings;
        private readonly DirectoryHealthRollup _directoryRollupHealth;

        private static object _lock = new object();

        private string _machineName;

        /// <summary>
        /// Threshold for listing the users of a user error: an error whose UniqueUserCount exceeds
        /// it is shown as a top-N-out-of-M list. Being a static int, it is 0 until set.
        /// </summary>
        public static int SyncUserHealthErrorMaxUserCount { get; set; }
        public static int SyncUserHealthErrorMaxCountForEachCategory { get; set; }

        private HealthReport()
        {
            _syncUserHealth = new SyncUserHealth();
            SuperMuxHealth = new SuperMuxHealth();
            _connectorHealth = new HealthBase();
            _commandHandlerHealth = new UserHealthBase();
            _directoryHealthMappings = new DirectoryHealthMapping();
            _directoryRollupHealth = new DirectoryHealthRollup();
            // Environment.MachineName can throw when the name cannot be read; the report then
            // carries an empty machine name instead of failing to build.
            try
            {
                _machineName = Environment.MachineName;
            }
            catch
            {
                _machineName = string.Empty;
            }
        }

        public static HealthReport Instance
        {
            get
            {
                // Created lazily on first access with only the constructor's setup, so Init must
                // still be called to fill the run details.
                if (_instance == null)
                {
                    _instance = new HealthReport();
                }

                return _instance;
            }
        }

        public string MachineName
        {
            get { return _machineName; }
            set { _machineName = value; }
        }

        [XmlElement(ElementName = "configInfo")]
        public CloudConfigInfo CloudConfigInfo { get; set; }

        [XmlElement(ElementName = "serverInfo")]
        public ServerInfo ServerInfo { get; set; }

        [XmlElement(ElementName = "connectorId")]
        public string ConnectorId { get; set; }

        /// <summary>
        /// Set to the local time when Init runs, not refreshed on each render.
        /// </summary>
        public DateTime currentTime { get; set; }

        public bool state { get; set; }

        public ConnectorProfile profile { get; set; }

        /// <summary>
        /// Receives Init's lastTimeExeucted argument.
        /// </summary>
        public DateTime lastForstScan { get; set; }

        public DateTime lastUserSync { get; set; }

        public bool currentlySyncing { get; set; }

        /// <summary>
        /// Printed as the processing queue size in the Active sync queue section; nothing in this
        /// class updates it.
        /// </summary>
        public int userQueueCount { get; set; }

        /// <summary>
        /// Time until the next full sync. The footer prints it in minutes when positive and
        /// "shortly" when zero or negative. It is excluded from XML.
        /// </summary>
        [XmlIgnore]
        public TimeSpan NextUserSyncMustExecuteWithin { get; set; }

        /// <summary>
        /// Divisor for the header's per-minute figures. A zero span divides by zero minutes as a
        /// double, giving infinity or NaN rather than an exception.
        /// </summary>
        [XmlIgnore]
        public TimeSpan LoopSignalTimeout { get; set; }

        /// <summary>
        /// Exposes the mapping's value list for serialization; the per-directory text blocks
        /// iterate the same list.
        /// </summary>
        public List<DirectoryHealth> entries
        {
            get { return _directoryHealthMappings.Values; }
        }

        /// <summary>
        /// Kept out of JSON, which gets the directory data through entries instead; the rollup
        /// below is likewise left out of JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public DirectoryHealthMapping DirectoryHealthMappings
        {
            get { return _directoryHealthMappings; }
        }

        [Newtonsoft.Json.JsonIgnoreAttribute]
        public DirectoryHealthRollup DirectoryRollupHealth
        {
            get { return _directoryRollupHealth; }
        }

        public SyncUserHealth SyncUserHealth
        {
            get { return _syncUserHealth; }
        }

        [XmlElement(ElementName = "superMuxHealth")]
        public SuperMuxHealth SuperMuxHealth { get; set; }

        public UserHealthBase CommandHandlerHealth
        {
            get { return _commandHandlerHealth; }
        }

        public HealthBase ConnectorHealth
        {
            get { return _connectorHealth; }
        }

        /// <summary>
        /// Stamps currentTime with the call time and stores the run details. It touches none of the
        /// counters, ConnectorId or queue fields.
        /// </summary>
        public void Init(ConnectorProfile connectorProfile, TimeSpan loopSignalTimeout, DateTime lastTimeExeucted,
            CloudConfigInfo cloudConfigInfo, ServerInfo serverInfo)
        {
            currentTime = DateTime.Now;
            profile = connectorProfile;
            LoopSignalTimeout = loopSignalTimeout;
            lastForstScan = lastTimeExeucted;
            CloudConfigInfo = cloudConfigInfo;
            ServerInfo = serverInfo;
        }

        /// <summary>
        /// Resets the five counter components; the per-directory entries and the scalar properties
        /// keep their values.
        /// </summary>
        public void ResetHealthMetrics()
        {
            _syncUserHealth.Reset();
            SuperMuxHealth.Reset();
            _connectorHealth.Reset();
            _commandHandlerHealth.Reset();
            _directoryRollupHealth.Reset();
        }

        public override string ToString()
        {
            return GetHealthInfo();
        }

        public string ToJsonString()
        {
            // Serializes the whole instance with indentation. Members marked JsonIgnore are
            // omitted, and static properties such as Instance and the limits are not instance
            // members, so they do not appear.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        private string GetHealthInfo()
        {
            // Seeded with a line break so the report text starts on its own line.
            var healthBuilder = new System.Text.StringBuilder(NEW_LINE);

            BuildHealthHeaderInfo(healthBuilder, this);

            // Only Active profiles get the queue section; the directory list below prints for
            // every profile.
            if (profile == ConnectorProfile.Active)
            {
                BuildSyncUserQueueHealthInfo(healthBuilder, this);
            }

            healthBuilder.AppendLine("\r\nDirectory Information:");
            // Each DirectoryHealth gets its own block, in the order of the mapping's value list.
            DirectoryHealthMappings.Values.ForEach(dirHealth => BuildDirectorySyncHealthInfo(healthBuilder, dirHealth));

            if (profile == ConnectorProfile.Active)
            {
                BuildSuperMuxHealthInfo(healthBuilder, SuperMuxHealth);
                BuildConnectorHealthInfo(healthBuilder, ConnectorHealth);
                BuildCommandHandlerHealthInfo(healthBuilder, CommandHandlerHealth);
                BuildHealthFooterInfo(healthBuilder, this);
            }

            return healthBuilder.ToString();
        }

        private void BuildHealthHeaderInfo(System.Text.StringBuilder healthBuilder, HealthReport report)
        {
            // The header opens with a 75-asterisk rule; the other sections use 75-dash rules.
            healthBuilder.AppendLine(new string('*', 75));
            healthBuilder.AppendLine();

            if (report.profile == ConnectorProfile.Active)
            {
                /*************************** ACTIVE PROFILE OF THE CONNECTOR ***************************/

                healthBuilder.AppendLine("Connector profile: [Active]");

                // Argument order is swapped against the text: {0} is the event count and {1} the
                // loop period. For example, a 5-minute period prints "last 5.00 minutes".
                healthBuilder.AppendLine(string.Format("Number of real time directory change notifications received in last {1:N2} minutes: {0:N0}",
                    report.DirectoryRollupHealth.RealTimeEventsCount, LoopSignalTimeout.TotalMinutes));

                // The average is divided by the loop period in minutes, so an average of 30 with a
                // 5-minute period prints 6.00.
                healthBuilder.AppendLine(string.Format("Average number of real time directory change notifications received per minute in last 24 hours: {0:N2}",
                    report.DirectoryRollupHealth.RealTimeAvgEventsCount / LoopSignalTimeout.TotalMinutes));

                healthBuilder.AppendLine(string.Format("{0}Last time directory change notifications received at: {1}", EXTRA_SPACE, report.DirectoryRollupHealth.LastTimeEventNotificationReceived));
                healthBuilder.AppendLine(string.Format("Total potential user count: {0:N0}", report.DirectoryRollupHealth.PotentialUserCount));
            }
            else
            {
                healthBuilder.AppendLine(string.Format("Connector profile: [{0}]", report.profile));
            }

            // With no cloud config every line in this block is skipped, including ConnectorId,
            // which is a property of the report itself.
            if (CloudConfigInfo != null)
            {
                healthBuilder.AppendLine(string.Format("{0}DirectoryId: {1}", EXTRA_SPACE, CloudConfigInfo.DirectoryId));
                healthBuilder.AppendLine(string.Format("{0}ConnectorId: {1}", EXTRA_SPACE, ConnectorId));
                healthBuilder.AppendLine(string.Format("{0}UpdateUserThroughput: {1}", EXTRA_SPACE, CloudConfigInfo.UpdateUserThroughput));
                healthBuilder.AppendLine(string.Format("{0}UseStatusMethod2: {1}", EXTRA_SPACE, CloudConfigInfo.UseStatusMethod2));

                // Batch details print only for a batch size above 1; a size of 1 or less prints
                // none of them.
                if (CloudConfigInfo.UpdateUserBatchSize > 1)
                {
                    healthBuilder.AppendLine(string.Format("{0}Batch processing is enabled.", EXTRA_SPACE));
                    healthBuilder.AppendLine(string.Format("{0}Batch size: {1}", EXTRA_SPACE, CloudConfigInfo.UpdateUserBatchSize));
                    healthBuilder.AppendLine(string.Format("{0}Batch timeout: {1}", EXTRA_SPACE, CloudConfigInfo.UpdateUserBatchTimeout));
                }
            }

            healthBuilder.AppendLine();
            healthBuilder.AppendLine(new string('-', 75));
        }

        private void BuildCommandHandlerHealthInfo(System.Text.StringBuilder healthBuilder, UserHealthBase commandHandlerHealth)
        {
            healthBuilder.AppendLine("\r\nCommand Handler health information:");
            healthBuilder.AppendLine(new string('-', 75));

            BuildUserHealthBaseInfo(healthBuilder, commandHandlerHealth, "command handler");
        }

        private void BuildSyncUserQueueHealthInfo(System.Text.StringBuilder healthBuilder, HealthReport report)
        {
            SyncUserHealth syncUserHealth = report.SyncUserHealth;

            healthBuilder.AppendLine("\r\nSync User Queue Information:");
            healthBuilder.AppendLine(new string('-', 75));

            healthBuilder.AppendLine(string.Format("{0}Number of users currently in processing queue: {1:N0}", EXTRA_SPACE, report.userQueueCount));
            healthBuilder.AppendLine(string.Format("{0}Number of users processed (RealTime + FullSync): {1:N0}", EXTRA_SPACE, syncUserHealth.UsersProcessedCount));
            healthBuilder.AppendLine(string.Format("{0}Number of users proceeded through only full Sync: {1:N0}", EXTRA_SPACE, syncUserHealth.UsersSyncCount));

            healthBuilder.AppendLine();

            BuildUserHealthBaseInfo(healthBuilder, syncUserHealth, "user sync");
        }

        private void BuildDirectorySyncHealthInfo(System.Text.StringBuilder healthBuilder, DirectoryHealth dirHealth)
        {
            healthBuilder.AppendLine(new string('-', 75));

            healthBuilder.AppendLine(string.Format("{0}Domain name: {1}", EXTRA_SPACE, dirHealth.name));
            healthBuilder.AppendLine(string.Format("{0}Can reach Domain Controller: {1}", EXTRA_SPACE, dirHealth.canReachDC.ConvertToYesNo()));

            // Non-Active profiles show only the domain name, reachability and the error list for
            // each directory.
            if (profile == ConnectorProfile.Active)
            {
                healthBuilder.AppendLine(string.Format("{0}Potential user count: {1:N0}", EXTRA_SPACE, dirHealth.SyncStatus.potentialUserCount));
                healthBuilder.AppendLine(string.Format("{0}Real time directory change notification counts: {1:N0}", EXTRA_SPACE, dirHealth.ADEventStatus.changeRate));
                healthBuilder.AppendLine(string.Format("{0}Real time avg. directory change notification counts: {1:0.00}", EXTRA_SPACE, dirHealth.ADEventStatus.chnageRateAvg));
                healthBuilder.AppendLine(string.Format("{0}Is Sync successful: {1}", EXTRA_SPACE, dirHealth.SyncStatus.sucsess.ConvertToYesNo()));
                healthBuilder.AppendLine(string.Format("{0}Sync started at: {1}", EXTRA_SPACE, dirHealth.SyncStatus.lastSucsess));
                healthBuilder.AppendLine(string.Format("{0}Worker State: {1}", EXTRA_SPACE, dirHealth.listeningToEvents));
                // Printed as total minutes with two decimals.
                healthBuilder.AppendLine(string.Format("{0}Time taken to poll: {1:N2} Minutes", EXTRA_SPACE, dirHealth.SyncStatus.timeTakenToPoll.TotalMinutes));


                healthBuilder.AppendLine();
                healthBuilder.AppendLine();

                healthBuilder.AppendLine(string.Format("{0}Directory User Query Results", EXTRA_SPACE));
                healthBuilder.AppendLine(string.Format("{0}{0}Directory Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.DirectoryUserCount));
                healthBuilder.AppendLine(string.Format("{0}{0}Created/Updated AldaNex Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.CreatedUpdatedUserCount));
                healthBuilder.AppendLine(string.Format("{0}{0}Moved/Out-of-Scope AldaNex Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.MovedOrOutOfScopeUserCount));

                healthBuilder.AppendLine(string.Format("{0}Directory User Delete Results", EXTRA_SPACE));
                healthBuilder.AppendLine(string.Format("{0}{0}Deleted Directory Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.DeletedDirectoryUserCount));
                healthBuilder.AppendLine(string.Format("{0}{0}Deleted AldaNex Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.DeletedAldanexUserCount));

                healthBuilder.AppendLine(string.Format("{0}Unaccounted AldaNex User Results", EXTRA_SPACE));
                healthBuilder.AppendLine(string.Format("{0}{0}AldaNex Users: {1:N0}", EXTRA_SPACE, dirHealth.DirectoryQueryResult.UnAccountedAldaNexUserCount));

                healthBuilder.AppendLine();

                healthBuilder.AppendLine(string.Format("{0}Total Directory sync failure count: {1:N0}", EXTRA_SPACE, dirHealth.SyncStatus.totalErrorCount));

                // DateTime.MinValue marks that no failure was recorded, so the line is left out.
                if (dirHealth.SyncStatus.firstFailure != DateTime.MinValue)
                {
                    healthBuilder.AppendLine(string.Format("{0}First failure occured at: {1}", EXTRA_SPACE, dirHealth.SyncStatus.firstFailure));
                }
            }

            // The error list prints for every profile; an empty list yields a single "No Directory
            // errors found" line.
            if (dirHealth.ErrorMessages.Count > 0)
            {
                healthBuilder.AppendLine(string.Format("{0}Unique Directory error counts: {1:N0}", EXTRA_SPACE, dirHealth.UniqueErrorCount));

                int errorIndex = 1;
                // Index width comes from the entry count. With 12 errors, index 1 is padded to "
                // 1" so it lines up with "12".
                int maxIndexDigits = dirHealth.ErrorMessages.Count.ToString().Length;

                foreach (var error in dirHealth.ErrorMessages)
                {
                    healthBuilder.AppendLine(string.Format("{0}{0}{1}. Error \"{2}\" occured {3:N0} times",
                        EXTRA_SPACE, GetIndexIntend(errorIndex++, maxIndexDigits), error.message, error.count));
                }
            }
            else
            {
                healthBuilder.AppendLine(string.Format("{0}No Directory errors found", EXTRA_SPACE));
            }
        }

        private void BuildConnectorHealthInfo(System.Text.StringBuilder healthBuilder, HealthBase connectorHealth)
        {
            healthBuilder.AppendLine("\r\nConnector information:");
            healthBuilder.AppendLine(new string('-', 75));

            BuildHealthBaseInfo(healthBuilder, connectorHealth, "Connector");
        }

        private void BuildSuperMuxHealthInfo(System.Text.StringBuilder healthBuilder, SuperMuxHealth superMuxHealth)
        {
            // ConnectionType is an int, so this heading shows its number; the "Mux" or "SuperMux"
            // label is derived further down for the error lines.
            healthBuilder.AppendLine(string.Concat(NEW_LINE, superMuxHealth.ConnectionType, " information:"));
            healthBuilder.AppendLine(new string('-', 75));

            // DateTime.MinValue means the event never happened. Received, sent and connected then
            // print 0, while a disconnect that never happened prints -1.
            double timeSpentAfterLastReceived = superMuxHealth.LastMessageReceivedAt != DateTime.MinValue
                ? DateTime.Now.Subtract(superMuxHealth.LastMessageReceivedAt).TotalSeconds
                : 0;

            double timeSpentAfterLastSent = superMuxHealth.LastMessageSentAt != DateTime.MinValue
                ? DateTime.Now.Subtract(superMuxHealth.LastMessageSentAt).TotalSeconds
                : 0;
            double timeSpentAfterLastConnected = superMuxHealth.LastConnectedAt != DateTime.MinValue
                ? DateTime.Now.Subtract(superMuxHealth.LastConnectedAt).TotalMinutes
                : 0;
            double timeSpentAfterLastDisconnected = superMuxHealth.LastDisconnectedAt != DateTime.MinValue
                ? DateTime.Now.Subtract(superMuxHealth.LastDisconnectedAt).TotalMinutes
                : -1;

            // AppendFormat adds no line break of its own, hence the trailing NEW_LINE argument.
            healthBuilder.AppendFormat("{0}{1} is {2}connected. MessageReceived: {3:N2} seconds ago, MessageSent: {4:N2} seconds ago, Connected: {5:N2} minutes ago, Disconnected: {6:N2} minutes ago.{7}"
                , EXTRA_SPACE
                , superMuxHealth.ConnectionType
                , superMuxHealth.IsConnected ? string.Empty : "not "
                , timeSpentAfterLastReceived
                , timeSpentAfterLastSent
                , timeSpentAfterLastConnected
                , timeSpentAfterLastDisconnected
                , NEW_LINE);

            // Connection type 0 is labelled Mux and any other value SuperMux in the error and
            // warning headings.
            string connectionType = superMuxHealth.ConnectionType == 0
                ? "Mux"
                : "SuperMux";

            BuildHealthBaseInfo(healthBuilder, superMuxHealth, connectionType);
        }

        private void BuildHealthFooterInfo(System.Text.StringBuilder healthBuilder, HealthReport report)
        {
            healthBuilder.AppendLine("\r\nOther health information:");
            healthBuilder.AppendLine(new string('-', 75));

            healthBuilder.AppendLine(string.Format("Is Full Sync currently in progress: {0}", report.currentlySyncing.ConvertToYesNo()));
            healthBuilder.AppendLine(string.Format("Last Full Sync had started at: {0}", report.lastUserSync));

            // Only a strictly positive remaining time prints a figure, such as 2.5 minutes as
            // 2.50; zero or overdue prints "shortly".
            if (report.NextUserSyncMustExecuteWithin.TotalMinutes > 0)
            {
                healthBuilder.AppendLine(string.Format("Next Full Sync executes approximately in {0:0.00} minutes.",
                    report.NextUserSyncMustExecuteWithin.TotalMinutes));
            }
            else
            {
                healthBuilder.AppendLine("Next Full Sync will be executed shortly.");
            }

            // TimeTakenToPoll is divided by 60 to print minutes.
            healthBuilder.AppendLine(string.Format("Total polling time : {0:N2} Minutes", report.DirectoryRollupHealth.TimeTakenToPoll / 60));

            healthBuilder.AppendLine();
            healthBuilder.AppendLine(new string('-', 75));
        }

        /// <summary>
        /// User-level errors and warnings come first, then the base-level lists under an "other"
        /// label. The "user sync" section therefore shows both "user sync error" and "other user
        /// sync error" groups.
        /// </summary>
        private void BuildUserHealthBaseInfo(System.Text.StringBuilder healthBuilder, UserHealthBase userHealthBase, string healthType)
        {
            BuildUserSyncErrors(healthBuilder, userHealthBase.UniqueErrorCount, userHealthBase.UserErrors, healthType + " error");
            BuildUserSyncErrors(healthBuilder, userHealthBase.UniqueWarningCount, userHealthBase.UserWarnings, healthType + " warning");
            healthBuilder.AppendLine();

            BuildHealthBaseInfo(healthBuilder, userHealthBase, "other " + healthType);
        }

        private void BuildHealthBaseInfo(System.Text.StringBuilder healthBuilder, HealthBase userHealthBase, string healthType)
        {
            BuildHealthErrors(healthBuilder, userHealthBase.UniqueErrorCount, userHealthBase.Errors, healthType + " error");
            BuildHealthErrors(healthBuilder, userHealthBase.UniqueWarningCount, userHealthBase.Warnings, healthType + " warning");

            healthBuilder.AppendLine();
        }

        /// <summary>
        /// errors holds the entries kept for display, while uniqueCount is the total seen. When the
        /// total is larger the heading says "top": 12 unique with 10 kept prints "Following are the
        /// top 10 unique user sync error(s)".
        /// </summary>
        private void BuildUserSyncErrors(System.Text.StringBuilder healthBuilder, int uniqueCount, List<UserHealthError> errors, string errorType)
        {
            if (errors.Count > 0)
            {
                healthBuilder.AppendLine(string.Format("{0}Unique {1} counts: {2:N0}", EXTRA_SPACE, errorType, uniqueCount));

                int syncErrorIndex = 1;
                int maxIndexDigits = errors.Count.ToString().Length;

                // Grammar only: "is" for a single entry, "are" for more.
                var verb = errors.Count > 1 ? "are" : "is";
                var top = uniqueCount > errors.Count ? "top " : string.Empty;

                healthBuilder.AppendLine(string.Format("{0}Following {1} the {2}{3:N0} unique {4}(s):", EXTRA_SPACE, verb,
                    top, errors.Count, errorType));

                foreach (var error in errors)
                {
                    var errorVerb = error.Users.Count > 1 ? "are" : "is";

                    healthBuilder.AppendLine(new string('-', 75));

                    healthBuilder.AppendLine(string.Format("{0}{0}{1}. \"{2}\" occured {3:N0} times",
                        EXTRA_SPACE, GetIndexIntend(syncErrorIndex++, maxIndexDigits), error.ErrorMessage, error.ErrorCount));

                    // At or below the limit the heading introduces all listed users; above it the
                    // listed users are described as the top N out of UniqueUserCount.
                    if (error.UniqueUserCount <= SyncUserHealthErrorMaxUserCount)
                    {
                        healthBuilder.AppendLine(string.Format("{0}{0}Following {1} the {2:N0} user(s):",
                            EXTRA_SPACE, errorVerb, error.Users.Count));
                    }
                    else
                    {
                        healthBuilder.AppendLine(string.Format("{0}{0}Following {1} the top {2:N0} user(s) out of {3:N0}:",
                            EXTRA_SPACE, errorVerb, error.Users.Count, error.UniqueUserCount));
                    }

                    foreach (var healthUser in error.Users)
                    {
                        // Missing-attribute suffix: nothing for a null or empty list, "First
                        // missing attribute" for exactly one, and a comma-joined list for two or
                        // more.
                        healthBuilder.AppendLine(string.Format("{0}{0}{0}User DistinguishedName: {1}, ExternalId: {2}{3}",
                            EXTRA_SPACE
                            , healthUser.DistinguishedName
                            , healthUser.ExternalId
                            , healthUser.MissingAttributes == null || healthUser.MissingAttributes.Count == 0 ? string.Empty :
                                healthUser.MissingAttributes.Count == 1 ? string.Format(",  First missing attribute: {0}", healthUser.MissingAttributes[0]) :
                                    string.Format(", Missing one of the attributes: {0}", string.Join(", ", healthUser.MissingAttributes))));
                    }
                }
            }
            else
            {
                healthBuilder.AppendLine(string.Format("{0}No {1} found.", EXTRA_SPACE, errorType));
            }

            healthBuilder.AppendLine(new string('-', 75));
        }

        /// <summary>
        /// Same layout as the user variant but without per-user lines; both end with a separator
        /// even when the list is empty.
        /// </summary>
        private void BuildHealthErrors(System.Text.StringBuilder healthBuilder, int uniqueCount, List<HealthError> errors, string errorType)
        {
            var totalErrors = errors.Count;

            if (totalErrors > 0)
            {
                healthBuilder.AppendLine(string.Format("{0}Unique {1} counts: {2:N0}", EXTRA_SPACE, errorType, uniqueCount));

                int errorIndex = 1;
                int maxIndexDigits = totalErrors.ToString().Length;

                var verb = totalErrors > 1 ? "are" : "is";
                var top = uniqueCount > totalErrors ? "top " : string.Empty;

                healthBuilder.AppendLine(string.Format("{0}Following {1} the {2}{3:N0} unique {4}(s):", EXTRA_SPACE, verb,
                    top, totalErrors, errorType));

                foreach (var error in errors)
                {
                    healthBuilder.AppendLine(string.Format("{0}{0}{1}. \"{2}\" occured {3:N0} times",
                        EXTRA_SPACE, GetIndexIntend(errorIndex++, maxIndexDigits), error.ErrorMessage, error.ErrorCount));
                }
            }
            else
            {
                healthBuilder.AppendLine(string.Format("{0}No {1} found", EXTRA_SPACE, errorType));
            }

            healthBuilder.AppendLine(new string('-', 75));
        }

        /// <summary>
        /// Left-pads an index with spaces to maxLength digits, so index 3 with maxLength 2 gives "
        /// 3". maxLength must be at least the index's digit count, because a negative pad length
        /// makes the string constructor throw. Callers derive it from the list count, and every
        /// index stays within that count.
        /// </summary>
        private static string GetIndexIntend(int index, int maxLength)
        {
            int digits = index.ToString().Length;

            return string.Format("{0}{1}", new string(' ', maxLength - digits), index);
        }
    }
}
