/*
 * A plain serializable record of one directory server: its domain and tree DNS names, IP address,
 * site, OS version and global catalog flag.
 */
using System;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class DirectoryServer
    {
        public DirectoryServer()
        {
        }

        public string DnsDomainName { get; set; }
        public string IPAddress { get; set; }
        public bool IsGlobalCatalog { get; set; }
        public string OSVersion { get; set; }
        public string SiteName { get; set; }
        public string TreeDnsDomainName { get; set; }
    }
}
