/*
 * Describes one schema attribute by its name, its link, multi-value and defunct flags and its
 * syntax, and also serves as an equality comparer for such attributes.
 */
using System.Collections.Generic;

namespace AldaNex.Enterprise.Models
{
    public class DirectorySchemaAttribute : IEqualityComparer<DirectorySchemaAttribute>
    {
        public string Name { get; set; }

        public bool IsLinked { get; set; }

        public bool IsForwardLink { get; set; }

        public bool IsMultiValue { get; set; }

        public bool IsDefunct { get; set; }

        public DirectorySyntax Syntax { get; set; }

        /// <summary>
        /// Name is compared ordinally and all four flags must match; Syntax takes no part, so two
        /// attributes that differ only in syntax are equal.
        /// </summary>
        public bool Equals(DirectorySchemaAttribute x, DirectorySchemaAttribute y)
        {
            return x.IsDefunct == y.IsDefunct &&
                x.IsForwardLink == y.IsForwardLink &&
                x.IsLinked == y.IsLinked &&
                x.IsMultiValue == y.IsMultiValue &&
                x.Name == y.Name;
        }

        public int GetHashCode(DirectorySchemaAttribute obj)
        {
            return string.Format("{0}{1}{2}{3}", Name, IsLinked, IsForwardLink, IsMultiValue, IsDefunct).GetHashCode();
        }

    }
}
