using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class LdapConnectionExtensions
	{
		public static bool HasServerSpecified(this LdapConnection connection)
		{
			if (connection == null)
				return false;

			var ldapIdentifier = connection.Directory as LdapDirectoryIdentifier;
			// True only when an LDAP identifier exists and lists at least one server.
			return ldapIdentifier != null && ldapIdentifier.Servers.Length > 0;
		}

		/// <summary>
		/// Retrieves the port number of the server associated with the connection.
		/// </summary>
		/// <param name="connection">The connection whose port number to fetch.</param>
		/// <returns>The port number.</returns>
		public static int GetPortNumber(this LdapConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			var ldapIdentifier = connection.Directory as LdapDirectoryIdentifier;
			if (ldapIdentifier == null)
				return 389; //Standard LDAP port

			return ldapIdentifier.PortNumber;
		}

		/// <summary>
		/// Retrieves the hostnames or IP addresses of the server or servers associated with the connection, delimited with commas.
		/// </summary>
		/// <param name="connection">The connection whose servers to retrieve.</param>
		/// <returns>A string containing delimited hostnames or IP addresses, or null if no servers are specified.</returns>
		public static string GetServers(this LdapConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			var portNumber = connection.GetPortNumber();
			var ldapIdentifier = connection.Directory as LdapDirectoryIdentifier;
			if (ldapIdentifier != null)
			{
				// Each server gets the port, e.g. servers "dc1","dc2" on 636 give
				// "dc1:636,dc2:636".
				return ldapIdentifier.Servers.Select(s => string.Format("{0}:{1}", s, portNumber)).ToDelimitedString(",");
			}

			return null;
		}

		public static string ToUriAuthority(this LdapConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			try
			{
				//if specific domain passes
				var ldapConnection = connection as AldanexLdapConnection;
				// A connection in the ERROR state is reported by its domain server IP; this path
				// throws if no domain server is set, and the catch turns that into a message.
				if (ldapConnection != null && ldapConnection.ldapConnectionState == AldanexLdapConnection.LdapConnectionState.ERROR)
					return string.Format("{0}:{1}", ldapConnection.DomainServer.IP, ldapConnection.GetPortNumber());

				// A host name set in the session options wins over the identifier's server list.
				if (!string.IsNullOrEmpty(connection.SessionOptions.HostName))
					return string.Format("{0}:{1}", connection.SessionOptions.HostName, connection.GetPortNumber());

				return connection.GetServers();
			}
			catch (Exception e)
			{
				// Never throws; the failure text is returned in place of the authority so it can
				// go straight into a log.
				return "ToUriAuthority failed due to:" + e.Message;
			}
		}
	}
}
