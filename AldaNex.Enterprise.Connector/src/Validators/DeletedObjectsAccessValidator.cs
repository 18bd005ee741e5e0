/*
 * Checks that the account the connector runs as can read the directory's well-known objects
 * container, and throws ConnectorException when it can't. Validate searches that container at base
 * scope, asking for one entry with its name attribute. Success is only logged. A missing or
 * nameless result produces a message naming the naming context, the server and the current Windows
 * user, plus a note when running as Local System. LDAP DirectoryException errors are wrapped in
 * ConnectorException too.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using log4net;
using AldaNex.Enterprise.DirectoryServices;


namespace AldaNex.Enterprise.Connector.Validators
{
    public class DeletedObjectsAccessValidator : IConnectionValidator
    {
        /// <summary>
        /// The logger is keyed to DirectoryService, so this validator's output appears under that
        /// type's logger name.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DirectoryService));

        public DeletedObjectsAccessValidator()
        {

        }
        /// <summary>
        /// Validates the specified directory has access to the deleted objects container.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <exception cref="System.ArgumentNullException">directory</exception>
        public void Validate(DirectoryService directory)
        {
            if(directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            // validate connection with deleted object access
            _logger.InfoFormat("Checking access to deleted objects container in naming context [{0}] for directory server [{1}|{2}]...", directory.GetNamingContextDN(NamingContext.Default), directory.Connection.DomainName, directory.Connection.ToUriAuthority());
            try
            {
                // Base scope with a size limit of 1 returns at most the container entry itself,
                // and only its name attribute is requested.
                ICollection<SearchResultEntry> existingDeletedObjectContainers = directory.SearchWellKnown(WellKnownGuid.ObjectsContainer, QueryComparison.Default, SearchScope.Base, new string[] { "name" }, 1);

                // Access counts as granted only when exactly one entry comes back and it has a
                // name value. A null result, zero entries, several entries or an entry without a
                // readable name all count as denied.
                if(existingDeletedObjectContainers != null && existingDeletedObjectContainers.Count == 1 && existingDeletedObjectContainers.First().HasAttributeValue("name"))
                {
                    _logger.InfoFormat("Deleted Objects Access Allowed => [{0}]", existingDeletedObjectContainers.First().DistinguishedName);
                }
                else
                {
                    // Get current (daemon) user.
                    using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                    {
                        string defaultNamingContextDN = directory.GetNamingContextDN(NamingContext.Default);
                        string serverDN = directory.Connection.ToUriAuthority();

                        string errorMessage = String.Format("Connector is unable to access the deleted objects container in naming context [{0}] for directory server [{1}|{2}] as user [{3}].\nDirectory synchronization of deleted and unaccounted users will be disabled.\nEnsure that the Active Directory Connector service account is configured to run with administrator privileges for the domain or manually granted read permission.", defaultNamingContextDN, directory.Connection.DomainName, serverDN, currentIdentity.Name);
                        // Adds a note when the process runs as Local System, which this check
                        // supports only on a domain controller.
                        if (currentIdentity.IsSystem)
                        {
                            errorMessage += "  Local System credentials are only supported when running the connector on a computer that is also a domain controller.";
                        }

                        throw new ConnectorException(errorMessage);
                    }
                }
            }
            catch (DirectoryException directoryOperationException)
            {
                // The naming context and server details are looked up again for the message, so a
                // lookup failure here replaces the original LDAP error.
                throw new ConnectorException(String.Format("Unable to access deleted objects container in naming context [{0}] for directory server [{1}|{2}] due to LDAP error '{3}'.", directory.GetNamingContextDN(NamingContext.Default), directory.Connection.DomainName, directory.Connection.ToUriAuthority(), directoryOperationException.Message), directoryOperationException);
            }
        }
    }
}
