/*
 * Reads DirectoryAttribute values as string arrays and builds modification requests and log text
 * from them. It also maps schema property collections to DirectorySchemaAttribute models.
 * ToFirstOrDefaultString builds on ToStringArray.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Extensions
{
    public static class DirectoryAttributeValueExtensions
    {
        public static string[] ToStringArray(this DirectoryAttribute attribute)
        {
            // A null attribute gives an empty array, never null.
            return attribute == null ? new string[0] : attribute.GetValues(typeof(string)).OfType<string>().ToArray();
        }

        public static string[] ToBase64StringArray(this DirectoryAttribute attribute)
        {
            return attribute == null ? new string[0] : attribute.GetValues(typeof(byte[])).OfType<byte[]>().Select(Convert.ToBase64String).ToArray();
        }

        /// <summary>
        /// Returns null when the attribute is null or has no values.
        /// </summary>
        public static string ToFirstOrDefaultString(this DirectoryAttribute attribute)
        {
            return attribute.ToStringArray().FirstOrDefault();
        }

        /// <summary>A modification of the attribute's name and values with the given operation.</summary>
        public static DirectoryAttributeModification ToModification(this DirectoryAttribute attribute, DirectoryAttributeOperation operation)
        {
            // Copies the name and values into a new modification. The attribute must not be null,
            // because its Name is read first.
            var modification = new DirectoryAttributeModification { Name = attribute.Name, Operation = operation };
            foreach (var value in attribute)
            {
                // Binary values stay as bytes, and every other value is added as its string form.
                if (value is byte[])
                    modification.Add((byte[])value);
                else
                    modification.Add(Convert.ToString(value));
            }
            return modification;
        }

        /// <summary>Name and values for logs; a password only says whether it is set.</summary>
        public static string ToDebugString(this DirectoryAttribute attribute)
        {
            if (attribute == null)
                return string.Empty;
            // The name is compared case-insensitively. The log shows only True or False, and True
            // means exactly one value is present, so the value itself is never printed.
            if (string.Compare(attribute.Name, "unicodePwd", StringComparison.OrdinalIgnoreCase) == 0)
                return string.Format("Attribute: [{0}] - Values: [{1}]", attribute.Name, attribute.Count == 1);
            return string.Format("Attribute: [{0}] - Values: [{1}]", attribute.Name, attribute.ToDelimitedString(";"));
        }

        public static ICollection<DirectorySchemaAttribute> ToModel(this ActiveDirectorySchemaPropertyCollection properties)
        {
            var attributes = new List<DirectorySchemaAttribute>();
            foreach (ActiveDirectorySchemaProperty property in properties)
            {
                DirectorySyntax syntax;
                // The syntax is matched by name. If no DirectorySyntax member has that name,
                // TryParse leaves syntax at the enum's default value.
                Enum.TryParse(property.Syntax.ToString(), out syntax);
                attributes.Add(new DirectorySchemaAttribute
                {
                    Name = property.Name,
                    IsLinked = property.LinkId.HasValue,
                    IsForwardLink = property.LinkId.HasValue && property.LinkId.Value % 2 == 0,
                    IsMultiValue = !property.IsSingleValued,
                    IsDefunct = property.IsDefunct,
                    Syntax = syntax
                });
            }
            return attributes;
        }
    }
}
