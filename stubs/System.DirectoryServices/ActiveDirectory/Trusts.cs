// Stand-in for Windows' System.DirectoryServices.ActiveDirectory (trusts), written from this project's
// call sites, working over LDAP: a trust is read from a trustedDomain object.
using System.Collections;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum TrustType
    {
        TreeRoot = 0,
        ParentChild = 1,
        CrossLink = 2,
        External = 3,
        Forest = 4,
        /// <summary>
        /// TrustType here ends at Kerberos; the library's enum also has Unknown = 6, which this
        /// stub never declares or returns.
        /// </summary>
        Kerberos = 5
    }

    /// <summary>The values of the trustedDomain attribute trustDirection.</summary>
    public enum TrustDirection
    {
        Inbound = 1,
        Outbound = 2,
        Bidirectional = 3
    }

    public class TrustRelationshipInformation
    {
        // trustedDomain trustType and trustAttributes values.
        private const int TrustTypeMit = 3, ForestTransitive = 0x8, WithinForest = 0x20;

        internal TrustRelationshipInformation(Domain source, string targetName, TrustDirection direction, int trustType, int trustAttributes)
        {
            SourceName = source.Name;
            TargetName = targetName;
            TrustDirection = direction;
            if (trustType == TrustTypeMit)
                TrustType = TrustType.Kerberos;
            else if ((trustAttributes & WithinForest) != 0)
                TrustType = EndsWithLabel(SourceName, TargetName) || EndsWithLabel(TargetName, SourceName) ? TrustType.ParentChild
                          : SourceName.Equals(source.Forest.Name, StringComparison.OrdinalIgnoreCase) || TargetName.Equals(source.Forest.Name, StringComparison.OrdinalIgnoreCase) ? TrustType.TreeRoot
                          : TrustType.CrossLink;
            else if ((trustAttributes & ForestTransitive) != 0)
                TrustType = TrustType.Forest;
            else
                TrustType = TrustType.External;
        }

        public string SourceName { get; private set; }

        public string TargetName { get; private set; }

        public TrustType TrustType { get; private set; }

        public TrustDirection TrustDirection { get; private set; }

        private static bool EndsWithLabel(string child, string parent)
        {
            return child.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Unlike the library's collection, this one has no typed indexer, Contains or IndexOf, so
    /// items come out only as object through the base enumeration.
    /// </summary>
    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal void Add(TrustRelationshipInformation trust)
        {
            InnerList.Add(trust);
        }
    }
}
