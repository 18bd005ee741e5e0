using System;
using System.DirectoryServices.Protocols;
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class DirectoryAttributeBuilder
	{
		/// <summary>
		/// Converts a password string into an Unicode encoded byte-array for use as an "unicodePwd" attribute in a directory entry.
		/// </summary>
		/// <param name="password">The password to convert.</param>
		/// <returns>The password converted as an unicodePwd value.</returns>
		private static byte[] GetPasswordData(string password)
		{
			// The server expects the password wrapped in double quotes, e.g. abc is sent as "abc".
			var pwd = string.Format("\"{0}\"", password); //Password must be surrounded by quotes.
			// Encoded as UTF-16 little-endian, two bytes per character, so "abc" with its quotes
			// becomes 10 bytes.
			return ASCIIEncoding.Unicode.GetBytes(pwd);
		}

		/// <summary>
		/// Converts the specified password into a directory attribute with an "unicodePwd" value, so it may be used in a directory modification.
		/// </summary>
		/// <param name="operation">The operation to perform with the attribute on the directory entry.</param>
		/// <param name="password">The password to use as the new password.</param>
		/// <returns>A directory attribute containing an "unicodePwd" attribute and a value equal to the specified password.</returns>
		public static DirectoryAttributeModification CreatePasswordModification(DirectoryAttributeOperation operation, string password)
		{
			var modification = new DirectoryAttributeModification();
			modification.Name = "unicodePwd";
			modification.Operation = operation;
			modification.Add(DirectoryAttributeBuilder.GetPasswordData(password));
			return modification;
		}

		/// <summary>
		/// Same value format as CreatePasswordModification, for use in add requests.
		/// </summary>
		public static DirectoryAttribute CreatePassword(string password)
		{
			return new DirectoryAttribute("unicodePwd", DirectoryAttributeBuilder.GetPasswordData(password));
		}

		/// <summary>
		/// Passing no values builds a modification with no values.
		/// </summary>
		public static DirectoryAttributeModification CreateModification(string attributeName, DirectoryAttributeOperation operation, params string[] values)
		{
			// An empty name throws ArgumentNullException too, not only null.
			if (string.IsNullOrEmpty(attributeName))
				throw new ArgumentNullException("attributeName");

			var modification = new DirectoryAttributeModification
			{
				Operation = operation,
				Name = attributeName
			};

			if (values != null && values.Length > 0)
				modification.AddRange(values);

			return modification;
		}

		public static DirectoryAttribute CreateClass(string className)
		{
			return new DirectoryAttribute("objectClass", className);
		}
	}
}
