/*
 * Windows service that runs the connector in a separate AppDomain through ADCDomainManager.
 * OnStart builds the domain, points Updater's watcher at the returned cache folder, fetches the
 * directory token, clears old trigger files and starts the connector. InternalStopAnDrop stops the
 * connector and unloads the domain. Three routes reuse that stop-then-start pair: an unhandled
 * exception in this process, one in the hosted domain after a 5 second delay, and Updater's
 * restart callback. Hosted-domain failures are also posted through PostToSumo, tagged with a hash
 * of the last token.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Reflection;
using AldaNex.Enterprise.Global;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Security;

namespace AldaNex.Enterprise.Connector.Service
{
    public partial class ConnectorWindowsService : ServiceBase
    {
        //pointer to our appdomain manager
        private ADCDomainManager _adcManager;
        /// <summary>
        /// Given InternalStopAnDrop and OnStart as callbacks, so a restart trigger file can cycle
        /// the connector.
        /// </summary>
        private Updater _Updater;

        public string MyLocation { get; set; }
        public string CurrentVersion { get; set; }
        /// <summary>
        /// The last token fetched by OnStart; PostToSumo sends only its hash.
        /// </summary>
        private string _lastDirToken = "";
        /// <summary>
        /// Kept in a field so the pending one-shot timer stays referenced until it fires, and so a
        /// later exception can replace it.
        /// </summary>
        private Timer _restartTimer;

        public ConnectorWindowsService()
        {
            InitializeComponent();

            SecurityUtil.SetSupportedSecurityProtocolToSecured();

            MyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The same folder serves as the hosted domain's shadow-copy cache and as the folder
            // Updater watches.
            CurrentVersion = Path.Combine(Logger.DataPath, "Current");

            _adcManager = new ADCDomainManager(CurrentVersion, MyLocation);
            _adcManager.On_app_UnhandledException += new UnhandledExceptionEventHandler(_adcManager_On_app_UnhandledException);

            _Updater = new Updater(MyLocation, InternalStopAnDrop, OnStart);

            // Writes a marker file in the install folder and ignores any write error. When the
            // runtime reports the exception as non-terminating, it restarts the connector, and if
            // that restart fails the service stops.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                try
                {
                    File.WriteAllText(Path.Combine(MyLocation, "crahsed.dat"),
                        Environment.NewLine);
                }
                catch
                {
                }

                var ex = args.ExceptionObject as Exception;
                if (args.IsTerminating == false)
                {
                    Logger.Error(
                        $"Active Directory Connector encountered unhandled exception '{ex.Message}', attempting to restart connector...",
                        ex);

                    try
                    {
                        InternalStopAnDrop();
                        OnStart(null);
                    }
                    catch (Exception restartError)
                    {
                        Logger.Error($"Active Directory Connector failed to restart due to error '{restartError.Message}', shutting down...", restartError);
                        Stop();
                    }
                }
                else
                {
                    Logger.Fatal(
                        $"Active Directory Connector encountered unhandled and non-recoverable exception '{ex.Message}' and will be terminated",
                        ex);
                }
            };
        }

        void _adcManager_On_app_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                string post = "Unhandled error on appdomain: ";
                if (e != null) {
                    post += e.ToString();
                    if (e.ExceptionObject != null) {
                        post += "\r\n" + e.ExceptionObject.ToString();
                    }
                }
                else { post = "E is null"; }
                Logger.Info(post);
                PostToSumo(post);
            }
            catch (Exception postError)
            {
                Logger.Error("unable to post to sumo", postError);
            }

            // Disposing any pending timer before arming a new one collapses a burst of domain
            // exceptions into one restart, 5000 ms after the last of them.
            _restartTimer?.Dispose();
            // Due time 5000 ms and period -1 make it fire once; the restart work is then queued to
            // the thread pool.
            _restartTimer = new Timer((state) =>
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        Logger.Info("attempt to restart appdomain due to On_app_UnhandledException");
                        InternalStopAnDrop();
                        OnStart(null);
                    }
                    catch (Exception restartError)
                    {
                        Logger.Error("failed to restart app domain", restartError);
                    }
                });
            }, null, 5000, -1);
        }

        /// <summary>
        /// Stop and DropAppDomain are guarded separately, so the domain is still unloaded when
        /// stopping fails, for example when no controller exists after an earlier drop.
        /// </summary>
        private void InternalStopAnDrop()
        {
            try
            {
                _adcManager.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error($"Active Directory Connector encountered error '{ex.Message}' while attempting to _adcManager.Stop() ", ex);
            }

            try
            {
                _adcManager.DropAppDomain();
            }
            catch (Exception ex)
            {
                Logger.Error($"Active Directory Connector encountered error '{ex.Message}' while attempting to _adcManager.DropAppDomain() ", ex);
            }
        }

        /// <summary>
        /// Also used as the restart callback with null arguments, which are ignored. A failure
        /// while creating the domain or getting the token stops the service. A failure in the final
        /// start is only logged, and the service keeps running.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            string directoryToken = null;
            string loc = "";
            try
            {
                loc = _adcManager.SetupDomain();
                Logger.Info("Location is set to: " + loc);
                // Only the first call creates the watcher, so later restarts keep watching the
                // location returned first.
                _Updater.StartListening(loc);
            }
            catch (Exception ex)
            {
                Logger.Error($"Active Directory Connector was unable to create appdomain '{ex.Message}'", ex);
                Stop();
                return;
            }
            try
            {
                directoryToken = _adcManager.GetToken();
                _lastDirToken = directoryToken;
                Logger.Info("Token is set to: " + directoryToken.Mask());
            }
            catch (Exception ex)
            {
                Logger.Error($"Active Directory Connector was unable to start due to error while getting token'{ex.Message}'", ex);
                Stop();
                return;
            }

            // Removes the previous cycle's trigger files from the watched folder, so a newly
            // written trigger is a fresh creation that the watcher reports again.
            if (!string.IsNullOrEmpty(Updater.FileName) && File.Exists(Updater.FileName))
            {
                File.Delete(Updater.FileName);
            }
            if (File.Exists(Path.Combine(loc, Updater.RESTARTFILENAME)))
            {
                File.Delete(Path.Combine(loc, Updater.RESTARTFILENAME));
            }

            Logger.Info("starting adcmanager: ");
            try
            {
                // The result of Validate is only logged; the connector starts whatever it returns.
                Logger.Info("Config SpecialDirectoryAttributes: "+Models.DirectoryAttributeFormatCollection.Validate());
                _adcManager.Start(directoryToken);
                Logger.Info("starting adcmanager [2]: ");
            }
            catch (Exception ex)
            {
                Logger.Error("Active Directory Connector was unable to _adcManager.Start(directoryToken)", ex);
            }            
        }

        protected override void OnStop()
        {
            try
            {
                Logger.Info("OnStop");
                InternalStopAnDrop();
            }
            catch (Exception ex)
            {
                Logger.Error($"Active Directory Connector encountered error '{ex.Message}' while attempting to stop ", ex);
            }
        }

        private void PostToSumo(string err)
        {
            Logger.Info("sending to sumo [start]");
            try
            {
                using (var client = new WebClient())
                {
                    var url = "https://collectors.sumologic.com/receiver/v1/http/YOUR_COLLECTOR_TOKEN";
                    // The body carries the hash of the last token, not the token itself, followed
                    // by the error text.
                    client.UploadString(url,
                        $"***ADC uncaught exception\r\n{SHA1HashStringForUTF8String(_lastDirToken)}\r\n{err}\r\n");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"PostToSumo error - ", ex);
            }
            Logger.Info("sending to sumo [end]");
        }

        /// <summary>
        /// Returns a fixed message instead of a hash for a null or empty token; otherwise returns
        /// the SHA-1 of the token's UTF-8 bytes as hex.
        /// </summary>
        private static string SHA1HashStringForUTF8String(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "invalid token found, try to find by ip";
            }
            var bytes = Encoding.UTF8.GetBytes(s);

            var sha1 = SHA1.Create();
            var hashBytes = sha1.ComputeHash(bytes);

            return HexStringFromBytes(hashBytes);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so 0x0A becomes 0a and a 20-byte SHA-1 hash
        /// gives 40 characters.
        /// </summary>
        private static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }

            return sb.ToString();
        }
    }
}
