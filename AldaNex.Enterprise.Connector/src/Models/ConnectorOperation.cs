namespace AldaNex.Enterprise.Models
{
    /// <summary>What the connector is told to do; PromoteWorker is how the promote command names Promote.</summary>
    public enum ConnectorOperation
    {
        Demote,
        Promote,
        PromoteWorker = Promote,
        Reload,
        Start,
        Stop,
        ReloadUserRepository,
        HealthCheck,
        Freeze,
        Reconnect
    }

    /// <summary>What the directory side is told to do; Sync and Upsert are the commands' names for the sync and provisioning runs.</summary>
    public enum DirectoryOperation
    {
        RunUserSync,
        Sync = RunUserSync,
        RunUserProvisioning,
        Upsert = RunUserProvisioning,
        UploadLogs
    }
}
