/*
 * Holds the connector's settings as six section objects and reports which sections differ between
 * two instances. The constructor builds each section with its own defaults and then overlays a few
 * values from the application settings. GetChanges compares each section with the matching section
 * of an updated instance.
 */
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Global;
using AldaNex.Enterprise.Models;
using System;

namespace AldaNex.Enterprise.Connector
{

	[Serializable]
	public class Configuration : MarshalByRefObject
	{
		public static readonly bool INCLUDEOUTBOUNDCOMMS = true;

		public static string Version
		{
			get { return GlobalVersioning.Instance.Version; }
		}

		public static string FullVersion
		{
			get { return GlobalVersioning.Instance.FullVersion; }
		}

		public static string VersionDetails
		{
			// Produces text of the form "Version [FullVersion] [Source]", where Source is the name
			// of the VersionSource enum member reported by the versioning singleton.
			get { return string.Format("{0} [{1}] [{2}]", Version, FullVersion, Enum.GetName(typeof(GlobalVersioning.VersionSource), GlobalVersioning.Instance.Source)); }
		}

		public ConnectorConfiguration Connector { get; set; }
		public WorkerConfiguration Workers { get; set; }
		public DirectoryServiceConfiguration DirectoryService { get; set; }
		public DirectorySyncConfiguration UserSync { get; set; }
		public IdentityProviderConfiguration IdentityProvider { get; set; }
		public ForestServiceConfiguration ForestService { get; set; }

        /// <summary>
        /// Reads and writes a static flag on SearchResultEntryExtensions, so setting it through any
        /// Configuration changes it process-wide; GetChanges never compares it.
        /// </summary>
        public bool UseCompuedUAC
        {
            get { return SearchResultEntryExtensions.UseCompuedUAC; }
            set { SearchResultEntryExtensions.UseCompuedUAC = value; }
        }

        public bool UseStatusMethod2
        {
            get { return SearchResultEntryExtensions.UseStatusMethod2; }
            set { SearchResultEntryExtensions.UseStatusMethod2 = value; }
        }

        /// <summary>
        /// Separate from UserSync.IncludePrimaryGroup: the constructor loads the setting only into
        /// UserSync, so this property stays false unless it is assigned.
        /// </summary>
        public bool IncludePrimaryGroup { get; set; }

		public Configuration()
		{
			this.Connector = new ConnectorConfiguration();
			this.Workers = new WorkerConfiguration();

			this.DirectoryService = new DirectoryServiceConfiguration();
			this.UserSync = new DirectorySyncConfiguration();
			this.IdentityProvider = new IdentityProviderConfiguration();
            this.ForestService = new ForestServiceConfiguration();
		    // Any exception while reading application settings is swallowed, and whatever was not
		    // yet assigned keeps the defaults from the section constructors.
		    try
		    {
		        this.UseCompuedUAC = Properties.Settings.Default.UseCompuedUAC;
		        this.UseStatusMethod2 = Properties.Settings.Default.UseStatusMethod2;
                this.IdentityProvider.UseKerberosUnderSSO = Properties.Settings.Default.UseKerberosUnderSSO;
                this.IdentityProvider.SemaphoreTimeout = Properties.Settings.Default.SemaphoreTimeout;

                this.UserSync.IncludePrimaryGroup = Properties.Settings.Default.IncludePrimaryGroup;
            }
		    catch { }
		}

		/// <summary>
		/// Chains to the default constructor, so sections and settings are loaded before the token
		/// is written into the new Connector section.
		/// </summary>
		public Configuration(string directoryToken) : this()
		{
			this.Connector.DirectoryToken = directoryToken;
		}

		public ConfigurationChangeFlags GetChanges(Configuration updatedConfig)
		{
		    if (updatedConfig == null)
		    {
		        throw new ArgumentNullException("updatedConfig");
		    }

			// Each differing section ORs in its own flag through that section's Equals. For
			// example, changed workers and forest settings give WorkerConfig |
			// ForestServiceConfig, and identical sections give None.
			var flags = ConfigurationChangeFlags.None;

			if (!this.Workers.Equals(updatedConfig.Workers))
			{
				flags |= ConfigurationChangeFlags.WorkerConfig;
			}
			if (!this.Connector.Equals(updatedConfig.Connector))
			{
                flags |= ConfigurationChangeFlags.ConnectorConfig;
			}
			if (!this.DirectoryService.Equals(updatedConfig.DirectoryService))
			{
				flags |= ConfigurationChangeFlags.DirectoryServiceConfig;
			}
			if (!this.UserSync.Equals(updatedConfig.UserSync))
			{
				flags |= ConfigurationChangeFlags.UserSyncConfig;
			}
			if (!this.IdentityProvider.Equals(updatedConfig.IdentityProvider))
			{
				flags |= ConfigurationChangeFlags.IdentityProviderConfig;
			}
			if (!this.ForestService.Equals(updatedConfig.ForestService))
			{
				flags |= ConfigurationChangeFlags.ForestServiceConfig;
			}

            return flags;
		}
	}
}
