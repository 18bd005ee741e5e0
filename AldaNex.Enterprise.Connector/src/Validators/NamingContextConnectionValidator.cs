/*
 * Confirms that a directory server's default naming context matches the configured one. Validate
 * reads the DN from the server, wraps LDAP operation failures in ConnectorException, and then
 * compares the DN with the expected value. An empty expected DN skips the comparison, so the check
 * then only proves that the DN can be read.
 */
using System;
using System.DirectoryServices.Protocols;
using log4net;
using AldaNex.Enterprise.DirectoryServices;


namespace AldaNex.Enterprise.Connector.Validators
{
    public class NamingContextConnectionValidator : IConnectionValidator
    {
        /// <summary>
        /// The logger is keyed to DirectoryService rather than to this validator.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DirectoryService));
        private readonly string _expectedDN;

        /// <summary>
        /// Initializes a new instance of the <see cref="NamingContextConnectionValidator"/> class.
        /// </summary>
        /// <param name="defaultNamingContextDN">The default naming context DN.</param>
        public NamingContextConnectionValidator(string defaultNamingContextDN)
        {
            // A null or empty value turns off the match check. Otherwise the comparison is ordinal
            // and ignores case, so "DC=Example,DC=Com" matches "dc=example,dc=com" but not
            // "DC=example, DC=com".
            _expectedDN = defaultNamingContextDN;
        }

        /// <summary>
        /// Validates the specified directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <exception cref="System.ArgumentNullException">directory</exception>
        /// <exception cref="ConnectorException"></exception>
        public void Validate(DirectoryService directory)
        {
            if(directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            string namingContextDN = null;

            _logger.InfoFormat("Discovering default naming context for directory server [{0}|{1}]...", directory.Connection.DomainName, directory.Connection.ToUriAuthority());
            try
            {
                // Create naming context from default naming context attribute
                // http://msdn.microsoft.com/en-us/library/ms677003(VS.85).aspx
                namingContextDN = directory.GetNamingContextDN(NamingContext.Default);
            }
            catch (DirectoryOperationException directoryOperationException)
            {
                // Only DirectoryOperationException is wrapped; other exceptions from the lookup
                // reach the caller unchanged.
                throw new ConnectorException(String.Format("Unable to retrieve default naming context (DN) from directory server [{0}|{1}] due to LDAP error '{2}'.", directory.Connection.DomainName, directory.Connection.ToUriAuthority(), directoryOperationException.Message), directoryOperationException);
            }
            _logger.InfoFormat("Found Default Naming Context => '{0}'", namingContextDN);

            // validate naming context
            if(!String.IsNullOrEmpty(_expectedDN) && !_expectedDN.Equals(namingContextDN, StringComparison.OrdinalIgnoreCase))
            {
                // configured naming context does not match server naming context
                throw new ConnectorException(String.Format("Directory server [{0}] returned default naming context [{1}|{2}] which does not match configured naming context [{3}].", directory.Connection.DomainName, directory.Connection.ToUriAuthority(), namingContextDN, _expectedDN));
            }
        }
    }
}
