// Stand-in for Windows' System.DirectoryServices.ActiveDirectory (forest, domains and the DC locator),
// written from this project's call sites, working over LDAP with System.DirectoryServices.Protocols.
// There is no DC locator: the forest is the one held by the directory LDAPURI names (else
// ldap://localhost), and a forest or domain outside it cannot be reached.
using System.Collections;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1
    }

    public class DirectoryContext
    {
        internal readonly DirectoryContextType ContextType;
        internal readonly string Name;

        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }
    }

    [Flags]
    public enum LocatorOptions
    {
        ForceRediscovery = 0x1
    }

    public class Forest : IDisposable
    {
        // RootDSE of the directory the forest was read from.
        internal readonly string DefaultNamingContext, RootDomainNamingContext, ConfigurationNamingContext, SchemaNamingContext, DnsHostName, ServerName;

        private Forest(SearchResultEntry rootDse, string name)
        {
            DefaultNamingContext = Ldap.String(rootDse, "defaultNamingContext");
            RootDomainNamingContext = Ldap.String(rootDse, "rootDomainNamingContext");
            ConfigurationNamingContext = Ldap.String(rootDse, "configurationNamingContext");
            SchemaNamingContext = Ldap.String(rootDse, "schemaNamingContext");
            DnsHostName = Ldap.String(rootDse, "dnsHostName");
            ServerName = Ldap.String(rootDse, "serverName");
            Name = name;
        }

        /// <summary>The DNS name of the forest root domain.</summary>
        public string Name { get; private set; }

        public static Forest GetCurrentForest()
        {
            using (var connection = Ldap.Connect())
            {
                var rootDse = Ldap.RootDse(connection);
                var root = Ldap.String(rootDse, "rootDomainNamingContext");
                var crossRef = Ldap.Search(connection, "CN=Partitions," + Ldap.String(rootDse, "configurationNamingContext"), SearchScope.OneLevel,
                    "(&(objectClass=crossRef)(nCName=" + Ldap.Escape(root) + "))", "dnsRoot");
                if (crossRef.Count == 0)
                    throw new InvalidOperationException("No crossRef names the forest root domain " + root + ".");
                return new Forest(rootDse, Ldap.String(crossRef[0], "dnsRoot"));
            }
        }

        public static Forest GetForest(DirectoryContext context)
        {
            var forest = GetCurrentForest();
            if (context.Name != null && !context.Name.Equals(forest.Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.Format("Forest {0} cannot be reached: the directory LDAPURI names holds forest {1}.", context.Name, forest.Name));
            return forest;
        }

        /// <summary>The domains of the crossRef objects under CN=Partitions that have the domain flag (systemFlags 2).</summary>
        public DomainCollection Domains
        {
            get
            {
                using (var connection = Ldap.Connect())
                {
                    var domains = new DomainCollection();
                    foreach (SearchResultEntry crossRef in Ldap.Search(connection, "CN=Partitions," + ConfigurationNamingContext, SearchScope.OneLevel,
                        "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", "dnsRoot", "nCName"))
                        domains.Add(new Domain(this, Ldap.String(crossRef, "dnsRoot"), Ldap.String(crossRef, "nCName")));
                    return domains;
                }
            }
        }

        public Domain RootDomain
        {
            get { return new Domain(this, Name, RootDomainNamingContext); }
        }

        public ActiveDirectorySchema Schema
        {
            get { return new ActiveDirectorySchema(SchemaNamingContext); }
        }

        /// <summary>The forest trusts of the root domain.</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            var trusts = new TrustRelationshipInformationCollection();
            foreach (TrustRelationshipInformation trust in RootDomain.GetAllTrustRelationships())
                if (trust.TrustType == TrustType.Forest)
                    trusts.Add(trust);
            return trusts;
        }

        public void Dispose()
        {
        }
    }

    public class Domain : IDisposable
    {
        internal readonly string DistinguishedName;

        internal Domain(Forest forest, string name, string distinguishedName)
        {
            Forest = forest;
            Name = name;
            DistinguishedName = distinguishedName;
        }

        public string Name { get; private set; }

        public Forest Forest { get; private set; }

        /// <summary>A domain of the current forest, found by DNS name; no name gives the domain of the directory LDAPURI names.</summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            var forest = Forest.GetCurrentForest();
            foreach (Domain domain in forest.Domains)
            {
                if (context.Name == null ? domain.DistinguishedName.Equals(forest.DefaultNamingContext, StringComparison.OrdinalIgnoreCase)
                                         : domain.Name.Equals(context.Name, StringComparison.OrdinalIgnoreCase))
                    return domain;
            }
            throw new InvalidOperationException(string.Format("Domain {0} cannot be reached: it is not in forest {1}, which the directory LDAPURI names holds.", context.Name, forest.Name));
        }

        /// <summary>The domain of the directory this machine uses, the one LDAPURI names.</summary>
        public static Domain GetComputerDomain()
        {
            return GetDomain(new DirectoryContext(DirectoryContextType.Domain, null));
        }

        /// <summary>
        /// The DC that LDAPURI names (RootDSE dnsHostName and serverName) when it holds this domain,
        /// else the first one FindAllDomainControllers gives.
        /// </summary>
        public DomainController FindDomainController()
        {
            if (DistinguishedName.Equals(Forest.DefaultNamingContext, StringComparison.OrdinalIgnoreCase))
                return new DomainController(Forest.DnsHostName, Ldap.RdnValue(Forest.ServerName, 2));
            foreach (DomainController controller in FindAllDomainControllers())
                return controller;
            throw new InvalidOperationException("No domain controller for domain " + Name + " was found.");
        }

        /// <summary>There is no locator cache to refresh, so the options change nothing.</summary>
        public DomainController FindDomainController(LocatorOptions flag)
        {
            return FindDomainController();
        }

        /// <summary>The servers whose nTDSDSA object (in the configuration partition) holds this domain.</summary>
        public DomainControllerCollection FindAllDomainControllers()
        {
            using (var connection = Ldap.Connect())
            {
                var controllers = new DomainControllerCollection();
                foreach (SearchResultEntry dsa in Ldap.Search(connection, "CN=Sites," + Forest.ConfigurationNamingContext, SearchScope.Subtree,
                    "(&(objectClass=nTDSDSA)(msDS-HasDomainNCs=" + Ldap.Escape(DistinguishedName) + "))", "objectClass"))
                {
                    var server = Ldap.Parent(dsa.DistinguishedName);
                    var dnsHostName = Ldap.String(Ldap.Search(connection, server, SearchScope.Base, "(objectClass=*)", "dNSHostName")[0], "dNSHostName");
                    if (dnsHostName != null)
                        controllers.Add(new DomainController(dnsHostName, Ldap.RdnValue(server, 2)));
                }
                return controllers;
            }
        }

        /// <summary>The trustedDomain objects under CN=System of the domain, read from one of its DCs.</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            var server = DistinguishedName.Equals(Forest.DefaultNamingContext, StringComparison.OrdinalIgnoreCase) ? null : FindDomainController().Name;
            using (var connection = Ldap.Connect(server))
            {
                var trusts = new TrustRelationshipInformationCollection();
                foreach (SearchResultEntry trustedDomain in Ldap.Search(connection, "CN=System," + DistinguishedName, SearchScope.OneLevel,
                    "(objectClass=trustedDomain)", "trustPartner", "trustDirection", "trustType", "trustAttributes"))
                {
                    var direction = int.Parse(Ldap.String(trustedDomain, "trustDirection") ?? "0");
                    if (direction != 0)
                        trusts.Add(new TrustRelationshipInformation(this, Ldap.String(trustedDomain, "trustPartner"), (TrustDirection)direction,
                            int.Parse(Ldap.String(trustedDomain, "trustType") ?? "0"), int.Parse(Ldap.String(trustedDomain, "trustAttributes") ?? "0")));
                }
                return trusts;
            }
        }

        /// <summary>The domain's head object, through one of its DCs.</summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + FindDomainController().Name + "/" + DistinguishedName);
        }

        public void Dispose()
        {
        }
    }

    public class DomainController : IDisposable
    {
        internal DomainController(string name, string siteName)
        {
            Name = name;
            SiteName = siteName;
        }

        /// <summary>The DC's DNS host name.</summary>
        public string Name { get; private set; }

        public string SiteName { get; private set; }

        public void Dispose()
        {
        }
    }

    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal void Add(Domain domain)
        {
            InnerList.Add(domain);
        }
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal void Add(DomainController controller)
        {
            InnerList.Add(controller);
        }
    }
}
