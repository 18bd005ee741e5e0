/*
 * Helpers that find a staged update, launch the external updater or revert tool, and copy backup
 * files into the install folder. FindLatestUpdate scans DataPath\Current for timestamp-named
 * update folders. NeedsUpdate treats the newest of them as pending until it holds an
 * UpdateComplete file. Updater calls NeedsUpdate, and after copying in a fresh updater executable
 * it calls LaunchUpdater. RevertOldBackup picks the highest v_major_minor_rev folder beside the
 * executing assembly and copies its files over the install folder through Copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using AldaNex.Enterprise.Connector.Service;

namespace AldaNex.Enterprise.Connector.UpdateProxy
{
    public static class UpdaterStarter
    {
        private const string UPDATER_NAME = "AldaNex.Enterprise.Connector.Service.Updater.exe";
        private const string REVERTER_NAME = "AldaNex.Enterprise.Connector.Service.MigrationRevert.exe";


        public static void LaunchUpdater()
        {
            var updaterName = UPDATER_NAME;
            Logger.Info($"Running process: [{updaterName}]");
            // Disposing the Process object at the end of the block releases only its handle; the
            // started process keeps running.
            using (Process updateProc = new Process())
            {
                updateProc.StartInfo = new ProcessStartInfo(updaterName);
                updateProc.StartInfo.CreateNoWindow = true;
                updateProc.StartInfo.ErrorDialog = false;
                updateProc.StartInfo.RedirectStandardError = true;
                updateProc.StartInfo.RedirectStandardInput = true;
                updateProc.StartInfo.RedirectStandardOutput = true;
                updateProc.StartInfo.UseShellExecute = false;
                updateProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                updateProc.Start();

                // Waits at most 2000 ms. An updater that has already exited with a non-zero code
                // makes this method throw, while one that exited with 0 or is still running lets
                // it return normally.
                if (updateProc.WaitForExit(2000))
                {
                    Logger.Info($"Process Stopped [{updateProc.ExitCode}]");
                    if (updateProc.ExitCode != 0)
                    {
                        throw new ApplicationException("Updater Failed");
                    }
                }

                // Written both when the updater is still running and when it exited with code 0.
                Logger.Info("Process Still Running");
            }
        }

        public static void LaunchRevertTool()
        {
            var revertName = REVERTER_NAME;
            Logger.Info($"Running process: [{revertName}]");
            using (Process updateProc = new Process())
            {
                updateProc.StartInfo = new ProcessStartInfo(revertName);
                updateProc.StartInfo.CreateNoWindow = true;
                updateProc.StartInfo.ErrorDialog = false;
                updateProc.StartInfo.RedirectStandardError = true;
                updateProc.StartInfo.RedirectStandardInput = true;
                updateProc.StartInfo.RedirectStandardOutput = true;
                updateProc.StartInfo.UseShellExecute = false;
                updateProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Unlike LaunchUpdater, the revert tool is started without waiting for it or
                // checking its exit code.
                updateProc.Start();
            }
        }

        /// <summary>
        /// Returns true only when an update folder exists and lacks the UpdateComplete marker; with
        /// no update folder at all it returns false.
        /// </summary>
        public static bool NeedsUpdate()
        {
            string findLatest = FindLatestUpdate();
            if (findLatest != null)
            {
                if (File.Exists(Path.Combine(findLatest, "UpdateComplete")))
                    return false;
                return true;
            }
            return false;
        }

        private static string GetCurrentDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static void RevertOldBackup()
        {
            // Anchored only at the start, so a folder named v_1_2_3_old also matches and counts as
            // version 1.2.3.
            var versionRx = new Regex("^v_(?<major>\\d+)_(?<minor>\\d+)_(?<rev>\\d+)");

            var latestVersion = 0;
            var latestSubVersion = 0;
            var latestSubSubVersion = 0;
            var foundOne = false;
            // Keeps the highest version seen, comparing major, then minor, then revision. For
            // example, folders v_1_2_3 and v_1_10_0 in either order end as 1, 10, 0, since minor
            // 10 beats 2 under the same major.
            foreach (var item in Directory.GetDirectories(GetCurrentDirectory()))
            {
                var fileOrDir = item.Substring(item.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                Logger.Info($"Potential Old Backup [{fileOrDir}]");
                var match = versionRx.Match(fileOrDir);

                if (match.Success)
                {
                    // A digit run too large for int makes int.Parse throw, and the exception
                    // leaves this method.
                    var firstNumber = int.Parse(match.Groups["major"].Value);
                    var secondNumber = int.Parse(match.Groups["minor"].Value);
                    var thirdNumber = int.Parse(match.Groups["rev"].Value);

                    if (firstNumber > latestVersion)
                    {
                        latestVersion = firstNumber;
                        latestSubVersion = secondNumber;
                        latestSubSubVersion = thirdNumber;
                    }
                    else if (secondNumber > latestSubVersion && firstNumber == latestVersion)
                    {
                        latestSubVersion = secondNumber;
                        latestSubSubVersion = thirdNumber;
                    }
                    else if (thirdNumber > latestSubSubVersion && secondNumber == latestSubVersion && firstNumber == latestVersion)
                    {
                        latestSubSubVersion = thirdNumber;
                    }
                    foundOne = true;
                }
            }

            // Nothing is copied when no folder matched; a matched v_0_0_0 is still copied, because
            // foundOne decides, not the numbers.
            if (foundOne)
            {
                Copy("*.*",
                    Path.Combine(GetCurrentDirectory(),
                    $"v_{latestVersion}_{latestSubVersion}_{latestSubSubVersion}"),
                    GetCurrentDirectory());
            }
        }

        /// <summary>
        /// Copies the top-level files of SourceFolder that match pattern into TargetFolder,
        /// overwriting existing files and creating the target if needed. Returns true when every
        /// file was copied or skipped. Without ignoreErrors, the first failure ends the copy, is
        /// logged, and makes it return false. With ignoreErrors, a failed file counts as success
        /// and copying goes on.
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
                return new DirectoryInfo(SourceFolder).GetFiles(pattern)
                    .ToList().TrueForAll(file => {
                    try
                    {
                        // Updater executables, the UpdateComplete marker and any file whose
                        // extension contains zip are skipped and reported as success.
                        if (file.Name.Contains("AldaNex.Enterprise.Connector.Service.Updater")
                            || file.Name.Equals("UpdateComplete")
                            || file.Extension.ToLower().Contains("zip"))
                        {
                            return true;
                        }
                        // TrueForAll stops at the first false, but CopyTo returns a FileInfo, so
                        // only an exception ends the loop early.
                        return file.CopyTo(Path.Combine((TargetFolder), (file.Name)), true) != null;
                    }
                    catch
                    {
                        if (!ignoreErrors)
                        {
                            throw;
                        }
                        return true;
                    }
                        
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Parses each subfolder name of DataPath\Current with the exact pattern
        /// yyyy_M_dd_HH_mm_ss_UPDATE. Returns the full path of the folder with the latest time, or
        /// null when no name parses.
        /// </summary>
        public static string FindLatestUpdate()
        {
            string DTS = string.Empty;
            DateTime? lastTime = null;
            // Throws if the Current folder is missing; SetupDomain creates it when the service
            // starts.
            foreach (var item in Directory.GetDirectories(Path.Combine(Logger.DataPath, "Current")))
            {
                var fileOrDir = item.Substring(item.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                Logger.Info($"Checking [{fileOrDir}]");

                DateTime outTime;
                if (DateTime.TryParseExact(fileOrDir, "yyyy_M_dd_HH_mm_ss_UPDATE", CultureInfo.InvariantCulture, DateTimeStyles.None, out outTime))
                {
                    // Skips any time that is not strictly later than the best so far, so of two
                    // folders with equal times the first one enumerated wins.
                    if (lastTime.HasValue && !(lastTime < outTime))
                    {
                        continue;
                    }
                    Logger.Info("Found New Latest");
                    DTS = fileOrDir;
                    lastTime = outTime;
                }
                else
                {
                    Logger.Info("No Match");
                }
            }
            if (!string.IsNullOrEmpty(DTS))
            {
                Logger.Info($"Found Update: [{DTS}]");
                return Path.Combine(Path.Combine(Logger.DataPath, "Current"), DTS);
            }
            return null;
        }
    }
}
