// Stand-in for Windows' System.DirectoryServices(.ActiveDirectory), written from this project's call sites,
// working over LDAP: the connection and search helpers the other files share.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    internal static class Ldap
    {
        /// <summary>
        /// Binds to server ("host" or "host:port"), or with none to the directory libldap's defaults
        /// name (the first URI in LDAPURI, else ldap://localhost). Without a credential it binds
        /// with Negotiate through the Kerberos ticket cache. With one it makes a simple bind, after
        /// StartTLS on ldap:// so the password is not sent in the clear (libldap's TLS settings,
        /// e.g. LDAPTLS_CACERT, decide which server certificates are trusted).
        /// </summary>
        internal static LdapConnection Connect(string server = null, NetworkCredential credential = null)
        {
            var uris = (Environment.GetEnvironmentVariable("LDAPURI") ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var uri = new Uri(server != null ? "ldap://" + server : uris.Length > 0 ? uris[0] : "ldap://localhost");
            var ssl = uri.Scheme.Equals("ldaps", StringComparison.OrdinalIgnoreCase);
            var identifier = new LdapDirectoryIdentifier(uri.IdnHost, uri.Port > 0 ? uri.Port : ssl ? 636 : 389);
            var connection = new LdapConnection(identifier, credential, credential == null ? AuthType.Negotiate : AuthType.Basic);
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                if (ssl)
                    connection.SessionOptions.SecureSocketLayer = true;
                else if (credential != null)
                    connection.SessionOptions.StartTransportLayerSecurity(null);
                connection.Bind();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        internal static SearchResultEntryCollection Search(LdapConnection connection, string baseDn, SearchScope scope, string filter, params string[] attributes)
        {
            return ((SearchResponse)connection.SendRequest(new SearchRequest(baseDn, filter, scope, attributes))).Entries;
        }

        internal static SearchResultEntry RootDse(LdapConnection connection)
        {
            return Search(connection, "", SearchScope.Base, "(objectClass=*)", "defaultNamingContext", "rootDomainNamingContext",
                "configurationNamingContext", "schemaNamingContext", "dnsHostName", "serverName")[0];
        }

        internal static string[] Strings(SearchResultEntry entry, string attribute)
        {
            var values = entry.Attributes[attribute];
            return values == null ? new string[0] : (string[])values.GetValues(typeof(string));
        }

        internal static string String(SearchResultEntry entry, string attribute)
        {
            var values = Strings(entry, attribute);
            return values.Length > 0 ? values[0] : null;
        }

        /// <summary>Each attribute's values by name, ignoring case; a value is a string unless it is not UTF-8.</summary>
        internal static Dictionary<string, ArrayList> Values(SearchResultEntry entry)
        {
            var result = new Dictionary<string, ArrayList>(StringComparer.OrdinalIgnoreCase);
            foreach (DirectoryAttribute attribute in entry.Attributes.Values)
            {
                var values = new ArrayList();
                for (var i = 0; i < attribute.Count; i++)
                    values.Add(attribute[i]);
                result[attribute.Name] = values;
            }
            return result;
        }

        /// <summary>Escapes a value for use inside a search filter (RFC 4515).</summary>
        internal static string Escape(string value)
        {
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    builder.AppendFormat("\\{0:x2}", (int)c);
                else
                    builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>The value of the index-th RDN of dn, counting from the left.</summary>
        internal static string RdnValue(string dn, int index)
        {
            var rdn = Regex.Split(dn, @"(?<!\\),")[index];
            return rdn.Substring(rdn.IndexOf('=') + 1);
        }

        /// <summary>dn without its first RDN.</summary>
        internal static string Parent(string dn)
        {
            var rdns = Regex.Split(dn, @"(?<!\\),");
            return string.Join(",", rdns, 1, rdns.Length - 1);
        }
    }
}
