/*
 * Describes one directory attribute that needs special value formatting, read from XML attributes:
 * a name, an LDAP syntax, an output format, an optional format kind and a free-form format style.
 * The setters for Syntax, Format and FormatKind each parse their text case-insensitively into a
 * matching enum field. Each throws FormatException when the text does not parse, so a bad
 * configuration value stops deserialization. The parsed enums are exposed as read-only XmlIgnore
 * properties, so only the strings round-trip through XML.
 */
using System;
using System.Xml.Serialization;
using log4net;
using AldaNex.Enterprise.Utils;
using AldaNex.Enterprise.DirectoryServices;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.Models
{
    public class DirectoryAttributeFormat
    {
        [XmlAttribute]
        public string Name { get; set; }

        private string _syntax;
        [XmlAttribute]
        public string Syntax
        {
            get { return _syntax; }
            set
            {
                _syntax = value;
                // The string is stored before parsing; when parsing fails, TryParse leaves the
                // enum field at its default and the exception follows.
                if (!Enum.TryParse(_syntax, true, out _directorySyntax))
                {
                    throw new FormatException(string.Format("SpecialDirectoryAttributes Syntax:[{0}] is not in correct format.", _syntax));
                }
            }
        }

        private string _format;
        [XmlAttribute]
        public string Format
        {
            get { return _format; }
            set
            {
                _format = value;
                if (!Enum.TryParse(_format, true, out _outputFormat))
                {
                    throw new FormatException(string.Format("SpecialDirectoryAttributes Format:[{0}] is not a correct format.", _format));
                }
            }
        }

        private string _formatKind;
        [XmlAttribute]
        public string FormatKind
        {
            get { return _formatKind; }
            set
            {
                _formatKind = value;
                if (!Enum.TryParse(_formatKind, true, out _outputFormatKind))
                {
                    throw new FormatException(string.Format("SpecialDirectoryAttributes FormatKind:[{0}] is not a correct format kind.", _formatKind));
                }
            }
        }

        /// <summary>
        /// Not parsed here; it is passed as is to the date-time conversions in
        /// DirectoryAttributeFormater.
        /// </summary>
        [XmlAttribute]
        public string FormatStyle { get; set; }

        private DirectorySyntax _directorySyntax;
        [XmlIgnore]
        public DirectorySyntax DirectorySyntax
        {
            get { return _directorySyntax; }
        }

        private DirectoryAttributeValueFormat _outputFormat;
        [XmlIgnore]
        public DirectoryAttributeValueFormat OutputFormat
        {
            get { return _outputFormat; }
        }

        private DirectoryAttributeValueFormatKind _outputFormatKind;
        [XmlIgnore]
        public DirectoryAttributeValueFormatKind OutputFormatKind
        {
            get { return _outputFormatKind; }
        }
    }
}
