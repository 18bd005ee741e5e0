/*
 * Tests the service updater two ways. End to end, Update starts a service from a fresh install and
 * fills a new update folder in Current. It then runs the updater executable under mono in the
 * install folder. It waits for the service to register again under a new channel id and checks the
 * shared results before each test's own check. Finally it stops the service and deletes both
 * folders. The other tests build a folder with the two configs through Configs and run
 * SettingsMigration on it. They check the host settings it derives, the runtime it writes, and how
 * its backups behave on Revert and AllSuccess. SettingsMigration is reached through the "updater"
 * extern alias.
 */
extern alias updater;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using SettingsMigration = updater::AldaNex.Enterprise.Connector.Service.Updater.SettingsMigration;

namespace Service.Tests
{
    /// <summary>
    /// Shares the ServiceHost fixture and runs one test at a time, because these tests share
    /// Current, the lock file and the cloud.
    /// </summary>
    [Collection("service")]
    public class UpdaterTests : IDisposable
    {
        private const string Connector = "AldaNex.Enterprise.Connector.dll";
        private readonly System.Collections.Generic.List<string> _folders = new System.Collections.Generic.List<string>();

        public void Dispose()
        {
            _folders.ForEach(f => Directory.Delete(f, true));
        }

        /// <summary>
        /// XPath that finds the settings section anywhere in a config; Value and the migration
        /// tests build their queries on it.
        /// </summary>
        private const string Settings = "//AldaNex.Enterprise.Connector.Properties.Settings";

