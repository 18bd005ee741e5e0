/*
 * Defines an exception that carries the directory account a provisioning step failed on, plus ten
 * subclasses that add nothing but their type. Callers can catch one kind of failure by its
 * subclass, or every kind through ProvisionException. Each constructor passes the message, and any
 * inner exception, straight to Exception and stores the account. None of them checks its
 * arguments.
 */
using System;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Services
{
    /// <summary>A provisioning step failed for the account it names.</summary>
    public class ProvisionException : Exception
    {
        public ProvisionException(DirectoryUserAccount account, string message)
            : base(message)
        {
            Account = account;
        }

        /// <summary>
        /// Every subclass goes through this constructor, even when it gets no inner exception.
        /// base(message, null) then leaves InnerException null, just as the two-argument
        /// constructor does.
        /// </summary>
        public ProvisionException(DirectoryUserAccount account, string message, Exception innerException)
            : base(message, innerException)
        {
            Account = account;
        }

        /// <summary>
        /// Only the constructors set this, so it cannot change after the throw and a handler can
        /// report which account failed. It is null when the thrower passed null.
        /// </summary>
        public DirectoryUserAccount Account { get; private set; }
    }

    public class UserAccountPathModifyException : ProvisionException
    {
        /// <summary>
        /// As in each subclass below, innerException defaults to null, so a caller can raise it
        /// with just an account and a message or wrap the error that caused it.
        /// </summary>
        public UserAccountPathModifyException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class UserAccountNotUniqueException : ProvisionException
    {
        public UserAccountNotUniqueException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class AttributeValueNotValidException : ProvisionException
    {
        public AttributeValueNotValidException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class UserAccountGroupModifyException : ProvisionException
    {
        public UserAccountGroupModifyException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class UserAccountRollbackException : ProvisionException
    {
        public UserAccountRollbackException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class UserAccountNotFoundException : ProvisionException
    {
        public UserAccountNotFoundException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class GroupNotFoundException : ProvisionException
    {
        public GroupNotFoundException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class MandatoryAttributeMissingException : ProvisionException
    {
        public MandatoryAttributeMissingException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class UserAccountStatusException : ProvisionException
    {
        public UserAccountStatusException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }

    public class ManagerNotFoundException : ProvisionException
    {
        public ManagerNotFoundException(DirectoryUserAccount account, string message, Exception innerException = null) : base(account, message, innerException) { }
    }
}
