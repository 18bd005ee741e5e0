/*
 * Typed, read-only access to the connector's configuration. Each property reads the
 * ApplicationSettingsBase indexer. On first use, the indexer asks the provider named in the
 * SettingsProvider attribute, AppDomainSettingsProvider, for the values of all the properties at
 * once and keeps them. That provider takes the ClientSettingsSection from the current AppDomain's
 * configuration and hands over the raw text of each entry it finds. Properties without an entry
 * fall back to the text of their DefaultSettingValue; Settings.Default is the one shared instance,
 * and nothing is saved back.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Properties
{
    /// <summary>
    /// Application-scoped connector settings from the config section
    /// applicationSettings/AldaNex.Enterprise.Connector.Properties.Settings (Console.exe.config,
    /// ConnectorService.exe.config); a setting missing there takes the default given here.
    /// Public because the console (002) reads it as well.
    /// </summary>
    [SettingsProvider(typeof(AppDomainSettingsProvider))]
    public sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the type is first used; Synchronized makes the indexer lock around each
        /// read, so all threads can share this one instance, which Default hands out.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Each getter reads the base indexer with a key that must equal the property name, because
        /// the provider looks entries up by SettingsProperty.Name, which ApplicationSettingsBase
        /// takes from the property. The value comes back already converted to the declared type, so
        /// the cast only unboxes it.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string AcceptableDownloadUriHost { get { return (string)this["AcceptableDownloadUriHost"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080/")]
        public string ApiBaseUrl { get { return (string)this["ApiBaseUrl"]; } }

        /// <summary>
        /// Enum defaults are written as the member name, which the settings infrastructure converts
        /// to the enum; a config entry for this setting gives a member name the same way.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Notification")]
        public MethodOfChangeNotification ChangeNotificationMethod { get { return (MethodOfChangeNotification)this["ChangeNotificationMethod"]; } }

        /// <summary>
        /// TimeSpan values use hours:minutes:seconds, so 00:00:30 is 30 seconds; config entries
        /// take the same form.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan ChangeNotificationPollInterval { get { return (TimeSpan)this["ChangeNotificationPollInterval"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ClearCacheOnBadConnection { get { return (bool)this["ClearCacheOnBadConnection"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan ControllerStopTimeout { get { return (TimeSpan)this["ControllerStopTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("10")]
        public int DefaultConnectionLimit { get { return (int)this["DefaultConnectionLimit"]; } }

        /// <summary>
        /// None is the LDAP library's option to chase no referrals.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("None")]
        public ReferralChasingOptions DirectoryServiceReferralChasing { get { return (ReferralChasingOptions)this["DirectoryServiceReferralChasing"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("500")]
        public int DirectoryServiceSearchPageSize { get { return (int)this["DirectoryServiceSearchPageSize"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("1000000")]
        public int DirectoryServiceSearchSizeLimit { get { return (int)this["DirectoryServiceSearchSizeLimit"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool DisablePopulateManagers { get { return (bool)this["DisablePopulateManagers"]; } }

        /// <summary>
        /// &lt;ArrayOfString /&gt; is the XML of an empty StringCollection, so by default this is a
        /// list with no entries rather than null. The same holds for ExcludeDomains,
        /// HttpListenerUrls, IncludeDomains and SecurityGroupsFilter.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("<ArrayOfString />")]
        public StringCollection DomainControllerWhiteList { get { return (StringCollection)this["DomainControllerWhiteList"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool DssoTranslateWindowsUserNameToDNUsingUpn { get { return (bool)this["DssoTranslateWindowsUserNameToDNUsingUpn"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public bool? EnableHttpListener { get { return (bool?)this["EnableHttpListener"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("<ArrayOfString />")]
        public StringCollection ExcludeDomains { get { return (StringCollection)this["ExcludeDomains"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ForceFullSyncRegardlessOfQueue { get { return (bool)this["ForceFullSyncRegardlessOfQueue"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ForceUpdateInSync { get { return (bool)this["ForceUpdateInSync"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("<ArrayOfString />")]
        public StringCollection HttpListenerUrls { get { return (StringCollection)this["HttpListenerUrls"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string IdentityProviderAppBaseUrl { get { return (string)this["IdentityProviderAppBaseUrl"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("<ArrayOfString />")]
        public StringCollection IncludeDomains { get { return (StringCollection)this["IncludeDomains"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool IncludeOutboundComms { get { return (bool)this["IncludeOutboundComms"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool IncludePrimaryGroup { get { return (bool)this["IncludePrimaryGroup"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool IsDirectoryNotificationEnabled { get { return (bool)this["IsDirectoryNotificationEnabled"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool IsFindAllDomainControllersEnabled { get { return (bool)this["IsFindAllDomainControllersEnabled"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan LdapConnectionTimeout { get { return (TimeSpan)this["LdapConnectionTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool LdapConnectionUseServerDnsName { get { return (bool)this["LdapConnectionUseServerDnsName"]; } }

        /// <summary>
        /// With the defaults the retry backoff values run from 1 second (ListenerMinRetryBackoff)
        /// through 3 seconds (this one) to 5 minutes (ListenerMaxRetryBackoff).
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:03")]
        public TimeSpan ListenerDeltaRetryBackoff { get { return (TimeSpan)this["ListenerDeltaRetryBackoff"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:05:00")]
        public TimeSpan ListenerMaxRetryBackoff { get { return (TimeSpan)this["ListenerMaxRetryBackoff"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:01")]
        public TimeSpan ListenerMinRetryBackoff { get { return (TimeSpan)this["ListenerMinRetryBackoff"]; } }

        /// <summary>
        /// By default the ping timeout is 20 seconds and the pong timeout one minute.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:20")]
        public TimeSpan ListenerPingTimeout { get { return (TimeSpan)this["ListenerPingTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:01:00")]
        public TimeSpan ListenerPongTimeout { get { return (TimeSpan)this["ListenerPongTimeout"]; } }

        /// <summary>
        /// Reads and writes each default to a 3-second poll wait and a 25-second timeout.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:03")]
        public TimeSpan ListenerReadPollWaitTimeout { get { return (TimeSpan)this["ListenerReadPollWaitTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:25")]
        public TimeSpan ListenerReadTimeout { get { return (TimeSpan)this["ListenerReadTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:03")]
        public TimeSpan ListenerWritePollWaitTimeout { get { return (TimeSpan)this["ListenerWritePollWaitTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:25")]
        public TimeSpan ListenerWriteTimeout { get { return (TimeSpan)this["ListenerWriteTimeout"]; } }

        /// <summary>
        /// LocatorOptions is a flags enum, so besides the single name ForceRediscovery a config
        /// entry may list several member names separated by commas, which combine into one value.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("ForceRediscovery")]
        public LocatorOptions LocatorOptions { get { return (LocatorOptions)this["LocatorOptions"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("10")]
        public int MaxConcurrentHttpListenerRequests { get { return (int)this["MaxConcurrentHttpListenerRequests"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int MaxConcurrentQueueWorkers { get { return (int)this["MaxConcurrentQueueWorkers"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int MaxRetryCount { get { return (int)this["MaxRetryCount"]; } }

        /// <summary>
        /// Together with MinSyncPollWorkerWaitTimeout this gives a default range of 1 minute to 10
        /// minutes.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:10:00")]
        public TimeSpan MaxSyncPollWorkerWaitTimeout { get { return (TimeSpan)this["MaxSyncPollWorkerWaitTimeout"]; } }

        /// <summary>
        /// Declared long, so a config value above int's maximum of 2,147,483,647 still loads.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("100000")]
        public long MaxSyncQueueSize { get { return (long)this["MaxSyncQueueSize"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:01:00")]
        public TimeSpan MinSyncPollWorkerWaitTimeout { get { return (TimeSpan)this["MinSyncPollWorkerWaitTimeout"]; } }

        /// <summary>
        /// Host and port are held in one string here, whereas the SuperMux endpoint is split over
        /// SuperMuxUri, SuperMuxPort and SuperMuxUseSecure.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("localhost:443")]
        public string MuxUri { get { return (string)this["MuxUri"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string PinnedCertificateHash { get { return (string)this["PinnedCertificateHash"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan ProvisionWorkerWaitTimeout { get { return (TimeSpan)this["ProvisionWorkerWaitTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool PublishUserContainers { get { return (bool)this["PublishUserContainers"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan QueueMonitorWorkerApiRetryTimeout { get { return (TimeSpan)this["QueueMonitorWorkerApiRetryTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan QueueMonitorWorkerWaitTimeout { get { return (TimeSpan)this["QueueMonitorWorkerWaitTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool QueueSyncUsers { get { return (bool)this["QueueSyncUsers"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("2")]
        public int RepoSizeMultiplierFilter { get { return (int)this["RepoSizeMultiplierFilter"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool ResolveNestedGroupsEnabled { get { return (bool)this["ResolveNestedGroupsEnabled"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("<ArrayOfString />")]
        public StringCollection SecurityGroupsFilter { get { return (StringCollection)this["SecurityGroupsFilter"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:05")]
        public TimeSpan SemaphoreTimeout { get { return (TimeSpan)this["SemaphoreTimeout"]; } }

        /// <summary>
        /// The default is an empty XML element of the collection type, given the same way as the
        /// string lists' defaults.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("<DirectoryAttributeFormatCollection />")]
        public DirectoryAttributeFormatCollection SpecialDirectoryAttributes { get { return (DirectoryAttributeFormatCollection)this["SpecialDirectoryAttributes"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan SuperMuxMaxRetryBackoff { get { return (TimeSpan)this["SuperMuxMaxRetryBackoff"]; } }

        /// <summary>
        /// An int with no range check here, so a value outside 0 to 65535 still loads.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("8080")]
        public int SuperMuxPort { get { return (int)this["SuperMuxPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string SuperMuxUri { get { return (string)this["SuperMuxUri"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool SuperMuxUseSecure { get { return (bool)this["SuperMuxUseSecure"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int SyncMaxRetries { get { return (int)this["SyncMaxRetries"]; } }

        /// <summary>
        /// An int, so the config value is a bare number and its unit is set by the code that reads
        /// it.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("1000")]
        public int SyncRetryDelay { get { return (int)this["SyncRetryDelay"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool UploadLogThroughAldaNex { get { return (bool)this["UploadLogThroughAldaNex"]; } }

        /// <summary>
        /// Ten minutes by default; with MaxSyncPollWorkerWaitTimeout this is the longest of the
        /// TimeSpan defaults.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:10:00")]
        public TimeSpan UploadLogTimeout { get { return (TimeSpan)this["UploadLogTimeout"]; } }

        /// <summary>
        /// The config entry must be named exactly UseCompuedUAC, as written here, because the
        /// provider matches entries by property name.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UseCompuedUAC { get { return (bool)this["UseCompuedUAC"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UseKerberosUnderSSO { get { return (bool)this["UseKerberosUnderSSO"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UseStatusMethod2 { get { return (bool)this["UseStatusMethod2"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:00:05")]
        public TimeSpan UserSyncBatchUpdateMaxWaitTimeout { get { return (TimeSpan)this["UserSyncBatchUpdateMaxWaitTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string UserSyncDefaultFirstName { get { return (string)this["UserSyncDefaultFirstName"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string UserSyncDefaultLastName { get { return (string)this["UserSyncDefaultLastName"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string UserSyncDomainNameAsAttr { get { return (string)this["UserSyncDomainNameAsAttr"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UserSyncIsMissingRequiredAttributesControlledByBackEnd { get { return (bool)this["UserSyncIsMissingRequiredAttributesControlledByBackEnd"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string UserSyncNetBiosNameAsAttr { get { return (string)this["UserSyncNetBiosNameAsAttr"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UserSyncSendUnicodePwd { get { return (bool)this["UserSyncSendUnicodePwd"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UserSyncSkipMissingManagersInUserPooling { get { return (bool)this["UserSyncSkipMissingManagersInUserPooling"]; } }

        /// <summary>
        /// UserSyncTimeout and WaitForConnectionsTimeout are ints, so their config values are bare
        /// numbers, not the hh:mm:ss form the TimeSpan settings use.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("100000")]
        public int UserSyncTimeout { get { return (int)this["UserSyncTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UserSyncUniversalGroupEnabled { get { return (bool)this["UserSyncUniversalGroupEnabled"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("20000")]
        public int WaitForConnectionsTimeout { get { return (int)this["WaitForConnectionsTimeout"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("00:01:00")]
        public TimeSpan WorkerDirectoryConnectRetryTimeout { get { return (TimeSpan)this["WorkerDirectoryConnectRetryTimeout"]; } }
    }

    /// <summary>
    /// Reads the section from the configuration file of the AppDomain the connector runs in, as
    /// .NET Framework does. Mono's own provider reads the entry assembly's .config instead, and
    /// the domain that the service (005) creates has no entry assembly, so there the connector
    /// would get only the defaults.
    /// </summary>
    public sealed class AppDomainSettingsProvider : SettingsProvider
    {
        /// <summary>
        /// Required by SettingsProvider; GetPropertyValues never reads it.
        /// </summary>
        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            // ProviderBase.Initialize throws on a null name, so the type name is used when none is
            // given; config is passed on unchanged.
            base.Initialize(name ?? nameof(AppDomainSettingsProvider), config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // The section path is applicationSettings/ followed by the full name of Settings. When
            // that section is absent or of another type, as gives null, the section?. lookup below
            // yields null for every property, and all settings take their defaults.
            var section = ConfigurationManager.GetSection("applicationSettings/" + typeof(Settings).FullName) as ClientSettingsSection;
            var values = new SettingsPropertyValueCollection();
            // Every requested property gets an entry in the result, found in config or not, so the
            // base has a value for each property.
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                var element = section?.Settings.Get(property.Name);
                // Xml-serialized entries pass their inner markup, so
                // <value><ArrayOfString><string>a</string></ArrayOfString></value> yields the
                // ArrayOfString element. String-serialized ones pass their text, so
                // <value>00:00:30</value> yields 00:00:30. Without an entry SerializedValue stays
                // unset and the value comes from the property's default.
                if (element != null)
                    value.SerializedValue = element.SerializeAs == SettingsSerializeAs.Xml ? element.Value.ValueXml.InnerXml : element.Value.ValueXml.InnerText;
                values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Writes are dropped; every property of Settings is application-scoped and has only a
        /// getter.
        /// </summary>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
        }
    }
}
