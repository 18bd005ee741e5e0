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
        public const string CloudUrl = "http://127.0.0.1:18080/";

        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        public static readonly string ConsoleFolder = Path.Combine(Root, "002_AldaNexEnterpriseConnectorConsol", "bin", "Debug", "net10.0");

        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(CloudUrl), Timeout = TimeSpan.FromSeconds(90) };

        private readonly Process _cloud;
        private readonly Process _console;

        public ConnectorFixture()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LDAPURI")), "run the tests through test.sh, which starts the Samba DC");
            _cloud = Start(Path.Combine(Root, "stubs", "cloud", "bin", "Debug", "net10.0"), "dotnet", "Cloud.dll --urls " + CloudUrl.TrimEnd('/'));
            WaitFor(() => Get("_control/connector") != null, "the cloud stand-in");

            File.WriteAllText(Path.Combine(ConsoleFolder, "DirectoryToken.txt"), "test-directory-token");
            _console = Start(ConsoleFolder, Path.Combine(ConsoleFolder, "Console"), "");
            WaitFor(() => (bool?)Get("_control/connector")?["registered"] == true, "the connector's registration");
        }

        public static Process Start(string folder, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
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
        }
    }

    [CollectionDefinition("connector")]
    public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
    }
}
