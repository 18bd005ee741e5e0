/*
 * Formats a DirectoryAttributeModification as a one-line debug string of its name, operation and
 * values, and returns an empty string for null.
 */
using System;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class DirectoryAttributeModificationExtensions
	{
		public static string ToDebugString(this DirectoryAttributeModification modification)
		{
			if (modification == null)
				return string.Empty;

			// The name test ignores case. For unicodePwd, the Values slot shows only True or
			// False, which is true when there is exactly one non-empty value, so the password
			// bytes never reach the text.
			if (string.Compare(modification.Name, "unicodePwd", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return
					string.Format(
						"Attribute: [{0}] => Operation: [{1}] - Values: [{2}]",
						modification.Name,
						modification.Operation,
						modification.Count == 1 && !string.IsNullOrEmpty(modification[0].ToString())
					);
			}

			return
				string.Format(
					"Attribute: [{0}] => Operation: [{1}] - Values: [{2}]",
					modification.Name,
					modification.Operation,
					modification.ToDelimitedString(";")
				);
		}
	}
}
