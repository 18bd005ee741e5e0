/*
 * Declares the result, failure-reason, name-format and status enums shared by the contract
 * requests and responses. Many members are aliases that share the value of another member. A
 * member with no explicit value takes the previous member's value plus one, and that includes
 * aliases, so inserting a member renumbers everything after it.
 */
namespace AldaNex.Enterprise.Contracts
{
    /// <summary>
    /// Worked values: Success, Ok and OK are 0, Fail, Failed and Failure are 1, and Error and
    /// Exception are 2. Because aliases compare equal, ToString on an aliased value may print any
    /// of its names.
    /// </summary>
    public enum SecurityOperationResult
    {
        Success,
        Ok = Success,
        OK = Success,
        Fail,
        Failed = Fail,
        Failure = Fail,
        Error,
        Exception = Error
    }

    /// <summary>How a user name is written; EDirectory is a DN and ExternalId the objectGUID.</summary>
    public enum UserAccountNameFormat
    {
        /// <summary>
        /// Unknown is 0, so it is also the value of an unset field of this type.
        /// </summary>
        Unknown,
        Email,
        SamAccountName,
        SAMAccountName = SamAccountName,
        UserPrincipalName,
        ObjectGuid,
        ExternalId = ObjectGuid,
        DistinguishedName,
        DistidistinguishedName = DistinguishedName,
        EDirectory = DistinguishedName
    }

    public enum UserAccountStatus
    {
        Unknown,
        Enabled,
        Disabled,
        Locked,
        PasswordExpired
    }

    public enum AuthenticationFailReason
    {
        None,
        UnableToResolveUserName,
        /// <summary>
        /// This alias is 1, so UnParsed continues at 2 and the later reasons keep their order.
        /// </summary>
        DNSearchFailed = UnableToResolveUserName,
        UnParsed,
        InvalidCredentials,
        AccountDisabled,
        AccountLockedOut,
        AccountExpired,
        AccountRestriction,
        InvalidLogonHours,
        InvalidWorkstation,
        PasswordExpired,
        PasswordMustChange
    }

    public enum ChangePasswordFailReason
    {
        None,
        UnableToResolveUserName,
        UserNotFound = UnableToResolveUserName,
        InvalidCredentials,
        PasswordRestriction,
        AccountDisabled,
        AccountLockedOut
    }

    public enum ResetPasswordFailReason
    {
        None,
        UnableToResolveUserName,
        UserNotFound = UnableToResolveUserName,
        PasswordRestriction
    }

    public enum UserAccountStatusFailReason
    {
        None,
        UnableToResolveUserName,
        PasswordDoesNotExpire
    }

    public enum SecurityOperationErrorReason
    {
        None,
        InvalidCredentials,
        InternalError,
        DirectoryServiceBusy,
        DirectoryServiceUnavailable,
        DirectoryServiceUnspecifiedError
    }

    public enum ProvisionOperation
    {
        /// <summary>
        /// Upsert and AccountUpdate are both 0, Create is 1 and Update is 2.
        /// </summary>
        Upsert,
        AccountUpdate = Upsert,
        Create,
        Update
    }

    public enum ProvisionOperationResult
    {
        Success,
        Fail
    }
}
