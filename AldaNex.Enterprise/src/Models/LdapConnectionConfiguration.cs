/*
 * Holds the settings for opening an LDAP connection to a domain. They cover the DNS and NT domain
 * names, the credential, referral chasing, the connection timeout and locator flags. They also
 * hold the domain controller choices: a list, a find-all switch, a fixed IP and whether to use the
 * server DNS name. Every member is a plain auto-property.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Models
{
    public class LdapConnectionConfiguration
    {
        public string DnsDomainName { get; set; }

        public string NTDomainName { get; set; }

        public NetworkCredential Credential { get; set; }

        public ReferralChasingOptions ReferralChasing { get; set; }

        public TimeSpan ConnectionTimeout { get; set; }

        public LocatorFlags LocatorFlags { get; set; }

        public string[]  DomainControllerWhiteList { get; set; }

        public bool IsFindAllDomainControllersEnabled { get; set; }

        public string DomainControllerIp { get; set; }

        public bool UseServerDnsName { get; set; }
    }
}
