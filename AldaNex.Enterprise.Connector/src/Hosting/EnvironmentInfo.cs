/*
 * Builds a fixed-label text report of host, account, runtime and path facts. Dump reads
 * UserAccount and HostName on each call, so every report shows current values and nothing is
 * cached.
 */
using System;
using System.Net;
using System.Text;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Facts about the machine and process, for logs and event reports.
    /// </summary>
    public static class EnvironmentInfo
    {
        /// <summary>
        /// The account the process runs as, as DOMAIN\user.
        /// </summary>
        public static string UserAccount
        {
            get { return string.Format(@"{0}\{1}", Environment.UserDomainName, Environment.UserName); }
        }

        public static string HostName
        {
            // Dns.GetHostName returns the name the resolver knows, which can differ from
            // Environment.MachineName, so Dump logs both.
            get { return Dns.GetHostName(); }
        }

        /// <summary>
        /// One fact per line. The application guid line is left out when appGuid is empty.
        /// </summary>
        public static string Dump(string appGuid, string versionDetails)
        {
            var result = new StringBuilder();
            // A null appGuid also drops the line, since IsNullOrEmpty covers null as well as
            // empty.
            if (!string.IsNullOrEmpty(appGuid))
            {
                result.AppendLine(string.Format("Application Guid  : [{0}]", appGuid));
            }
            // Labels are padded to one width so the values line up, and brackets keep leading or
            // trailing spaces in a value visible.
            result.AppendLine(string.Format("Version           : [{0}]", versionDetails));
            result.AppendLine(string.Format("Host Name         : [{0}]", HostName));
            result.AppendLine(string.Format("Machine Name      : [{0}]", Environment.MachineName));
            result.AppendLine(string.Format("User Account      : [{0}]", UserAccount));
            result.AppendLine(string.Format("OS Version        : [{0}] 64-bit [{1}]", Environment.OSVersion, Environment.Is64BitOperatingSystem));
            result.AppendLine(string.Format("CLR Version       : [{0}] 64-bit process [{1}]", Environment.Version, Environment.Is64BitProcess));
            result.AppendLine(string.Format("Processor Count   : [{0}]", Environment.ProcessorCount));
            result.AppendLine(string.Format("Base Directory    : [{0}]", AppDomain.CurrentDomain.BaseDirectory));
            result.AppendLine(string.Format("Current Directory : [{0}]", Environment.CurrentDirectory));
            // The offset comes from the local time zone at this moment, so it includes daylight
            // saving while that is in effect.
            result.AppendLine(string.Format("Local Time        : [{0}] UTC offset [{1}]", DateTime.Now, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now)));
            return result.ToString();
        }
    }
}
