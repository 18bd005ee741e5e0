// Stand-in for Windows' System.DirectoryServices (ADSI), written from this project's call sites,
// working over LDAP with System.DirectoryServices.Protocols.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// An entry named by an ADSI path, "LDAP://server/DN" or "LDAP://DN" (the directory LDAPURI names).
    /// Nothing is sent until RefreshCache, Properties or NativeObject. Without a user and password it
    /// binds with Negotiate through the Kerberos ticket cache; with them it makes an LDAP simple bind
    /// over StartTLS (.NET's LDAP client takes no explicit Negotiate credential off Windows).
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string _server;
        private readonly string _dn;
        private readonly NetworkCredential _credential;
        private LdapConnection _connection;
        private PropertyCollection _properties;

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            var rest = Regex.Replace(path, "^LDAP://", "", RegexOptions.IgnoreCase);
            var slash = rest.IndexOf('/');
            if (slash >= 0 && rest.IndexOf('=') > slash)
            {
                _server = rest.Substring(0, slash);
                _dn = rest.Substring(slash + 1);
            }
            else
                _dn = rest;
            // A bare account name is taken in the entry's own domain, as its implicit UPN name@dns.domain.
            if (username != null && username.IndexOfAny(new[] { '\\', '@', '=' }) < 0)
                username += "@" + string.Join(".", Regex.Matches(_dn, @"(?<=(^|,)\s*DC=)[^,]+", RegexOptions.IgnoreCase).Select(m => m.Value));
            if (username != null || password != null)
                _credential = new NetworkCredential(username, password);
        }

        public PropertyCollection Properties
        {
            get
            {
                if (_properties == null)
                    RefreshCache();
                return _properties;
            }
        }

        /// <summary>Binds if not yet bound and reads every attribute of the entry.</summary>
        public void RefreshCache()
        {
            Bind();
            try
            {
                _properties = new PropertyCollection(Ldap.Values(Ldap.Search(_connection, _dn, SearchScope.Base, "(objectClass=*)")[0]));
            }
            catch (DirectoryException e)
            {
                throw new DirectoryServicesCOMException(e);
            }
        }

        /// <summary>There is no ADSI COM object here: this binds and gives the bound LdapConnection.</summary>
        public object NativeObject
        {
            get
            {
                Bind();
                return _connection;
            }
        }

        /// <summary>Its access rules name Windows accounts, which need Windows to resolve.</summary>
        public ActiveDirectorySecurity ObjectSecurity
        {
            get { throw new PlatformNotSupportedException("DirectoryEntry.ObjectSecurity needs Windows (SID to account translation)."); }
        }

        public void Close()
        {
            if (_connection != null)
                _connection.Dispose();
            _connection = null;
        }

        public void Dispose()
        {
            Close();
        }

        private void Bind()
        {
            if (_connection != null)
                return;
            try
            {
                _connection = Ldap.Connect(_server, _credential);
            }
            catch (DirectoryException e)
            {
                throw new DirectoryServicesCOMException(e);
            }
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, ArrayList> _values;

        internal PropertyCollection(Dictionary<string, ArrayList> values)
        {
            _values = values;
        }

        /// <summary>An attribute the entry lacks gives an empty collection.</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                ArrayList values;
                return new PropertyValueCollection(_values.TryGetValue(propertyName, out values) ? values : new ArrayList());
            }
        }
    }

    public class PropertyValueCollection : ReadOnlyCollectionBase
    {
        internal PropertyValueCollection(ArrayList values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }
    }

    /// <summary>The properties of a search result. DirectorySearcher is not used here, so nothing builds one.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ArrayList> _values;

        internal ResultPropertyCollection(Dictionary<string, ArrayList> values)
        {
            _values = values;
        }

        public bool Contains(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ArrayList values;
                return new ResultPropertyValueCollection(_values.TryGetValue(name, out values) ? values : new ArrayList());
            }
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(ArrayList values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }
    }

    /// <summary>
    /// A failed bind or read. ExtendedErrorMessage is the server's diagnostic text (for AD and Samba
    /// a bad password gives "... AcceptSecurityContext error, data 52e, ...") or, without one, the
    /// client's message; ExtendedError is the LDAP result code, and ErrorCode the Windows error after
    /// "data" as an HRESULT, else E_FAIL.
    /// </summary>
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(DirectoryException e) : base(e.Message, e)
        {
            var operation = e as DirectoryOperationException;
            var ldap = e as LdapException;
            ExtendedError = ldap != null ? ldap.ErrorCode : operation != null && operation.Response != null ? (int)operation.Response.ResultCode : 0;
            var message = ldap != null ? ldap.ServerErrorMessage : operation != null && operation.Response != null ? operation.Response.ErrorMessage : null;
            ExtendedErrorMessage = string.IsNullOrEmpty(message) ? e.Message : message;
            var data = Regex.Match(ExtendedErrorMessage ?? "", @",\s*data\s+([0-9a-fA-F]+),");
            HResult = data.Success ? unchecked((int)0x80070000 | Convert.ToInt32(data.Groups[1].Value, 16)) : unchecked((int)0x80004005);
        }

        public int ExtendedError { get; private set; }

        public string ExtendedErrorMessage { get; private set; }
    }

    /// <summary>Only the type: DirectoryEntry.ObjectSecurity, which would give one, throws here.</summary>
    public abstract class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
    }

    /// <summary>Only the type: the rules would come from ActiveDirectorySecurity, which nothing makes here.</summary>
    public abstract class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        protected ActiveDirectoryAccessRule(Security.Principal.IdentityReference identity, int accessMask, AccessControlType type)
            : base(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty, Guid.Empty, type)
        {
        }
    }
}
