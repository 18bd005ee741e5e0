/*
 * Supports the update flow from outside the updater. FindLatestUpdate picks the newest
 * timestamp-named folder under the data folder's Current directory, and NeedsUpdate checks that
 * folder for the UpdateComplete marker the updater writes. LaunchUpdater starts the updater
 * executable and fails only when it exits non-zero within two seconds. RevertOldBackup copies the
 * highest-versioned v_ backup folder back over the install directory, using a Copy with the same
 * skip rules as Updater.Copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AldaNex.Enterprise.Connector.Service;

namespace AldaNex.Enterprise.Connector.UpdateProxy
{
    public static class UpdaterStarter
    {
        private const string UPDATER_NAME = "AldaNex.Enterprise.Connector.Service.Updater.exe";
        private const string REVERTER_NAME = "AldaNex.Enterprise.Connector.Service.MigrationRevert.exe";
        public static void LaunchUpdater()
        {
            string path = UPDATER_NAME;
            Logger.Info(string.Format("Running process: [{0}]", path));
            using (var p = new Process()) {
                // Mono starts a .exe by name only when it has the exec bit, which an unzipped update
                // lacks; handed to mono, it runs without.
                p.StartInfo = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", path) : new ProcessStartInfo(path);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.ErrorDialog = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
                // Waits at most two seconds. A non-zero exit in that window, such as the updater's
                // -1, throws, while a zero exit or a still-running updater lets the caller
                // continue. Disposing the Process object releases its handle but leaves the
                // updater running.
                if (p.WaitForExit(2000)) {
                    Logger.Info(string.Format("Process Stopped [{0}]", p.ExitCode));
                    if (p.ExitCode != 0)
                    {
                        throw new ApplicationException("Updater Failed");
                    }
                }
                // We'll want to wait at least a bit for the updater to kick in and do the update
                // otherwise we'll just keep running the old connector service and have to restart
                // an update again.
                // I do not expect the updater to take more than 2 seconds to do its thing, 
                // so I'm just going to kick the update off and we'll continue on with our regular processes.
                Logger.Info("Process Still Running");
            }
        }

        /// <summary>
        /// Starts the revert tool without the mono branch, without waiting for it and without
        /// reading its exit code.
        /// </summary>
        public static void LaunchRevertTool()
        {
            string path = REVERTER_NAME;
            Logger.Info(string.Format("Running process: [{0}]", path));
            using (var p = new Process()) {
                p.StartInfo = new ProcessStartInfo(path);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.ErrorDialog = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
            }
        }

        /// <summary>
        /// Only the newest update folder is checked, so an older folder without the marker does not
        /// count. Throws through FindLatestUpdate when the Current folder is missing.
        /// </summary>
        public static bool NeedsUpdate()
        {
            string updateFile = FindLatestUpdate();
            if (updateFile != null)
            {
                var files = Directory.GetFiles(updateFile).Select(Path.GetFileName);
                if (files.Contains("UpdateComplete"))
                {
                    //This has already run
                    return false;
                }
                return true;
            }
            return false;
        }

        private static string GetCurrentDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Finds the highest version among folders in the install directory named
        /// v_major_minor_rev, comparing major, then minor, then rev as numbers, and copies that
        /// folder's top-level files over the install directory. Example: v_4_0_9 and v_4_0_12 give
        /// 4.0.12, because 12 &gt; 9 as integers even though "9" sorts after "12" as text. With no
        /// match, nothing is copied.
        /// </summary>
        public static void RevertOldBackup()
        {
            var versionRegexp = new Regex(@"^v_(?<major>\d+)_(?<minor>\d+)_(?<rev>\d+)");
            var highestMajor = 0;
            var highestMinor = 0;
            var highestRev = 0;
            var foundLegacy = false;
            var folders = Directory.GetDirectories(GetCurrentDirectory());
            foreach (var folder in folders)
            {
                var folderName = folder.Substring(folder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                Logger.Info($"Potential Old Backup [{folderName}]");
                var versionMatch = versionRegexp.Match(folderName);
                if (versionMatch.Success)
                {
                    // A run of digits too large for int throws OverflowException out of this
                    // method.
                    var major = int.Parse(versionMatch.Groups["major"].Value);
                    var minor = int.Parse(versionMatch.Groups["minor"].Value);
                    var rev = int.Parse(versionMatch.Groups["rev"].Value);

                    if (major > highestMajor)
                    {
                        highestMajor = major;
                        highestMinor = minor;
                        highestRev = rev;
                    }
                    else if (minor > highestMinor && major == highestMajor)
                    {

                        highestMinor = minor;
                        highestRev = rev;
                    }
                    else if (rev > highestRev && minor == highestMinor && major == highestMajor)
                    {
                        highestRev = rev;
                    }
                    foundLegacy = true;
                }
            }
            // The folder path is rebuilt from the parsed numbers. A matched name with a suffix or
            // leading zeros, such as v_4_0_12_old, therefore points to v_4_0_12, which may not
            // exist, and Copy then logs and returns false. This method does not pass Copy's result
            // on.
            if (foundLegacy)
            {
                // We found some old directories.
                Copy("*.*", Path.Combine(GetCurrentDirectory(), $"v_{highestMajor}_{highestMinor}_{highestRev}"), GetCurrentDirectory());
            }
        }

        /// <summary>
        /// Follows the same rules as Updater.Copy: top-level files only, overwrite on copy, and
        /// skipping of updater-named files, the UpdateComplete marker and zip files. Any failure
        /// not ignored is logged and returns false.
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
                return new DirectoryInfo(SourceFolder).GetFiles(pattern).ToList()
                    .TrueForAll(file => 
                    {
                        try
                        {
                            if(file.Name.Contains("AldaNex.Enterprise.Connector.Service.Updater")
                                || file.Name.Equals("UpdateComplete")
                                || file.Extension.ToLower().Contains("zip"))
                            {
                                //Ignore
                                return true;
                            } else
                            {
                                return  file.CopyTo(Path.Combine(TargetFolder, file.Name), true) != null;
                            }
                            
                        }
                        catch
                        {
                            if(!ignoreErrors)
                            {
                                throw;
                            } else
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
        /// Returns the full path of the newest folder under DataPath\Current whose name parses as
        /// "yyyy_M_dd_HH_mm_ss_UPDATE", or null when none parse. Throws if the Current folder does
        /// not exist.
        /// </summary>
        public static string FindLatestUpdate()
        {
            // Stays empty until some folder name parses, and that empty value is what makes the
            // method return null.
            string latestDirectory = string.Empty;
            DateTime? latestDateTime = null;

            var directories = Directory.GetDirectories(Path.Combine(Logger.DataPath, "Current"));
            foreach(var directory in directories)
            {
                // Directory.GetDirectories returns full paths, so only the last path segment is
                // parsed.
                var searchDirectory = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar)+1);
                Logger.Info($"Checking [{searchDirectory}]");
                DateTime parsedDateTime;
                // "HH" is a 24-hour field, so afternoon folders parse and order correctly within a day.
                if(DateTime.TryParseExact(searchDirectory, "yyyy_M_dd_HH_mm_ss_UPDATE", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateTime))
                {
                    // The first parsed folder is always taken. After that, only a strictly later
                    // time replaces the current pick.
                    if(latestDateTime == null || latestDateTime < parsedDateTime)
                    {
                        Logger.Info("Found New Latest");
                        latestDirectory = searchDirectory;
                        latestDateTime = parsedDateTime;
                    }
                } else
                {
                    Logger.Info("No Match");
                }

            }

            if(String.IsNullOrEmpty(latestDirectory))
            {
                return null;
            }

            Logger.Info($"Found Update: [{latestDirectory}]");
            // Returns a full path under DataPath\Current, which is the form Updater.Run copies
            // from and WriteCheckFile writes into.
            return Path.Combine(Path.Combine(Logger.DataPath, "Current"), latestDirectory);
        }
        

    }

}
