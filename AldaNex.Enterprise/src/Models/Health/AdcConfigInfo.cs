/*
 * Holds connector configuration values. ToString renders a CRLF-separated summary of only those
 * values that differ from what it treats as defaults, and an unchanged configuration gives an
 * empty string. IncludeDomains, ExcludeDomains, UseKerberosUnderSSO, DisablePopulateManagers and
 * MaxConcurrentHttpListenerRequests are never printed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AldaNex.Enterprise.Models.Health
{
    public class AdcConfigInfo
    {
        public MethodOfChangeNotification ChangeNotificationMethod { get; set; }
        public string PinnedCertificateHash { get; set; }
        public bool IsFindAllDomainControllersEnabled { get; set; }
        public TimeSpan ChangeNotificationPollInterval { get; set; }
        public int DefaultConnectionLimit { get; set; }
        public bool UserSyncUniversalGroupEnabled { get; set; }
        public int SuperMuxPort { get; set; }
        public bool DssoTranslateWindowsUserNameToDNUsingUpn { get; set; }
        public string UserSyncDomainNameAsAttr { get; set; }
        public string UserSyncDefaultFirstName { get; set; }
        public string UserSyncDefaultLastName { get; set; }
        public string UserSyncNetBiosNameAsAttr { get; set; }
        public int MaxConcurrentHttpListenerRequests { get; set; }
        public List<string> IncludeDomains { get; set; }
        public List<string> ExcludeDomains { get; set; }
        public bool UseKerberosUnderSSO { get; set; }
        public bool DisablePopulateManagers { get; set; }
        public HashSet<string> TargetSecurityGroupsFilter { get; set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // Only the presence of a pinned hash is reported, never the hash itself.
            if (!string.IsNullOrEmpty(PinnedCertificateHash)) builder.Append("PinnedCertificateHash: Enabled\r\n");
            if (IsFindAllDomainControllersEnabled) builder.AppendFormat("IsFindAllDomainControllersEnabled: {0}\r\n", IsFindAllDomainControllersEnabled);

            // The poll interval is printed only with the DirectorySyncCookie method; an interval
            // of 30 seconds prints as "30000 Milliseconds".
            if (ChangeNotificationMethod == MethodOfChangeNotification.DirectorySyncCookie)
            {
                builder.Append("Directory synchronization cookie is enabled.\r\n");
                builder.AppendFormat("ChangeNotificationPollInterval: {0} {1}\r\n", ChangeNotificationPollInterval.TotalMilliseconds, "Milliseconds");
            }

            // 100 counts as the default, so a limit left at 0 by never being set is printed as 0.
            if (DefaultConnectionLimit != 100) builder.AppendFormat("DefaultConnectionLimit: {0}\r\n", DefaultConnectionLimit);
            // Printed only when false, the opposite of the boolean lines around it.
            if (!UserSyncUniversalGroupEnabled)
                builder.AppendFormat("UserSyncUniversalGroupEnabled: {0}\r\n", UserSyncUniversalGroupEnabled);
            // 443 counts as the default port.
            if (SuperMuxPort != 443) builder.AppendFormat("SuperMuxPort: {0}\r\n", SuperMuxPort);
            if (!string.IsNullOrEmpty(UserSyncDomainNameAsAttr))
                builder.AppendFormat("UserSyncDomainNameAsAttr: {0}\r\n", UserSyncDomainNameAsAttr);
            if (!string.IsNullOrEmpty(UserSyncDefaultFirstName))
                builder.AppendFormat("UserSyncDefaultFirstName: {0}\r\n", UserSyncDefaultFirstName);
            if (!string.IsNullOrEmpty(UserSyncDefaultLastName))
                builder.AppendFormat("UserSyncDefaultLastName: {0}\r\n", UserSyncDefaultLastName);
            if (!string.IsNullOrEmpty(UserSyncNetBiosNameAsAttr))
                builder.AppendFormat("UserSyncNetBiosNameAsAttr: {0}\r\n", UserSyncNetBiosNameAsAttr);
            if (DssoTranslateWindowsUserNameToDNUsingUpn)
                builder.AppendFormat("DssoTranslateWindowsUserNameToDNUsingUpn: {0}\r\n", DssoTranslateWindowsUserNameToDNUsingUpn);
            // A set of two groups prints the header, then each group on its own line indented by
            // two spaces.
            if (TargetSecurityGroupsFilter != null && TargetSecurityGroupsFilter.Count > 0)
                builder.AppendFormat("TargetSecurityGroupsFilter: \r\n  {0}\r\n", string.Join("\r\n  ", TargetSecurityGroupsFilter));
            // Reads the static setting shared through DirectoryUserAccount rather than a property
            // of this object, and ends the line with Environment.NewLine instead of an explicit
            // CRLF.
            if (DirectoryUserAccount.SpecialDirectoryAttributes != null)
                builder.AppendLine($"SpecialDirectoryAttributes: {DirectoryUserAccount.SpecialDirectoryAttributes.GetDetails()}");

            return builder.ToString();
        }
    }
}
