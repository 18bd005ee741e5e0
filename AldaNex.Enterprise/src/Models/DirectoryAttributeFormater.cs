/*
 * Converts the values of one LDAP DirectoryAttribute into a set of strings, following the rules of
 * a DirectoryAttributeFormat. GetValueSet picks a converter by the format's DirectorySyntax, and
 * each syntax-specific method then picks by OutputFormat. A combination with no matching case
 * returns an empty set. Syntaxes other than OctetString, Int64 and GeneralizedTime fall back to
 * plain string conversion. Results are HashSets, so duplicate values collapse to one entry.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Models
{
    public class DirectoryAttributeFormater
    {
        private DirectoryAttribute _directoryAttribute = null;

        private DirectoryAttributeFormat _attribute = null;

        public DirectoryAttributeFormater(DirectoryAttribute directoryAttribute, DirectoryAttributeFormat attribute)
        {
            _directoryAttribute = directoryAttribute;
            _attribute = attribute;
        }

        /// <summary>
        /// For example, OctetString with Guid output goes to ToGuidStringHashSet, while OctetString
        /// with DateTime output returns an empty set.
        /// </summary>
        public HashSet<string> GetValueSet()
        {
            switch (_attribute.DirectorySyntax)
            {
                case DirectorySyntax.OctetString:
                    return GetValueSetForOctetString();

                case DirectorySyntax.Int64:
                    return GetValueSetForLong();

                case DirectorySyntax.GeneralizedTime:
                    return GetValueSetForGeneralizedTime();

                default:
                    return _directoryAttribute.ToStringHashSet();
            }
        }

        public HashSet<string> GetValueSetForOctetString()
        {
            switch (_attribute.OutputFormat)
            {
                case DirectoryAttributeValueFormat.Guid:
                    return _directoryAttribute.ToGuidStringHashSet();
                case DirectoryAttributeValueFormat.Base64:
                    return _directoryAttribute.ToBase64HashSet();
                case DirectoryAttributeValueFormat.Hex:
                    return _directoryAttribute.ToHexHashSet();
            }
            return new HashSet<string>();
        }

        /// <summary>
        /// Int64 values are converted only when the output format is DateTime; the format style and
        /// kind are passed through to the conversion.
        /// </summary>
        public HashSet<string> GetValueSetForLong()
        {
            switch (_attribute.OutputFormat)
            {
                case DirectoryAttributeValueFormat.DateTime:
                    return _directoryAttribute.ToHashSetFromLongDateTime(_attribute.FormatStyle, _attribute.OutputFormatKind);
            }
            return new HashSet<string>();
        }

        public HashSet<string> GetValueSetForGeneralizedTime()
        {
            switch (_attribute.OutputFormat)
            {
                case DirectoryAttributeValueFormat.DateTime:
                    return _directoryAttribute.ToHashSetFromGeneralizedTime(_attribute.FormatStyle, _attribute.OutputFormatKind);
            }
            return new HashSet<string>();
        }
    }
}
