using System;
using System.ComponentModel;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// Gives a single entry point for getting a Win32 error out of either LDAP exception type.
	/// </summary>
	public static class DirectoryExceptionExtensions
	{
		/// <summary>
		/// Determines whether the specified DirectoryException is an LdapException or DirectoryOperationException
		/// and returns an equivalent Win32Exception.
		/// </summary>
		public static Win32Exception ToWin32Exception(this DirectoryException exception)
		{
			if (exception == null)
				throw new ArgumentNullException("exception");

			if (exception is LdapException)
				return ((LdapException)exception).ToWin32Exception();

			if (exception is DirectoryOperationException)
				return ((DirectoryOperationException)exception).ToWin32Exception();

			// Any other DirectoryException type has no Win32 code to pull out.
			return null;
		}
	}
}
