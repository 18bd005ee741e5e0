/*
 * Reads the Release value under the .NET Framework 4 Full setup key from the 32-bit view of HKLM
 * and maps it to a version string.
 */
using log4net;
using Microsoft.Win32;
using System;

namespace AldaNex.Enterprise.Win32
{
    public static class DotNetFrameworkFinder
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DotNetFrameworkFinder));

        private const string ResistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        public static int GetReleaseKey()
        {
            int releaseKey = 0;
            try
            {
                var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using (var key = hklm.OpenSubKey(ResistryKey))
                {
                    // A missing key gives null here, and a missing value leaves releaseKey at 0; a
                    // value that is not an int throws on the cast, is logged at Info, and 0 is
                    // returned.
                    object releseObject = key?.GetValue("Release");
                    if (releseObject != null)
                        releaseKey = (int)releseObject;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Following exception occured while finding .NET Framework Version: \r\n" + ex);
            }
            return releaseKey;
        }

        public static string GetVersion(int releaseKey)
        {
            // Thresholds run from highest down and the first one met wins: 461310 fails 528040 and
            // 461808 but passes 461308, giving "4.7.1"; 0 falls through to the last text.
            if (releaseKey >= 528040) return "4.8";
            if (releaseKey >= 461808) return "4.7.2";
            if (releaseKey >= 461308) return "4.7.1";
            if (releaseKey >= 460798) return "4.7";
            if (releaseKey >= 394802) return "4.6.2";
            if (releaseKey >= 394254) return "4.6.1";
            if (releaseKey >= 393295) return "4.6";
            if (releaseKey >= 379893) return "4.5.2";
            if (releaseKey >= 378675) return "4.5.1";
            if (releaseKey >= 378389) return "4.5";
            return "No 4.5 or later version detected";

        }
    }

}
