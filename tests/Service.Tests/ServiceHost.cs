using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the service's data folder (/usr/share/AldaNex, Inc under Mono), its
// mono-service lock file, the cloud stand-in and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Tests
{
    /// <summary>
    /// The cloud stand-in on CLOUD_PORT + 10 (the console tests use CLOUD_PORT to CLOUD_PORT + 3),
    /// and install folders of the service (005's build output) run by mono-service.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("CLOUD_PORT") ?? "18080") + 10;
        public static readonly string Url = "http://127.0.0.1:" + Port + "/";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string Current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AldaNex, Inc", "Current");
        public const string LockFile = "/tmp/AldaNex_Active_Directory_Connector.lock";
        public const string UpdaterExe = "AldaNex.Enterprise.Connector.Service.Updater.exe";

        private readonly Process _cloud;

        public ServiceHost()
        {
            _cloud = Process.Start(new ProcessStartInfo("dotnet", "Cloud.dll --urls " + Url.TrimEnd('/'))
            {
                WorkingDirectory = Path.Combine(Root, "stubs", "cloud", "bin", "Debug", "net10.0"),
                UseShellExecute = false
            });
            WaitFor(() => Get("_control/connector") != null, "the cloud stand-in");
        }

        public static JToken Get(string path)
        {
            try
            {
                using (var web = new WebClient())
                    return JToken.Parse(web.DownloadString(Url + path));
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>The id of the connector's current command channel at the cloud, or null.</summary>
        public static string Sid()
        {
            var connector = Get("_control/connector");
            return (bool)connector["registered"] ? (string)connector["sid"] : null;
        }

        public static JToken Command(string json)
        {
            using (var web = new WebClient())
                return JToken.Parse(web.UploadString(Url + "_control/command", json))["reply"]["payload"]["body"];
        }

        public static void PointAtCloud(string config)
        {
            var xml = Regex.Replace(File.ReadAllText(config), "(<setting name=\"ApiBaseUrl\" serializeAs=\"String\">\\s*<value>)[^<]*", "${1}" + Url);
            File.WriteAllText(config, Regex.Replace(xml, "(<setting name=\"SuperMuxPort\" serializeAs=\"String\">\\s*<value>)[^<]*", "${1}" + Port));
        }

        /// <summary>A copy of the service's build output with its token, pointed at the cloud, and the console's config beside it.</summary>
        public static string NewInstall()
        {
            var install = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(install);
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "AldaNex.Enterprise.Connector.Service", "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
            File.Copy(Path.Combine(Root, "AldaNex.Enterprise.Connector.Console", "Console.exe.config"), Path.Combine(install, "Console.exe.config"), true);
            File.WriteAllText(Path.Combine(install, "DirectoryToken.txt"), "test-directory-token");
            PointAtCloud(Path.Combine(install, "ConnectorService.exe.config"));
            return install;
        }

        /// <summary>Starts the install folder's service the way the README does and returns its registration.</summary>
        public static string StartService(string install)
        {
            Assert.False(File.Exists(LockFile), "a service already runs with " + LockFile);
            Run("mono-service", $"-l:{LockFile} -d:{install} {install}/ConnectorService.exe", install);
            string sid = null;
            WaitFor(() => (sid = Sid()) != null, "the service's registration");
            return sid;
        }

        /// <summary>
        /// Stops the service and waits for its process to end. Mono 6.8 now and then crashes while
        /// unloading the connector's AppDomain; the lock file it then leaves behind is removed.
        /// </summary>
        public static void StopService()
        {
            if (!File.Exists(LockFile))
                return;
            var pid = File.ReadAllText(LockFile).Trim();
            Run("kill", pid, "/");
            WaitFor(() => !Directory.Exists("/proc/" + pid), "the service to stop");
            File.Delete(LockFile);
        }

        /// <summary>A new update folder in Current, named as the updater looks for it.</summary>
        public static string NewUpdate()
        {
            var update = Path.Combine(Current, DateTime.Now.ToString("yyyy_M_dd_HH_mm_ss_UPDATE"));
            Directory.CreateDirectory(update);
            return update;
        }

        public static int Run(string file, string arguments, string folder)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(180000), file + " did not exit");
                return p.ExitCode;
            }
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            Assert.True(SpinWait.SpinUntil(() => { if (condition()) return true; Thread.Sleep(250); return false; }, TimeSpan.FromSeconds(seconds)), "timed out waiting for " + what);
        }

        public void Dispose()
        {
            if (!_cloud.HasExited)
                _cloud.Kill();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceHost>
    {
    }
}
