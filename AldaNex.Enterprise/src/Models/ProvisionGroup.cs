/*
 * Describes a group to provision: its id, external id, scope, type and a create flag, plus its
 * location as either a CN and OU or a full distinguished name. The two forms stay in step. Setting
 * CN or OU clears the cached distinguished name so the getter rebuilds it. Setting
 * DistinguishedName parses the value back into CN and OU.
 */
using AldaNex.Enterprise.DirectoryServices;
using System;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models
{
    public class ProvisionGroup
    {
        private string _cn;
        private string _ou;
        private string _distinguishedName;

        public string Id { get; set; }

        public string ExternalId { get; set; }

        public string CN
        {
            get { return _cn; }
            set
            {
                _cn = value;
                _distinguishedName = string.Empty;
            }
        }

        public string OU
        {
            get { return _ou; }
            set
            {
                _ou = value;
                _distinguishedName = string.Empty;
            }
        }

        public ProvisionGroupScope Scope { get; set; }

        public ProvisionGroupType Type { get; set; }

        public bool Create { get; set; } = false;

        public string DistinguishedName
        {
            get
            {
                // An empty cache is rebuilt as a CN child of the OU.
                if (string.IsNullOrEmpty(_distinguishedName))
                {
                    _distinguishedName = DirectoryContainer.CreateChildDN(_ou, RdnAttributeType.CN, _cn);
                }
                return _distinguishedName;
            }
            set
            {
                _distinguishedName = value;
                DN dn = new DN(_distinguishedName);
                // A DN with no RDNs throws ArgumentException; otherwise the first RDN supplies the
                // CN and the parent supplies the OU.
                if (dn.RDNs.Count == 0)
                {
                    throw new ArgumentException("Invalid DistinguishedName.");
                }
                _cn = (dn.RDNs[0] as RDN).Value;
                _ou = dn.Parent;
            }
        }
    }
}
