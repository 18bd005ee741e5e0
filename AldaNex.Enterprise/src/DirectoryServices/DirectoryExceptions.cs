/*
 * Two DirectoryException subclasses that add no members, one for invalid credentials and one for
 * connection failures, so callers can catch each case by type. Both pass the message and optional
 * inner exception to the base.
 */
using System;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.DirectoryServices
{
	public class DirectoryInvalidCredentialException : DirectoryException
	{
		public DirectoryInvalidCredentialException(string message)
			: base(message)
		{
		}

		public DirectoryInvalidCredentialException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public class DirectoryConnectionException : DirectoryException
	{
		public DirectoryConnectionException(string message)
			: base(message)
		{
		}

		public DirectoryConnectionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

}
