using System;

namespace AldaNex.Enterprise.Connector
{
    /// <summary>
    /// One flag per configuration section that changed. Workers, RootDSE and Queue name the
    /// worker, directory service and user sync sections as the domain rebuild reads them.
    /// </summary>
    [Flags]
    public enum ConfigurationChangeFlags
    {
        None = 0,
        WorkerConfig = 1,
        Workers = WorkerConfig,
        ConnectorConfig = 2,
        DirectoryServiceConfig = 4,
        RootDSE = DirectoryServiceConfig,
        UserSyncConfig = 8,
        Queue = UserSyncConfig,
        IdentityProviderConfig = 16,
        ForestServiceConfig = 32
    }
}
