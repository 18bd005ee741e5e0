using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs the cloud stand-in and the console connector the way test.sh prepares them: the
    /// Samba DC is running and its environment (LDAPURI, Kerberos) is exported.
    /// </summary>
    public sealed class ConnectorFixture : IDisposable
    {
        /// <summary>CLOUD_PORT moves the cloud stand-in, so that several checkouts can run their tests at once.</summary>
        public static readonly string CloudUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CLOUD_PORT") ?? "18080") + "/";

        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <summary>A copy of the console's folder, with its token file and its settings pointed at CloudUrl.</summary>
        public static readonly string ConsoleFolder = CopyConsole();

        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(CloudUrl), Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>The configuration the cloud stand-in serves: a copy of its configuration.xml, which a test may rewrite and then send reload_config.</summary>
        public readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "cloud-configuration-" + Guid.NewGuid().ToString("N") + ".xml");

        /// <summary>The cloud stand-in's self-signed https certificate; the console trusts it as its only root (SSL_CERT_FILE, which .NET reads on Linux).</summary>
        public static readonly string CertFile = Path.Combine(Path.GetTempPath(), "cloud-cert-" + Guid.NewGuid().ToString("N") + ".crt");

        private readonly Process _cloud;
        private readonly Process _console;

        public ConnectorFixture()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LDAPURI")), "run the tests through test.sh, which starts the Samba DC");
            var cloud = Path.Combine(Root, "stubs", "cloud", "bin", "Debug", "net10.0");
            File.Copy(Path.Combine(cloud, "configuration.xml"), ConfigFile);
            _cloud = Start(cloud, "dotnet", "Cloud.dll --urls " + CloudUrl.TrimEnd('/') + " --ConfigFile " + ConfigFile + " --CertFile " + CertFile);
            WaitFor(() => Get("_control/connector") != null, "the cloud stand-in");

            _console = Start(ConsoleFolder, Path.Combine(ConsoleFolder, "Console"), "");
            WaitFor(() => (bool?)Get("_control/connector")?["registered"] == true, "the connector's registration");
        }

        private static string CopyConsole()
        {
            var source = Path.Combine(Root, "AldaNex.Enterprise.Connector.Console", "bin", "Debug", "net10.0");
            var folder = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var config = Path.Combine(folder, "Console.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:18080/", CloudUrl).Replace("<value>18080</value>", "<value>" + new Uri(CloudUrl).Port + "</value>")
                // DirSync change tracking polls every 2 s instead of 30 s.
                .Replace("<setting name=\"ChangeNotificationPollInterval\" serializeAs=\"String\">\n        <value>00:00:30</value>", "<setting name=\"ChangeNotificationPollInterval\" serializeAs=\"String\">\n        <value>00:00:02</value>"));
            File.WriteAllText(Path.Combine(folder, "DirectoryToken.txt"), "test-directory-token");
            return folder;
        }

        public static Process Start(string folder, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                Environment = { ["SSL_CERT_FILE"] = CertFile }
            };
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public JToken Get(string path)
        {
            try
            {
                return JToken.Parse(Http.GetStringAsync(path).Result);
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>Sends a command through the cloud stand-in and returns the connector's reply fields.</summary>
        public JObject Command(string json, bool encrypt = false)
        {
            var response = Http.PostAsync("_control/command" + (encrypt ? "?encrypt=1" : ""), new StringContent(json, Encoding.UTF8, "application/json")).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return (JObject)JObject.Parse(text)["reply"]["payload"]["body"];
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 90)
        {
            Assert.True(SpinWait.SpinUntil(() => { if (condition()) return true; Thread.Sleep(250); return false; }, TimeSpan.FromSeconds(seconds)), "timed out waiting for " + what);
        }

        public void Dispose()
        {
            foreach (var process in new[] { _console, _cloud })
            {
                if (process != null && !process.HasExited)
                    process.Kill(true);
            }
            Directory.Delete(ConsoleFolder, true);
            File.Delete(ConfigFile);
            File.Delete(CertFile);
        }
    }

    [CollectionDefinition("connector")]
    public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
    }
}
