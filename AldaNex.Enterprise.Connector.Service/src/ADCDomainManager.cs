/*
 * Hosts the connector in a second AppDomain and drives it through objects created inside that
 * domain. The domain loads from the install folder but runs shadow copies kept under the
 * CurrentVersion cache folder. SetupDomain must run first, because it creates the domain in the
 * static _app field that GetToken, Start and CreateController all use. A caller then gets the
 * directory token and passes it to Start. Later it calls Stop and DropAppDomain, after which
 * SetupDomain can build a fresh domain.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Global;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.Connector.Service
{
    [Serializable]
    class ADCDomainManager
    {
        private IADCStarter _controller;
        /// <summary>
        /// Static, so every instance shares one hosted domain; it is null before SetupDomain runs
        /// and after DropAppDomain.
        /// </summary>
        private static AppDomain _app;
        private string MyLocation;
        private string CurrentVersion;

        /// <summary>
        /// Raised from the hosted domain's UnhandledException handler; the service subscribes in
        /// its constructor, before any domain exists.
        /// </summary>
        public event UnhandledExceptionEventHandler On_app_UnhandledException;

        public string GetToken()
        {
            // Creates the token manager inside the hosted domain and calls it there, so this only
            // works between SetupDomain and DropAppDomain.
            return ((ITokenProvider)_app.CreateInstanceAndUnwrap(
                "AldaNex.Enterprise.Connector",
                "AldaNex.Enterprise.Connector.DirectoryTokenMgr")).GetDirectoryToken();
        }

        public ADCDomainManager(string currentVersion, string mylocatoin)
        {
            CurrentVersion = currentVersion;
            MyLocation = mylocatoin;
        }

        public void Start(string token)
        {
            CreateController();
            _controller.Start(token, AppGuid());
        }

        public void Stop()
        {
            _controller.Stop();
        }

        public string SetupDomain()
        {
            // Created first because CleanupLastCurrent enumerates this folder, and GetDirectories
            // throws on a missing one.
            if (!Directory.Exists(CurrentVersion))
                Directory.CreateDirectory(CurrentVersion);

            // Clears shadow copies left in the cache by the previous domain before the new one is
            // created.
            CleanupLastCurrent();

            var configLocation = Path.Combine(MyLocation, "ConnectorService.exe.config");

            // The domain reads the service's own config file and probes MyLocation, but loads
            // shadow copies cached under CurrentVersion, so files in the install folder stay
            // replaceable while the connector runs.
            var domainSetup = new AppDomainSetup()
            {
                ShadowCopyDirectories = MyLocation,
                ShadowCopyFiles = "true",
                ConfigurationFile = configLocation,
                CachePath = CurrentVersion,
                ApplicationName = "MyADCAppName",
                ApplicationBase = MyLocation,                
            };
            
            //create secondary appdomain to host the connector
            _app = AppDomain.CreateDomain(
                "AldaNex.Enterprise.Connector",
                null,
                domainSetup);

            _app.UnhandledException += new UnhandledExceptionEventHandler(_app_UnhandledException);            
            

            // The service hands this folder to Updater as the place to watch for trigger files.
            return domainSetup.CachePath;

        }

        void _app_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            On_app_UnhandledException(sender, e);
        }

        public void DropAppDomain()
        {
            Logger.Info("DropAppDomain START");
            // Cleared before unloading so no later call uses a proxy into the unloaded domain;
            // Start creates a new controller.
            _controller = null;

            AppDomain.Unload(_app);
            Logger.Info(string.Format("DropAppDomain - {0}", (_app == null)));
            
            _app = null;
            Logger.Info("DropAppDomain END is null-" + (_app == null));
        }

        private void CreateController()
        {
            // The overload with ignoreCase true and a null binder, arguments and attributes runs
            // the type's parameterless constructor inside the hosted domain.
            _controller = (IADCStarter)_app.CreateInstanceAndUnwrap(
                "AldaNex.Enterprise.Connector",
                "AldaNex.Enterprise.Connector.Starter", true,
                BindingFlags.Default,
                null,
                null,
                null,
                null);
        }

        private void CleanupLastCurrent()
        {
            var currentDir = new DirectoryInfo(CurrentVersion);
            var assemblyDirs = currentDir.GetDirectories("assembly", SearchOption.AllDirectories);
            foreach (var item in assemblyDirs)
            {
                Directory.Delete(item.FullName, true);
            }
        }

        /// <summary>
        /// Returns the executing assembly's GuidAttribute value, trimmed and upper-cased; when the
        /// attribute is missing, indexing the empty array throws and the exception message is
        /// returned instead.
        /// </summary>
        public static string AppGuid()
        {
            try
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true);
                return (((GuidAttribute)attributes[0])).Value.ToString().Trim().ToUpper();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
