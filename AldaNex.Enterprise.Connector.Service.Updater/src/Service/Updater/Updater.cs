/*
 * Runs an in-place update of the installed service as a sequence of update tasks that either all
 * complete or are undone. Main registers four tasks in order: stop the service, copy the newest
 * update over the install directory, migrate the two XML config files, and start the service
 * again. UpdateProcessor then runs them. Each task implements IUpdateTask, which has a gating
 * condition, a Run that reports success, a Revert and an AllSuccess hook. Finished tasks are kept
 * on a stack, so after a failure they are reverted newest first, and after success their
 * AllSuccess hooks delete the backups that the file and config tasks keep on disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Linq;
using AldaNex.Enterprise.Connector.UpdateProxy;
using Timer = System.Threading.Timer;

namespace AldaNex.Enterprise.Connector.Service.Updater
{

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Logger.InitLoggerFile("2_ADCServiceUpdater.txt");

                Logger.Info("Updater Started");

                // Both service tasks below call StopService and StartService on this instance, so
                // it has to exist before they are registered.
                var updaterTask = new Updater();
                // The SettingsMigration constructor loads both config files, so a missing or
                // malformed config throws here before any task runs, and Main exits with -1.
                var settingsMigration = new SettingsMigration(updaterTask.GetCurrentDirectory());
                // Generate Update Process
                var updateProcess = new UpdateProcessor();
                // This task blocks all processing. Its condition is checked once, before anything
                // runs, so nothing happens unless an update folder is found. Its revert restarts
                // the service. With RunRevertOnFailure false, a failed stop is not pushed for
                // reverting, but a completed stop is reverted when a later task fails.
                updateProcess.AddUpdateTask(new GenericUpdateTask(
                    "Stop Service",
                    () => updaterTask.StopService(),
                    () => updaterTask.StartService(),
                    () => AldaNex.Enterprise.Connector.UpdateProxy.UpdaterStarter.FindLatestUpdate() != null,
                    () => { },
                    true,
                    false
                ));
                updateProcess.AddUpdateTask(updaterTask);
                // SettingsMigration read both configs when it was constructed, before the Updater
                // task copies new files. Its later Save therefore writes the migrated pre-update
                // settings over any config files the update brought, while its backups capture the
                // files as they are on disk after that copy.
                updateProcess.AddUpdateTask(settingsMigration);
                // This task has no revert and is not kept when it fails. Its failure still reverts
                // the earlier tasks, and the first task's revert then tries to start the service
                // again.
                updateProcess.AddUpdateTask(new GenericUpdateTask(
                    "Start Service",
                    () => updaterTask.StartService(),
                    () => { },
                    () => true,
                    () => {  },
                    false,
                    false
                ));
                // ProcessUpdateTasks catches task failures and does not rethrow them, so an update
                // that was reverted still reaches Exit(0). Exceptions that do escape, for example
                // from setup or from the blocking-condition check, end in Exit(-1).
                updateProcess.ProcessUpdateTasks();        
            }
            catch (Exception e)
            {
                Logger.Info("Failed in Main!");
                Logger.Error(e);
                // UpdaterStarter.LaunchUpdater throws when this process exits with a non-zero code
                // within its two-second wait.
                Environment.Exit(-1);
            }
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Runs the registered tasks in insertion order and keeps the ones to undo on a stack, so
    /// Revert handles them in reverse order.
    /// </summary>
    public class UpdateProcessor {

        private System.Collections.Generic.List<IUpdateTask> updates = new System.Collections.Generic.List<IUpdateTask>();
        /// <summary>
        /// Holds every task that got through without error, plus a task that failed when its
        /// RunRevertOnFailure is true.
        /// </summary>
        private System.Collections.Generic.Stack<IUpdateTask> completeUpdates = new System.Collections.Generic.Stack<IUpdateTask>();

        public void AddUpdateTask(IUpdateTask update)
        {
            updates.Add(update);
        }

        /// <summary>
        /// Calls Condition on each blocking task in insertion order and stops at the first one that
        /// returns false. Conditions of non-blocking tasks are not called here, and with no
        /// blocking tasks the result is false.
        /// </summary>
        private bool AnyBlockingConditions()
        {
            var updatesThatBlockAllProcessing =
                updates.Where(updateTask => updateTask.ConditionBlocksAll);
            foreach (var update in updatesThatBlockAllProcessing)
            {
                if (update.Condition() == false)
                {
                    return true;
                }
            }
            return false;
        }

        public void ProcessUpdateTasks()
        {
            // When the gate fails, nothing is run, reverted or finished.
            if (AnyBlockingConditions())
            {
                // An update task blocked all processing
                Logger.Info("Update process will not run");
                return;
            }
            Logger.Info("Starting Update Process");
            var encounteredError = false;
            foreach (var update in updates)
            {
                try
                {
                    Logger.Info($"Checking -- [{update.Name}]");
                    // Blocking tasks skip their condition here because it already returned true in
                    // AnyBlockingConditions. Every other task runs only when its condition returns
                    // true at this point.
                    if (update.ConditionBlocksAll || update.Condition())
                    {
                        Logger.Info($"Running -- [{update.Name}]");
                        if (update.Run())
                        {
                            Logger.Info($"Complete -- [{update.Name}]");
                        }
                        else
                        {
                            // A false result is turned into an exception so that it follows the
                            // same logging and error path as a thrown one.
                            throw new ApplicationException("Update task did not succeed");
                        }
                    }
                    else
                    {
                        // A skipped task still counts as complete and is pushed below, so its
                        // Revert or AllSuccess is called later.
                        Logger.Info($"Not Run -- [{update.Name}]");
                    }
                }
                catch (Exception e)
                {
                    Logger.Info($"Failed to Complete Task -- [{update.Name}]");
                    Logger.Error(e);
                    encounteredError = true;
                }
                // This check runs after the catch. A task that failed is kept for reverting only
                // when RunRevertOnFailure is true, which for the two file tasks means their backup
                // was written. Example: SettingsMigration failing after it copied its backups is
                // reverted, but failing before that point it is not.
                if (update.RunRevertOnFailure || encounteredError == false)
                {
                    completeUpdates.Push(update);
                }
                if (encounteredError)
                {
                    // Tasks after the first failure are never checked or run.
                    break;
                }
            }
            if (encounteredError == false)
            {
                Logger.Info("Updates Complete");
                // Enumerating a Stack yields the newest entry first, so AllSuccess hooks run in
                // reverse task order. A hook that throws is logged, and the remaining hooks still
                // run.
                foreach (var update in completeUpdates)
                {
                    try
                    {
                        update.AllSuccess();
                    }
                    catch (Exception e)
                    {
                        Logger.Info($"Failed to Run All Complete Task -- [{update.Name}]");
                        Logger.Error(e);
                    }
                }
            }
            else
            {
                Revert();
            }
        }

        /// <summary>
        /// Pops until the stack is empty, so each kept task is reverted once, newest first. A
        /// failing revert is logged and the older tasks are still reverted. Example: if
        /// SettingsMigration fails after its backup, it is reverted first, then Updater, then Stop
        /// Service, whose revert restarts the service.
        /// </summary>
        void Revert()
        {
            Logger.Info("Starting Revert");
            while (completeUpdates.Count > 0)
            {
                var completeUpdate = completeUpdates.Pop();
                try
                {
                    Logger.Info($"Reverting -- [{completeUpdate.Name}]");
                    completeUpdate.Revert();
                }
                catch (Exception e)
                {
                    Logger.Info($"Error Reverting -- [{completeUpdate.Name}]");
                    Logger.Error(e);
                }
            }
        }
    }

    /// <summary>
    /// Edits both config documents in memory, backs up the files on disk, then saves. The task is
    /// marked as blocking, but its Condition is always true, so it never stops the run.
    /// </summary>
    public class SettingsMigration : IUpdateTask
    {
        /// <summary>
        /// Set only once both backups exist. Before that point a failure leaves nothing to restore,
        /// so RunRevertOnFailure stays false.
        /// </summary>
        bool filesWritten;

        public string Name
        {
            get { return "Settings Migration"; }
        }

        public bool ConditionBlocksAll
        {
            get { return true; }
        }

        public bool RunRevertOnFailure
        {
            get { return filesWritten; }
        }

        readonly string SettingsXPath = "//AldaNex.Enterprise.Connector.Properties.Settings";
        readonly string SupportedRuntimeXPath = "//startup/supportedRuntime";
        public const string SERVICE_CONFIG = "ConnectorService.exe.config";
        public const string CONSOLE_CONFIG = "Console.exe.config";

        private System.Xml.XmlDocument xmlServiceConfig = new System.Xml.XmlDocument();
        private System.Xml.XmlDocument xmlConsoleConfig = new System.Xml.XmlDocument();
        private readonly string ServicePath;
        private readonly string ConsolePath;
        private readonly string ServiceBackupPath;
        private readonly string ConsoleBackupPath;
        /// <summary>
        /// Both backup names share one tick value, so a pair belongs together and the names differ
        /// between runs. The two Load calls read the files at construction time, not when Run is
        /// called.
        /// </summary>
        public SettingsMigration(string path)
        {
            ServicePath = Path.Combine(path, SERVICE_CONFIG);
            ConsolePath = Path.Combine(path, CONSOLE_CONFIG);
            var ticks = DateTime.Now.Ticks;
            ServiceBackupPath = $"{ServicePath}.backup_{ticks}";
            ConsoleBackupPath = $"{ConsolePath}.backup_{ticks}";
            xmlServiceConfig.Load(ServicePath);
            xmlConsoleConfig.Load(ConsolePath);
        }

        /// <summary>
        /// Returns null when the setting or its value child is missing, because the resulting
        /// NullReferenceException is caught. An empty value returns an empty string.
        /// </summary>
        public string GetPlexerHostAddress()
        {
            try
            {
                var searchstring = $"/setting[@name = 'PlexerHostAddress']";
                var node = xmlServiceConfig.SelectSingleNode(SettingsXPath + searchstring);
                var addressNode = node.SelectSingleNode("value");
                return addressNode.InnerText;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetPlexerHostAddress, applied to the SuperMuxUri setting.
        /// </summary>
        public string GetSmuxHostAddress()
        {
            try
            {
                var searchstring = $"/setting[@name = 'SuperMuxUri']";
                var node = xmlServiceConfig.SelectSingleNode(SettingsXPath + searchstring);
                var addressNode = node.SelectSingleNode("value");
                return addressNode.InnerText;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Only the service config is inspected, and any version text containing "v2.0" counts. A
        /// missing supportedRuntime element ends in the catch and returns false.
        /// </summary>
        public bool IsNet20RuntimeUsed()
        {
            try
            {
                var node = (System.Xml.XmlElement)xmlServiceConfig.SelectSingleNode(SupportedRuntimeXPath);
                if (node.HasAttribute("version"))
                {
                    var attribute = node.GetAttribute("version");
                    return attribute.Contains("v2.0");
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws when xmlDoc has no supportedRuntime element. Run calls this on both configs after
        /// checking only the service config, so a console config without that element makes Run
        /// fail before any backup is made.
        /// </summary>
        public void MigrateTo45Runtime(System.Xml.XmlDocument xmlDoc)
        {
            var node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(SupportedRuntimeXPath);
            node.SetAttribute("version", "v4.0");
            node.SetAttribute("sku", ".NETFramework,Version=v4.5.1");
        }

        /// <summary>
        /// Replaces the single PlexerHostAddress setting with SuperMuxUri and MuxUri. If the input
        /// contains, ignoring case, either name of one of three known main/mux pairs, SuperMuxUri
        /// gets that pair's mux name and MuxUri its main name. Pairs are tested in order and the
        /// first match wins. Any other input is written unchanged to both settings.
        /// </summary>
        public void MigratePlexerHostAddress(string plexerHostAddress)
        {
            var mainAddress = string.Empty;
            var servicesAddress = string.Empty;
            if (plexerHostAddress.ToLower().Contains("main-us.example") || plexerHostAddress.ToLower().Contains("mux-us.example"))
            {
                servicesAddress = "mux-us.example";
                mainAddress = "main-us.example";
            }
            else if (plexerHostAddress.ToLower().Contains("main-eu.example") || plexerHostAddress.ToLower().Contains("mux-eu.example"))
            {
                servicesAddress = "mux-eu.example";
                mainAddress = "main-eu.example";
            }
            else if (plexerHostAddress.ToLower().Contains("main-shadow.example") || plexerHostAddress.ToLower().Contains("mux-shadow.example"))
            {
                servicesAddress = "mux-shadow.example";
                mainAddress = "main-shadow.example";
            }
            else
            {
                servicesAddress = plexerHostAddress;
                mainAddress = plexerHostAddress;
            }

            // Assumes the settings section exists, since new setting elements are appended to it.
            var settingsNode = (System.Xml.XmlElement)xmlServiceConfig.SelectSingleNode(SettingsXPath);

            var plexerSearchString = $"/setting[@name = 'PlexerHostAddress']";
            var plexerNode = xmlServiceConfig.SelectSingleNode(SettingsXPath + plexerSearchString);
            if (plexerNode != null)
            {
                settingsNode.RemoveChild(plexerNode);
            }

            var smuxSearchString = $"/setting[@name = 'SuperMuxUri']";
            var smuxNode = xmlServiceConfig.SelectSingleNode(SettingsXPath + smuxSearchString);
            if (smuxNode == null)
            {
                // Builds the same shape the existing settings use: a setting element with name and
                // serializeAs="String" attributes and a value child holding the text.
                var settingElm = xmlServiceConfig.CreateElement("setting");
                var nameAtt = xmlServiceConfig.CreateAttribute("name");
                nameAtt.Value = "SuperMuxUri";
                var serializeAtt = xmlServiceConfig.CreateAttribute("serializeAs");
                serializeAtt.Value = "String";
                var valueElm = xmlServiceConfig.CreateElement("value");
                valueElm.AppendChild(xmlServiceConfig.CreateTextNode(servicesAddress));
                settingElm.Attributes.Append(nameAtt);
                settingElm.Attributes.Append(serializeAtt);
                settingElm.AppendChild(valueElm);
                settingsNode.AppendChild(settingElm);
            }
            else
            {
                // An existing setting keeps its element and only its value text is replaced. A
                // setting without a value child throws here.
                smuxNode = smuxNode.SelectSingleNode("value");
                smuxNode.InnerText = servicesAddress;
            }

            var muxSearchString = $"/setting[@name = 'MuxUri']";
            var muxNode = xmlServiceConfig.SelectSingleNode(SettingsXPath + muxSearchString);
            if (muxNode == null)
            {
                var settingElm = xmlServiceConfig.CreateElement("setting");
                var nameAtt = xmlServiceConfig.CreateAttribute("name");
                nameAtt.Value = "MuxUri";
                var serializeAtt = xmlServiceConfig.CreateAttribute("serializeAs");
                serializeAtt.Value = "String";
                var valueElm = xmlServiceConfig.CreateElement("value");
                valueElm.AppendChild(xmlServiceConfig.CreateTextNode(mainAddress));
                settingElm.Attributes.Append(nameAtt);
                settingElm.Attributes.Append(serializeAtt);
                settingElm.AppendChild(valueElm);
                settingsNode.AppendChild(settingElm);
            }
            else
            {
                muxNode = muxNode.SelectSingleNode("value");
                muxNode.InnerText = mainAddress;
            }




        }

        public void SetPinnedCertificate(string value)
        {
            var settingsNode = (System.Xml.XmlElement)xmlServiceConfig.SelectSingleNode(SettingsXPath);

            var cerSearchString = $"/setting[@name = 'PinnedCertificateHash']";
            var cerNode = xmlServiceConfig.SelectSingleNode(SettingsXPath + cerSearchString);
            if (cerNode == null)
            {
                var settingElm = xmlServiceConfig.CreateElement("setting");
                var nameAtt = xmlServiceConfig.CreateAttribute("name");
                nameAtt.Value = "PinnedCertificateHash";
                var serializeAtt = xmlServiceConfig.CreateAttribute("serializeAs");
                serializeAtt.Value = "String";
                var valueElm = xmlServiceConfig.CreateElement("value");
                valueElm.AppendChild(xmlServiceConfig.CreateTextNode(value));
                settingElm.Attributes.Append(nameAtt);
                settingElm.Attributes.Append(serializeAtt);
                settingElm.AppendChild(valueElm);
                settingsNode.AppendChild(settingElm);
            }
            else
            {
                cerNode = cerNode.SelectSingleNode("value");
                cerNode.InnerText = value;
            }
        }

        /// <summary>
        /// Replaces the whole settings section of dest with the one from source, so a setting
        /// present only in dest's section is lost. Both documents must have the section.
        /// </summary>
        public void CopySettingsFrom(System.Xml.XmlDocument source, System.Xml.XmlDocument dest)
        {
            var sourceSettings = source.SelectSingleNode(SettingsXPath);
            var destSettings = dest.SelectSingleNode(SettingsXPath);
            destSettings.InnerXml = sourceSettings.InnerXml;
        }

        /// <summary>
        /// Always true, so together with ConditionBlocksAll this task never blocks the run.
        /// </summary>
        public bool Condition()
        {
            return true;
        }

        public bool Run()
        {
            if (IsNet20RuntimeUsed())
            {
                // We need to migrate to 4.5.1
                MigrateTo45Runtime(xmlServiceConfig);
                MigrateTo45Runtime(xmlConsoleConfig);
            }
            // The SuperMuxUri value is preferred over the old PlexerHostAddress value, so a config
            // migrated in an earlier run is rewritten from its own SuperMuxUri. When neither value
            // is set, no host setting changes.
            if(!string.IsNullOrWhiteSpace(GetSmuxHostAddress()))
            {
                MigratePlexerHostAddress(GetSmuxHostAddress());
            } else if(!string.IsNullOrWhiteSpace(GetPlexerHostAddress())) {
                // Switch out the plexer hostname
                MigratePlexerHostAddress(GetPlexerHostAddress());
            }
            
            // Copy the service settings to the console since there are some elements
            // That will not be there.
            CopySettingsFrom(xmlServiceConfig, xmlConsoleConfig);
            // The backups copy the files still on disk, because every edit so far lives only in
            // the XmlDocuments. File.Copy without overwrite throws if a backup name already
            // exists.
            File.Copy(ServicePath, ServiceBackupPath);
            File.Copy(ConsolePath, ConsoleBackupPath);
            // Set before saving, so a Save that fails still leads UpdateProcessor to call Revert
            // and restore both files.
            filesWritten = true;
            xmlServiceConfig.Save(ServicePath);
            xmlConsoleConfig.Save(ConsolePath);
            return true;
        }

        /// <summary>
        /// Restores both files from the backups made in Run, then removes the backups.
        /// UpdateProcessor reaches this only when filesWritten is true, since Run sets it before
        /// any step that can fail afterwards.
        /// </summary>
        public void Revert()
        {
            File.Delete(ServicePath);
            File.Delete(ConsolePath);
            File.Copy(ServiceBackupPath, ServicePath);
            File.Copy(ConsoleBackupPath, ConsolePath);
            File.Delete(ServiceBackupPath);
            File.Delete(ConsoleBackupPath);
        }

        public void AllSuccess()
        {
            CleanUpBackupFiles();
        }

        public void CleanUpBackupFiles()
        {
            File.Delete(ServiceBackupPath);
            File.Delete(ConsoleBackupPath);
        }
    }

    /// <summary>
    /// Adapts delegates to IUpdateTask. Each member invokes or returns what the constructor
    /// received, so exceptions from the delegates reach UpdateProcessor unchanged.
    /// </summary>
    public class GenericUpdateTask : IUpdateTask
    {
        private readonly string _name;
        private readonly Func<bool> _run;
        private readonly Action _revert;
        private readonly Func<bool> _condition;
        private readonly Action _allsuccess;

        private readonly bool _blocksAll;

        private readonly bool _revertOnFailure;

        /// <summary>
        /// The argument order is run, revert, condition, allSuccess, then blocksAll and
        /// revertOnFail, and the lambdas in Main follow that order.
        /// </summary>
        public GenericUpdateTask(string name, Func<bool> run, Action revert, Func<bool> condition, Action allSuccess, bool blocksAll, bool revertOnFail)
        {
            _run = run;
            _revert = revert;
            _name = name;
            _condition = condition;
            _blocksAll = blocksAll;
            _allsuccess = allSuccess;
            _revertOnFailure = revertOnFail;
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public bool ConditionBlocksAll
        {
            get {
                return _blocksAll;
            }
        }

        public bool RunRevertOnFailure
        {
            get
            {
                return _revertOnFailure;
            }
        }

        public bool Condition()
        {
            return _condition();
        }

        public bool Run()
        {
            return _run();
        }

        public void Revert()
        {
            _revert();
        }

        public void AllSuccess()
        {
            _allsuccess();
        }
    }

    /// <summary>
    /// Replaces the files in the install directory with those of the newest update, keeping a
    /// timestamped backup folder inside the install directory to restore from.
    /// </summary>
    public class Updater : IUpdateTask
    {
        /// <summary>
        /// True once the backup copy succeeded. From then on, a failure in Run is followed by
        /// Revert from UpdateProcessor.
        /// </summary>
        bool filesWritten;

        public string Name
        {
            get { return "ADC Updater"; }
        }

        public bool ConditionBlocksAll
        {
            get { return false; }
        }

        public bool RunRevertOnFailure
        {
            get { return filesWritten; }
        }

        const string SERVICE_NAME = "AldaNex Active Directory Connector";
        private ServiceController controller;
        /// <summary>
        /// Fixed when the object is built, so Run, Revert and CleanupBackups all use the same
        /// folder. The name does not match the v_ pattern in CleanupBackups, so only that method's
        /// final Directory.Delete removes this folder.
        /// </summary>
        private string backupFolderName = DateTime.Now.ToString("yyyy_M_dd_hh_mm_ss_Backup");

        public Updater()
        {

            // Only binds to the service by name. A service that is not installed shows up later as
            // InvalidOperationException, which StopService and StartService turn into false.
            controller = new ServiceController(SERVICE_NAME);
        }

        public bool Condition()
        {
            //We always want to replace the service version
            return true;
        }

        public bool Run()
        {
            var backupPath = GetUpdateBackupPath();
            // Not null here, because the blocking Stop Service condition lets the run start only
            // when an update folder exists.
            var updatePath = AldaNex.Enterprise.Connector.UpdateProxy.UpdaterStarter.FindLatestUpdate();
            var currentPath = GetCurrentDirectory();

            // If the backup copy fails, this returns false with nothing changed, and no check
            // file is written.
            if (EnsureFolder(backupPath))
            {
                // Copy works on top-level files only, so subfolders, including earlier backup
                // folders, are neither backed up nor overwritten.
                if (Copy("*.*", currentPath, backupPath))
                {
                    filesWritten = true;

                    // If copying the update fails part-way, the backup is copied back while
                    // ignoring per-file errors, and false is returned. filesWritten is already
                    // true, so UpdateProcessor also calls Revert.
                    if (!Copy("*.*", updatePath, currentPath))
                    {
                        Copy("*.*", backupPath, currentPath, true);
                        return false;
                    }
                    // Test for the new shim
                    if(File.Exists(Path.Combine(currentPath, "AldaNex.Enterprise.Connector.dll.real")))
                    {
                        // We need to replace the stub dll, since this update has the real dll
                        // There is a small chance that another process will load the stub 
                        // before the updater can complete since the service is not fully stopped yet
                        // but since it's a live deployment process and our testers seemed to get the 
                        // update fine, I'm not too concerned.

                        Logger.Info($"Deleting Stub");
                        // The stub is deleted first because File.Copy without overwrite throws
                        // when the target exists.
                        File.Delete(Path.Combine(currentPath, "AldaNex.Enterprise.Connector.dll"));
                        Logger.Info($"Replace Stub with Real");
                        File.Copy(Path.Combine(currentPath, "AldaNex.Enterprise.Connector.dll.real"), Path.Combine(currentPath, "AldaNex.Enterprise.Connector.dll"));
                        Logger.Info($"Delete Real");
                        File.Delete(Path.Combine(currentPath, "AldaNex.Enterprise.Connector.dll.real"));
                    }
                    // The marker lets UpdaterStarter.NeedsUpdate report this update folder as
                    // already applied.
                    WriteCheckFile();
                    return true;
                }
                return false;
            }
            Logger.Info("Cannot create current installation backup");
            return false;
        }

        /// <summary>
        /// Writes "Completed" to an UpdateComplete file in the latest update folder, replacing any
        /// existing file. Copy skips that name, so the marker never reaches the install directory.
        /// </summary>
        public void WriteCheckFile()
        {
            var checkFilePath = Path.Combine(AldaNex.Enterprise.Connector.UpdateProxy.UpdaterStarter.FindLatestUpdate(), "UpdateComplete");
            StreamWriter sw = new StreamWriter(checkFilePath);
            sw.Write("Completed");
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Copies the top-level files that match pattern, overwriting files with the same name.
        /// Files whose names contain the updater's assembly name, the UpdateComplete marker and any
        /// file with an extension containing "zip" are skipped but count as copied. With
        /// ignoreErrors, a failing file is skipped and the copy goes on. Without it, the exception
        /// is logged below and false is returned, and files copied before it stay copied. A missing
        /// source folder also ends in false.
        /// </summary>
        public static bool Copy(string pattern, string SourceFolder, string TargetFolder, bool ignoreErrors = false)
        {
            try
            {
                if (!Directory.Exists(TargetFolder))
                {
                    Directory.CreateDirectory(TargetFolder);
                }
                Logger.Info($"Coping {pattern} \r\n\tfrom: {SourceFolder} \r\n\tto: {TargetFolder}");
                // TrueForAll stops at the first false. CopyTo either returns a FileInfo or throws,
                // so false comes only through the exception path.
                return new DirectoryInfo(SourceFolder).GetFiles(pattern).ToList()
                    .TrueForAll(file =>
                    {
                        try
                        {
                            if (file.Name.Contains("AldaNex.Enterprise.Connector.Service.Updater")
                                || file.Name.Equals("UpdateComplete")
                                || file.Extension.ToLower().Contains("zip"))
                            {
                                //Ignore
                                return true;
                            }
                            else
                            {
                                return file.CopyTo(Path.Combine(TargetFolder, file.Name), true) != null;
                            }

                        }
                        catch
                        {
                            if (!ignoreErrors)
                            {
                                throw;
                            }
                            else
                            {
                                return true;
                            }
                        }
                    });
            } catch(Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the folder exists after the attempt. CreateDirectory failures such as
        /// denied access throw instead of returning false.
        /// </summary>
        public static bool EnsureFolder(string newFolder)
        {
            if (!Directory.Exists(newFolder))
            {
                Directory.CreateDirectory(newFolder);
            }

            return Directory.Exists(newFolder);
        }

        /// <summary>
        /// The directory of the running executable, which is the install directory being updated.
        /// </summary>
        public string GetCurrentDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public string GetUpdateBackupPath()
        {
            return Path.Combine(GetCurrentDirectory(), backupFolderName);
        }

        /// <summary>
        /// A service that is already stopped or stopping counts as success, and for StopPending
        /// this returns without waiting. WaitForStatus here has no timeout, so a service that never
        /// stops holds the updater. InvalidOperationException, for example for a service that does
        /// not exist, gives false.
        /// </summary>
        public bool StopService()
        {
            try
            {
                if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when the service is already running or starting. Otherwise it waits
        /// up to ten rounds of ten seconds each, swallowing each round's timeout and then checking
        /// the status. Example: a service still not running after round two logs "20 seconds", and
        /// one running after round three breaks out after about 30 seconds.
        /// </summary>
        public bool StartService()
        {
            try
            {
                if (controller.Status != ServiceControllerStatus.StartPending && controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    int x = 0;
                    while (x < 10)
                    {
                        x++;
                        try
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        }
                        catch
                        {

                        }
                        if (controller.Status == ServiceControllerStatus.Running)
                        {
                            break;
                        }
                        else
                        {
                            Logger.Info($"Waiting for service to start - {x * 10} seconds");
                        }
                    }
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        return false;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Restores this run's backup over the install directory. RevertOldBackup then copies the
        /// newest v_ legacy backup over it, and only after that does CleanupBackups delete those
        /// folders. Swapping the last two steps would delete the folders that RevertOldBackup
        /// reads.
        /// </summary>
        public void Revert()
        {
            //Copy everything back to the parent directory
            Copy("*.*", GetUpdateBackupPath(), GetCurrentDirectory(), true);

            // Look to revert the old .net 4.0 updates
            UpdaterStarter.RevertOldBackup();

            CleanupBackups();
        }

        public void AllSuccess()
        {
            CleanupBackups();
        }

        // Remove any un-necessary back up
        // Including .net 4.0 ones from when we updated
        // because we don't need them anymore
        // and they will slow down other people's updates.
        public void CleanupBackups()
        {
            // Matches names that start with v_ followed by three numbers, for example v_4_0_12 but
            // not v_4_0. The pattern is not anchored at the end, so a name like v_4_0_12_old is
            // deleted too, with all its contents.
            var versionRegexp = new Regex(@"^v_(?<major>\d+)_(?<minor>\d+)_(?<rev>\d+)");
            var folders = Directory.EnumerateDirectories(GetCurrentDirectory());
            foreach (var folder in folders)
            {
                var folderName = folder.Substring(folder.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                Logger.Info($"Checking For Old Backup: [{folderName}]");
                if (versionRegexp.Match(folderName).Success)
                {
                    Logger.Info($"Removing old balckup: [{folderName}]");
                    Directory.Delete(Path.Combine(GetCurrentDirectory(), folderName), true);
                } else
                {
                    Logger.Info("No Match");
                }
            }
            Logger.Info($"Removing this backup: {GetUpdateBackupPath()}");
            // Throws when this run's backup folder is absent. Both callers are run inside
            // UpdateProcessor's try blocks, which log the error.
            Directory.Delete(GetUpdateBackupPath(), true);
        }
    }

    /// <summary>
    /// UpdateProcessor drives this contract. ConditionBlocksAll turns Condition into a gate checked
    /// before anything runs. RunRevertOnFailure decides whether the task's own failed Run is
    /// reverted. Run fails by returning false or throwing. Revert undoes the task after a later
    /// failure, and AllSuccess runs once every task has completed.
    /// </summary>
    public interface IUpdateTask
    {
        string Name { get; }
        bool ConditionBlocksAll { get; }
        bool RunRevertOnFailure { get; }

        bool Condition();
        bool Run();
        void Revert();
        void AllSuccess();
    }

}