        /// <summary>
        /// Runs the updater as the service launches it (mono, in the install folder) against a
        /// running service, with an update folder holding a stub connector, the real one as .real,
        /// a new file, a zip and the updater itself.
        /// </summary>
        private static void Update(Action<string, string> prepare, Action<string, string> check)
        {
            var install = ServiceHost.NewInstall();
            var update = ServiceHost.NewUpdate();
            try
            {
                // StartService fails at once if a lock file shows another service already running.
                var sid = ServiceHost.StartService(install);
                // The update's connector holds only the text "stub", and the real build sits
                // beside it as ".real". The check below requires the installed connector to end
                // byte-equal to the build output.
                File.WriteAllText(Path.Combine(update, Connector), "stub");
                File.Copy(Path.Combine(install, Connector), Path.Combine(update, Connector + ".real"));
                File.WriteAllText(Path.Combine(update, "VERSION.txt"), "1.0.1");
                // A zip in the update folder must not be copied into the install.
                File.WriteAllText(Path.Combine(update, "update.zip"), "zip");
                File.Copy(Path.Combine(install, ServiceHost.UpdaterExe), Path.Combine(update, ServiceHost.UpdaterExe));
                prepare(install, update);

                // The updater must exit with 0 both when the update applies and when a copy fails.
                Assert.Equal(0, ServiceHost.Run("mono", ServiceHost.UpdaterExe, install));

                // The service is up again, with a new command channel.
                string again = null;
                // A channel id different from the one returned at start proves the service was
                // stopped and started again, not just left running.
                ServiceHost.WaitFor(() => (again = ServiceHost.Sid()) != null && again != sid, "the service's new registration");
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServiceHost.Root, "AldaNex.Enterprise.Connector", "bin", "Debug", "net48", Connector)), File.ReadAllBytes(Path.Combine(install, Connector)));
                Assert.False(File.Exists(Path.Combine(install, "update.zip")));
                // No "_Backup" folder and no ".backup_" file may remain, whether the update
                // succeeded or was rolled back.
                Assert.Empty(Directory.GetDirectories(install, "*_Backup"));
                Assert.Empty(Directory.GetFiles(install, "*.backup_*"));
                check(install, update);
            }
            finally
            {
                // StopService returns at once when no lock file exists, so it is safe to call here
                // even if StartService failed.
                ServiceHost.StopService();
                Directory.Delete(update, true);
                Directory.Delete(install, true);
            }
        }

        [Fact]
        public void Applies_the_newest_update_folder_while_the_service_is_stopped()
        {
            Update((install, update) => { }, (install, update) =>
            {
                Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(install, "VERSION.txt")));
                Assert.False(File.Exists(Path.Combine(install, Connector + ".real")));
                Assert.True(File.Exists(Path.Combine(update, "UpdateComplete")));
                var console = Load(Path.Combine(install, "Console.exe.config"));
                // After migration the console's settings section must match the service config's
                // exactly.
                Assert.Equal(Load(Path.Combine(install, "ConnectorService.exe.config")).SelectSingleNode(Settings).InnerXml, console.SelectSingleNode(Settings).InnerXml);
                Assert.Equal("local.aldanex.local", Value(console, "MuxUri"));
            });
        }

        [Fact]
        public void A_failed_copy_restores_the_install_folder_and_starts_the_service_again()
        {
            string[] configs = null;
            Update((install, update) =>
            {
                // A link into a missing folder cannot be written through.
                ServiceHost.Run("ln", "-s /nonexistent/Broken.dll Broken.dll", install);
                File.WriteAllText(Path.Combine(update, "Broken.dll"), "");
                // Config texts are captured after the link exists and ordered by path, so the
                // comparison later does not depend on file listing order.
                configs = Directory.GetFiles(install, "*.config").OrderBy(f => f).Select(File.ReadAllText).ToArray();
            }, (install, update) =>
            {
                // A rolled-back update must not be marked complete.
                Assert.False(File.Exists(Path.Combine(update, "UpdateComplete")));
                // Every config must read exactly as before, so the rollback also undid any
                // settings migration.
                Assert.Equal(configs, Directory.GetFiles(install, "*.config").OrderBy(f => f).Select(File.ReadAllText).ToArray());
            });
        }

        [Fact]
        public void With_no_update_folder_nothing_runs_and_the_service_keeps_running()
        {
            var install = ServiceHost.NewInstall();
            try
            {
                var sid = ServiceHost.StartService(install);
                // This precondition requires that Current holds no update folder; it depends on
                // the other tests deleting theirs.
                Assert.Null(AldaNex.Enterprise.Connector.UpdateProxy.UpdaterStarter.FindLatestUpdate());
                // Snapshot of each file's path with its last write time in ticks, so any rewrite
                // of any file shows up.
                var files = Directory.GetFiles(install).OrderBy(f => f).Select(f => f + File.GetLastWriteTimeUtc(f).Ticks).ToArray();

                Assert.Equal(0, ServiceHost.Run("mono", ServiceHost.UpdaterExe, install));

                // The same channel id shows the service was never restarted.
                Assert.Equal(sid, ServiceHost.Sid());
                Assert.Equal(files, Directory.GetFiles(install).OrderBy(f => f).Select(f => f + File.GetLastWriteTimeUtc(f).Ticks).ToArray());
                Assert.Empty(Directory.GetDirectories(install, "*_Backup"));
            }
            finally
            {
                ServiceHost.StopService();
                Directory.Delete(install, true);
            }
        }

        [Fact]
        public void The_newest_update_folder_is_found_by_its_24_hour_time()
        {
            // Both folders use NewUpdate's name format in the year 2099, so they are newer than
            // any folder named from the current clock. They are added to _folders for Dispose to
            // remove.
            var morning = Path.Combine(ServiceHost.Current, "2099_1_05_09_00_00_UPDATE");
            var afternoon = Path.Combine(ServiceHost.Current, "2099_1_05_13_00_00_UPDATE");
            _folders.Add(Directory.CreateDirectory(morning).FullName);
            _folders.Add(Directory.CreateDirectory(afternoon).FullName);

            // The 13:00 folder must win over the 09:00 folder of the same day.
            Assert.Equal(afternoon, AldaNex.Enterprise.Connector.UpdateProxy.UpdaterStarter.FindLatestUpdate());
        }

        /// <summary>
        /// The cases expect the following: a given SuperMuxUri wins over PlexerHostAddress, and a
        /// blank one counts as missing. The plexer host is lower-cased, as MAIN-SHADOW becomes
        /// main-shadow. A main-/mux- host yields the mux- form for SuperMuxUri and the main- form
        /// for MuxUri. A host with neither prefix is used unchanged for both.
        /// </summary>
        [Theory]
        [InlineData(null, "main-us.example", "mux-us.example", "main-us.example")]
        [InlineData("mux-eu.example", "old.example", "mux-eu.example", "main-eu.example")]
        [InlineData(" ", "MAIN-SHADOW.example", "mux-shadow.example", "main-shadow.example")]
        [InlineData("other.host:8443", null, "other.host:8443", "other.host:8443")]
        public void SuperMuxUri_else_PlexerHostAddress_gives_the_mux_and_main_hosts_and_PlexerHostAddress_goes(string superMux, string plexer, string expectedSuperMux, string expectedMux)
        {
            // A null argument leaves that setting out of the service config entirely.
            var folder = Configs("v4.0", (superMux == null ? "" : Setting("SuperMuxUri", superMux)) + (plexer == null ? "" : Setting("PlexerHostAddress", plexer)));

            Assert.True(new SettingsMigration(folder).Run());

            var service = Load(Path.Combine(folder, SettingsMigration.SERVICE_CONFIG));
            Assert.Equal(expectedSuperMux, Value(service, "SuperMuxUri"));
            Assert.Equal(expectedMux, Value(service, "MuxUri"));
            // PlexerHostAddress must be removed once the two hosts are written.
            Assert.Null(service.SelectSingleNode(Settings + "/setting[@name='PlexerHostAddress']"));
        }

        /// <summary>
        /// A v2.0.50727 runtime must become v4.0 with the 4.5.1 sku. A v4.0 runtime keeps the 4.8
        /// sku that Configs writes.
        /// </summary>
        [Theory]
        [InlineData("v2.0.50727", "v4.0", ".NETFramework,Version=v4.5.1")]
        [InlineData("v4.0", "v4.0", ".NETFramework,Version=v4.8")]
        public void A_v2_runtime_moves_to_4_5_1_in_both_files_and_the_service_settings_replace_the_console_settings(string runtime, string expectedVersion, string expectedSku)
        {
            var folder = Configs(runtime, Setting("ApiBaseUrl", "http://service/"));

            // Run's return value is not checked here; only the written files are.
            new SettingsMigration(folder).Run();

            foreach (var config in new[] { SettingsMigration.SERVICE_CONFIG, SettingsMigration.CONSOLE_CONFIG })
            {
                var startup = (XmlElement)Load(Path.Combine(folder, config)).SelectSingleNode("//startup/supportedRuntime");
                Assert.Equal(expectedVersion, startup.GetAttribute("version"));
                Assert.Equal(expectedSku, startup.GetAttribute("sku"));
            }
            var console = Load(Path.Combine(folder, SettingsMigration.CONSOLE_CONFIG));
            Assert.Equal("http://service/", Value(console, "ApiBaseUrl"));
            // The console's own setting is gone, so the console's settings section is replaced
            // rather than merged.
            Assert.Null(console.SelectSingleNode(Settings + "/setting[@name='ConsoleOnly']"));
        }

        [Fact]
        public void Both_configs_are_backed_up_before_saving_restored_by_Revert_and_the_backups_dropped_on_success()
        {
            // A v2 runtime and a plexer host make the migration change both files, so both get
            // backed up.
            var folder = Configs("v2.0.50727", Setting("PlexerHostAddress", "main-us.example"));
            var before = Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray();

            var migration = new SettingsMigration(folder);
            migration.Run();
            // After a Run that saved changes, the migration reports that it should be reverted if
            // the update fails.
            Assert.True(migration.RunRevertOnFailure);
            // One ".backup_" file for each of the two configs.
            Assert.Equal(2, Directory.GetFiles(folder, "*.backup_*").Length);
            migration.Revert();
            // Revert restores both texts and leaves no backups behind, since the whole folder
            // listing equals the snapshot.
            Assert.Equal(before, Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray());

            migration = new SettingsMigration(folder);
            migration.Run();
            migration.AllSuccess();
            // AllSuccess removes the backups and keeps the migrated content: two files remain, and
            // they differ from the originals.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.NotEqual(before, Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray());
        }

        /// <summary>A folder with both configs: the given runtime and service settings; the console has a setting of its own.</summary>
        private string Configs(string runtime, string serviceSettings)
        {
            var folder = Path.Combine(Path.GetTempPath(), "configs-" + Guid.NewGuid().ToString("N"));
            _folders.Add(folder);
            Directory.CreateDirectory(folder);
            // Both files get the same runtime and a fixed 4.8 sku; the settings go inside the
            // settings section that the Settings XPath selects.
            Func<string, string> config = settings => "<configuration><startup><supportedRuntime version=\"" + runtime + "\" sku=\".NETFramework,Version=v4.8\" /></startup>"
                + "<applicationSettings><AldaNex.Enterprise.Connector.Properties.Settings>" + settings + "</AldaNex.Enterprise.Connector.Properties.Settings></applicationSettings></configuration>";
            File.WriteAllText(Path.Combine(folder, SettingsMigration.SERVICE_CONFIG), config(serviceSettings));
            // The console gets a setting the service lacks, so a test can tell whether the
            // console's section was replaced.
            File.WriteAllText(Path.Combine(folder, SettingsMigration.CONSOLE_CONFIG), config(Setting("ConsoleOnly", "x")));
            return folder;
        }

        private static string Setting(string name, string value) => $"<setting name=\"{name}\" serializeAs=\"String\"><value>{value}</value></setting>";

        /// <summary>
        /// A missing setting makes SelectSingleNode return null, so this throws instead of
        /// returning null.
        /// </summary>
        private static string Value(XmlDocument config, string name) => config.SelectSingleNode(Settings + $"/setting[@name='{name}']/value").InnerText;

        private static XmlDocument Load(string path)
        {
            var xml = new XmlDocument();
            xml.Load(path);
            return xml;
        }
    }
}
