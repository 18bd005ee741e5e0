/*
 * Describes one domain tree by its DNS, NT and forest names, its distinguished name, its root flag
 * and an IP address, and holds its servers, which XML serialization leaves out.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class DirectoryTree
    {
        public DirectoryTree()
        {
        }

        public string DnsDomainName { get; set; }
        public string NTDomainName { get; set; }
        public string ForestDnsDomainName { get; set; }
        public string DistinguishedName { get; set; }
        public bool IsForestRootDomain { get; set; }
        public string DCIP { get; set; }

        [XmlIgnore]
        public IList<DirectoryServer> Servers { get; set; }


        public void Clean()
        {
            
            // Clears and then nulls Servers; finally drops the reference even if Clear throws.
            try
            {
                if (Servers != null)
                    Servers.Clear();
            }
            catch
            {
            }
            finally
            {
                Servers = null;
            }
        }
    }
}
