/*
 * Drives the connector service's own code inside the test process rather than through
 * mono-service. The first test calls the service's start and stop directly and checks, through the
 * shared ServiceHost, that the connector registers at the cloud, answers ping and logs the
 * assembly's guid. The other two tests feed files to Updater watchers on temporary folders and
 * check which callbacks fire and what gets copied. Each folder made by NewFolder is deleted when
 * the test's instance is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using AldaNex.Enterprise.Connector.Service;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// Joins the "service" collection, so these tests use the single ServiceHost fixture and its
    /// cloud process and never run alongside the updater tests.
    /// </summary>
    [Collection("service")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list holds only the current test's
        /// folders.
        /// </summary>
        private readonly List<string> _folders = new List<string>();

        public void Dispose()
        {
            _folders.ForEach(f => Directory.Delete(f, true));
        }

        /// <summary>
        /// Public wrappers let the test call OnStart, with null arguments, and OnStop on the real
        /// service class directly.
        /// </summary>
        private class Service : ConnectorWindowsService
        {
            public void StartIt() => OnStart(null);

            public void StopIt() => OnStop();
        }

        [Fact]
        public void OnStart_runs_the_connector_in_its_AppDomain_which_registers_and_answers_ping_and_OnStop_ends_it()
        {
            // The service's folder is this test's output folder, where the connector and the config are.
            ServiceHost.PointAtCloud(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectorService.exe.config"));
            var service = new Service();

            // Start runs outside the try, so StopIt is called only for a service that actually
            // started.
            service.StartIt();
            try
            {
                // Sid stays null until the cloud reports the connector as registered, so this
                // polls until the connector has its command channel.
                ServiceHost.WaitFor(() => ServiceHost.Sid() != null, "the connector's registration");
                // The cloud relays the command to the connector, and Command returns the body of
                // the reply's payload.
                var reply = ServiceHost.Command("{\"cmd\":\"ping\"}");
                Assert.Equal("ping_rsp", (string)reply["cmd"]);
                Assert.Equal("ok", (string)reply["result"]);
                Assert.Equal("test-directory-token", (string)ServiceHost.Get("_control/connector")["token"]);
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the connector
                // registered for the tests that follow.
                service.StopIt();
            }
            // Once OnStop returns, the cloud must no longer list the connector as registered.
            Assert.Null(ServiceHost.Sid());
            // The assembly's GuidAttribute is upper-cased to match how the log line prints it.
            var guid = typeof(ConnectorWindowsService).Assembly.GetCustomAttribute<GuidAttribute>().Value.ToUpper();
            // FileShare.ReadWrite allows the log to be opened even if the connector's logger still
            // holds it for writing.
            using (var log = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "connector.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("Application Guid  : [" + guid + "]", log.ReadToEnd());
        }

        [Fact]
        public void Restart_dat_stops_the_connector_and_starts_it_again_three_seconds_later_while_other_files_do_nothing()
        {
            var folder = NewFolder();
            var calls = new List<string>();
            // Elapsed.Seconds truncates to whole seconds, so "stop 3" means the stop callback ran
            // between 3.0 and 3.99 seconds after this point.
            var watch = Stopwatch.StartNew();
            // Both callbacks lock the list because the watcher may call them on another thread.
            // The start entry records whether it got null arguments, which the expected "True"
            // requires.
            var updater = new Updater(folder, () => { lock (calls) calls.Add("stop " + watch.Elapsed.Seconds); }, args => { lock (calls) calls.Add("start " + watch.Elapsed.Seconds + " " + (args == null)); });
            updater.StartListening(folder);

            // A non-matching file is written first; since exactly two calls are expected, it must
            // not trigger a stop or a start.
            File.WriteAllText(Path.Combine(folder, "other.dat"), "");
            File.WriteAllText(Path.Combine(folder, Updater.RESTARTFILENAME), "");

            ServiceHost.WaitFor(() => { lock (calls) return calls.Count == 2; }, "stop and start", 20);
            // The expected sequence is a stop about three seconds in and a start about three
            // seconds after it.
            Assert.Equal(new[] { "stop 3", "start 6 True" }, calls);
        }

        [Fact]
        public void AutoUpdate_bat_with_three_parts_launches_the_updater_from_the_update_folder_when_an_update_is_pending()
        {
            var update = ServiceHost.NewUpdate();
            // The working directory is saved because the pending case changes it and the finally
            // block restores it.
            var cwd = Environment.CurrentDirectory;
            try
            {
                File.Copy(Path.Combine(ServiceHost.Root, "AldaNex.Enterprise.Connector.Service.Updater", "bin", "Debug", "net48", ServiceHost.UpdaterExe), Path.Combine(update, ServiceHost.UpdaterExe));
                // The content is three quoted values placed back to back: update folder, version
                // and Current. The first check cuts it after the version's closing quote.
                // LastIndexOf finds the "" between version and Current, and +1 keeps one quote,
                // which leaves two parts.
                var bat = $"\"{update}\"\"v_1_0_1\"\"{ServiceHost.Current}\"";

                // Not three quoted parts: the file stays and nothing is copied.
                var location = Watch(bat.Substring(0, bat.LastIndexOf("\"\"") + 1), out var file);
                // Nothing is expected to happen here, so the test has no condition to poll and
                // gives the watcher five seconds before checking.
                System.Threading.Thread.Sleep(5000);
                Assert.True(File.Exists(file));
                Assert.False(File.Exists(Path.Combine(location, ServiceHost.UpdaterExe)));

                // The update already ran (UpdateComplete): the file goes, nothing is copied.
                File.WriteAllText(Path.Combine(update, "UpdateComplete"), "Completed");
                location = Watch(bat, out file);
                ServiceHost.WaitFor(() => !File.Exists(file), "AutoUpdate.bat to go", 20);
                // The extra second lets a copy that might follow the deletion show up before the
                // check.
                System.Threading.Thread.Sleep(1000);
                Assert.False(File.Exists(Path.Combine(location, ServiceHost.UpdaterExe)));

                // Pending: the updater is copied beside the service (which holds the service control
                // stand-in it loads) and started from the working directory; with no configs there
                // it logs its start and exits.
                File.Delete(Path.Combine(update, "UpdateComplete"));
                // The updater writes its log one folder above Current.
                var updaterLog = Path.Combine(ServiceHost.Current, "..", "2_ADCServiceUpdater.txt");
                // Remembers the log's current length, or 0 if it is missing, so that only text
                // added by this run is checked.
                var logged = File.Exists(updaterLog) ? new FileInfo(updaterLog).Length : 0;
                location = Watch(bat, out file);
                File.Copy(Path.Combine(ServiceHost.Root, "stubs", "ServiceController", "bin", "Debug", "net48", "ServiceController.dll"), Path.Combine(location, "ServiceController.dll"));
                // The updater is started from the working directory, so that directory must be the
                // service folder.
                Environment.CurrentDirectory = location;
                ServiceHost.WaitFor(() => File.Exists(updaterLog) && new FileInfo(updaterLog).Length > logged, "the updater's log", 20);
                Assert.False(File.Exists(file));
                Assert.True(File.Exists(Path.Combine(location, ServiceHost.UpdaterExe)));
                // The (int) cast assumes the earlier log is under 2 GB.
                Assert.Contains("Updater Started", File.ReadAllText(updaterLog).Substring((int)logged));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                // Only the update folder needs deleting here; the watched folders belong to
                // _folders and Dispose removes them.
                Directory.Delete(update, true);
            }
        }

        /// <summary>A watcher on a new folder (standing in for Current) for a service in another new folder; writes AutoUpdate.bat.</summary>
        private string Watch(string bat, out string file)
        {
            // This folder takes the place of Current and is what the watcher observes.
            var current = NewFolder();
            // The service's own folder, given to the Updater; this is where the updater executable
            // is expected to be copied.
            var location = NewFolder();
            new Updater(location, () => { }, args => { }).StartListening(current);
            file = Path.Combine(current, "AutoUpdate.bat");
            File.WriteAllText(file, bat);
            return location;
        }

        private string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "watch-" + Guid.NewGuid().ToString("N"));
            _folders.Add(folder);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
