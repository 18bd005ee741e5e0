namespace AldaNex.Enterprise.Repositories
{
    /// <summary>
    /// What a queued user entry asks the cloud for. The producers' names for a move out of
    /// scope, an unaccounted user, a create-or-update and a user delete share the value that the
    /// queue processor handles.
    /// </summary>
    public enum SyncQueueOperation
    {
        Create,
        Update,
        Upsert,
        CreateUpdate = Upsert,
        Delete,
        DeleteUser = Delete,
        InvalidOuDelete,
        Move = InvalidOuDelete,
        OutOfScope = InvalidOuDelete,
        DeleteMovedOutOfScope = InvalidOuDelete,
        DeleteOutOfSecurityScope = InvalidOuDelete,
        InvalidDnDelete,
        MissingDelete,
        Unknown = MissingDelete,
        Deactivate,
        AssignContentRole,
        UnassignContentRole,
        UpsertUserAccount,
        DeleteUserAccount,
        UpdateUserOu
    }
}
