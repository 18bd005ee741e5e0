using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The operational commands, sent to the console's connector through the cloud stand-in. The
    /// console is shared by the collection, so each test leaves it active and logging at ALL.
    /// </summary>
    [Collection("connector")]
    public class OperationJobTests
    {
        private static readonly string LogFile = Path.Combine(ConnectorFixture.ConsoleFolder, "logs", "connector.log");

        private readonly ConnectorFixture _connector;

        public OperationJobTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// JObject.FromObject turns the anonymous object's properties into JSON fields, so field
        /// names come from the property names.
        /// </summary>
        private JObject Command(object fields)
        {
            return _connector.Command(JObject.FromObject(fields).ToString());
        }

        /// <summary>
        /// The command and the result are compared as one array, so a failure shows both values.
        /// </summary>
        private static void AssertOk(string cmd, JObject reply)
        {
            Assert.Equal(new[] { cmd, "ok" }, new[] { (string)reply["cmd"], (string)reply["result"] });
        }

        private string Profile()
        {
            return (string)Command(new { cmd = "ping" })["profile"];
        }

        private string StatusReport()
        {
            return (string)Command(new { cmd = "status_report_req" })["status_report"];
        }

        /// <summary>
        /// Only the file changes here. The running console picks up the value on a later reload,
        /// demote or promote.
        /// </summary>
        private void ServePrimary(bool primary)
        {
            File.WriteAllText(_connector.ConfigFile, Regex.Replace(File.ReadAllText(_connector.ConfigFile), "<is_primary>\\w+</is_primary>", "<is_primary>" + primary.ToString().ToLower() + "</is_primary>"));
        }

        /// <summary>
        /// A reload is sent only when the profile is not already Defined. The wait then covers the
        /// switch that runs after the reply.
        /// </summary>
        private void RestoreActive()
        {
            ServePrimary(true);
            if (Profile() != "Defined")
                Command(new { cmd = "reload_config" });
            ConnectorFixture.WaitFor(() => Profile() == "Defined", "the active profile");
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite lets the file open while the connector still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void Demote_stops_the_active_workers_and_promote_starts_them()
        {
            try
            {
                // The file is set to standby first, so the demoted connector is not made active
                // again by its configuration.
                ServePrimary(false);
                var reply = Command(new { cmd = "demote" });
                AssertOk("demote_rsp", reply);
                var report = StatusReport();
                Assert.Contains("Current profile:               [Logging]", report);
                Assert.Contains("Loaded forest workers        : []", report);
                Assert.Contains("DC=test,DC=aldanex,DC=lan-[Logging] -> OU Count [0] Listening to AD changed: [NO] Loaded Workers: [none]", report);
                Assert.Contains(_connector.Get("_control/events"), e => (string)e["notes"] == "Demote connector to passive state");

                // The file says primary again before promote, so the rebuilt domain loads the
                // production workers.
                ServePrimary(true);
                reply = Command(new { cmd = "promote" });
                AssertOk("promote_rsp", reply);
                // The domain is rebuilt after the switch; the forest's first sync poll can race that
                // rebuild and add a second DirectorySyncPoll, so the list is not compared whole.
                ConnectorFixture.WaitFor(() => (report = StatusReport()).Contains("DC=test,DC=aldanex,DC=lan-[Production]") && report.Contains("Listening to AD changed: [Running] Loaded Workers: [DirectorySyncPoll,") && report.Contains("DirectoryUserProvision"), "the domain's workers");
                // The forest list is compared in full, since only the domain list can gain a
                // second poll.
                Assert.Contains("Loaded forest workers        : [ForestSyncPoll,ForestUserProvision,ForestSyncUserQueueMonitorWorkerCollection]", report);
                Assert.Equal("Defined", Profile());
            }
            finally
            {
                RestoreActive();
            }
        }

        [Fact]
        public void Reload_config_fetches_the_configuration_again_and_switches_to_its_profile()
        {
            try
            {
                // With is_primary false, the reloaded configuration leads to the Logging profile.
                // The switch happens after the reply, hence the wait.
                ServePrimary(false);
                var reply = Command(new { cmd = "reload_config" });
                AssertOk("conf_reload_rsp", reply);
                ConnectorFixture.WaitFor(() => Profile() == "Logging", "the standby profile");
            }
            finally
            {
                RestoreActive();
            }
        }

        [Fact]
        public void Status_report_req_returns_the_report_on_one_line()
        {
            var reply = Command(new { cmd = "status_report_req" });

            AssertOk("status_report_req", reply);
            var report = (string)reply["status_report"];
            // The report has no line breaks, and the profile field is followed by "__".
            Assert.Contains("Current profile:               [Defined]__", report);
            Assert.Contains("DC=test,DC=aldanex,DC=lan-[Production] -> OU Count [2]", report);
            Assert.DoesNotContain("\n", report);
        }

        [Fact]
        public void Set_log_level_sets_the_threshold_and_an_unknown_level_leaves_it()
        {
            // Each ping carries a fresh id, so a match in the log can only come from this call.
            Func<bool> pingIsLogged = () =>
            {
                var id = Guid.NewGuid().ToString("N");
                Command(new { cmd = "ping", id });
                return ReadLog().Contains("id: " + id);
            };
            try
            {
                // The trailing space still sets WARN, since the next ping is no longer logged.
                Assert.Equal("ok", (string)Command(new { cmd = "set_log_level", level = "WARN " })["result"]);
                Assert.False(pingIsLogged());
                // An unknown level is answered ok and changes nothing.
                Assert.Equal("ok", (string)Command(new { cmd = "set_log_level", level = "verbose" })["result"]);
                Assert.False(pingIsLogged());
            }
            finally
            {
                // The level is reset in finally so the collection keeps logging at ALL, and the
                // ping after it must appear in the log again.
                Assert.Equal("ok", (string)Command(new { cmd = "set_log_level", level = "all" })["result"]);
            }
            Assert.True(pingIsLogged());
        }

        [Fact]
        public void Restart_req_writes_restart_dat()
        {
            var file = Path.Combine(ConnectorFixture.ConsoleFolder, "restart.dat");
            // Deleting first means the file's existence can only come from this command. It is
            // deleted again afterwards.
            File.Delete(file);

            var reply = Command(new { cmd = "restart_req" });

            AssertOk("restart_req", reply);
            ConnectorFixture.WaitFor(() => File.Exists(file), "restart.dat");
            File.Delete(file);
        }

        private string[] UploadLogs(string timespan)
        {
            var target = JObject.Parse(_connector.Http.PostAsync("_control/upload-url", null).Result.Content.ReadAsStringAsync().Result);
            var reply = Command(new { cmd = "upload_files_req", fn = "logs.zip", url = (string)target["url_base64"], timespan });
            Assert.Equal("ok", (string)reply["result"]);

            // The token is the third path segment. For example, a path of /upload/abc/ gives the
            // segments "/", "upload/" and "abc/", which yields "abc".
            var token = new Uri((string)target["url"]).Segments[2].TrimEnd('/');
            HttpResponseMessage upload = null;
            ConnectorFixture.WaitFor(() => (upload = _connector.Http.GetAsync("_control/uploads/" + token).Result).IsSuccessStatusCode, "the upload");
            using (var zip = new ZipArchive(upload.Content.ReadAsStreamAsync().Result))
                return zip.Entries.Select(e => e.FullName).ToArray();
        }

        [Fact]
        public void Upload_files_req_zips_the_logs_of_the_timespan_and_the_config_files_to_the_url_given()
        {
            // A log last written three days ago falls outside "d1" but inside "all".
            var old = Path.Combine(ConnectorFixture.ConsoleFolder, "logs", "old.log");
            File.WriteAllText(old, "three days old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
            try
            {
                var lastDay = UploadLogs("d1");
                Assert.Contains("ADCLogSummary.log", lastDay);
                Assert.Contains("connector.log", lastDay);
                Assert.Contains("Console.exe.config", lastDay);
                Assert.DoesNotContain("old.log", lastDay);

                Assert.Contains("old.log", UploadLogs("all"));
            }
            finally
            {
                File.Delete(old);
            }
        }

        /// <summary>Puts a zip on the cloud stand-in's https side; returns its url and SHA-1.</summary>
        private JObject ServeUpdate()
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip is completed. Each call uses a new file name, so updates never collide.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open()))
                writer.Write("update");
            var response = _connector.Http.PutAsync("_control/update?name=" + Guid.NewGuid().ToString("N") + ".zip", new ByteArrayContent(zip.ToArray())).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Sends update_req and returns the notes of the events published until the update ended.</summary>
        private List<string> Update(string url, string sha)
        {
            // Events already present are counted and skipped, so only the notes of this update are
            // returned.
            var seen = ((JArray)_connector.Get("_control/events")).Count;
            Assert.Equal("ok", (string)Command(new { cmd = "update_req", url = url.Replace(":", "-----"), sha })["result"]);
            List<string> notes = null;
            // Every outcome tested here, including the one that gets past extraction, ends with a
            // note starting "AutoUpdate Failed".
            ConnectorFixture.WaitFor(() => (notes = _connector.Get("_control/events").Skip(seen).Select(e => (string)e["notes"]).ToList()).Any(n => n.StartsWith("AutoUpdate Failed")), "the update's end");
            return notes;
        }

        [Fact]
        public void Update_req_downloads_over_tls_checks_the_sha1_and_extracts_and_off_Windows_stops_at_the_signature_check()
        {
            var served = ServeUpdate();
            var url = (string)served["url"];

            var notes = Update(url, (string)served["sha"]);

            // The steps run in order, each only after the one before succeeded.
            var log = ReadLog();
            // The log shows the download starting and the zip extracted into a folder ending in
            // _UPDATE. The signature check then aborts, so no AutoUpdate.bat is written and the
            // folder is removed.
            Assert.Contains("Downloading " + url + " [START]", log);
            Assert.Matches("Extracted .*_UPDATE/" + new Uri(url).Segments.Last() + " \\[COMPLETE\\]", log);
            Assert.Contains(notes, n => n.StartsWith("SelfUpdate Aborted. Error while attempting to validate file certificates"));
            Assert.False(File.Exists(Path.Combine(ConnectorFixture.ConsoleFolder, "AutoUpdate.bat")));
            Assert.Empty(Directory.GetDirectories(ConnectorFixture.ConsoleFolder, "*_UPDATE"));
        }

        [Fact]
        public void Update_req_stops_on_a_bad_hash_another_host_or_a_url_that_is_not_https()
        {
            var served = ServeUpdate();
            string url = (string)served["url"], sha = (string)served["sha"];

            // Twenty zero bytes joined with "-" have the length of a SHA-1 digest but not the
            // right value.
            Assert.Contains("Downloaded SHA mismatched expected SHA while attempting to autoupdate. Update aborted!", Update(url, string.Join("-", Enumerable.Repeat("00", 20))));
            // The same file requested from another host name is refused before any download, with
            // "Requiered data not present".
            Assert.Contains("AutoUpdate Failed. Requiered data not present", Update(url.Replace("local.aldanex.local", "localhost"), sha));

            var http = url.Replace("https:", "http:");
            // A plain http url fails before downloading, so the log has no Downloading line for
            // it.
            Assert.Contains("AutoUpdate Failed", Update(http, sha));
            Assert.DoesNotContain("Downloading " + http, ReadLog());
        }
    }
}
