namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Kind of worker, used to find a worker in a controller's list. Several names share a value
    /// because workers report one name and their controllers look them up by another.
    /// </summary>
    public enum WorkerType
    {
        DirectoryListener = 0,
        SuperMuxListener = 1,
        IdentityProviderListener = 2,

        // DirectoryChangeNotificationWorker (and its DirSync cookie subclass) reports the last
        // name; controllers look it up by the other three.
        DirectoryChangeNotification = 3,
        DirChangeNotification = DirectoryChangeNotification,
        DirectoryChangeNotificationPoll = DirectoryChangeNotification,
        DirectoryChangeNotificationWorker = DirectoryChangeNotification,

        // DirectorySyncPollWorker reports DirectoryPoll; controllers look it up by the other two.
        DirectorySyncPoll = 4,
        DirSyncPoll = DirectorySyncPoll,
        DirectoryPoll = DirectorySyncPoll,

        UserProvision = 5,

        // ForestSyncPollWorker reports UserSync; the forest looks it up by ForestSyncPoll.
        ForestSyncPoll = 6,
        UserSync = ForestSyncPoll,

        // The queue monitor collection reports UpdateUser; the forest looks it up by ForestMonitor.
        ForestMonitor = 7,
        UpdateUser = ForestMonitor,

        ForestUserProvision = 8,
        ForestDomainsPollWorker = 9,
        SyncUserQueueMonitor = 10,
        UserSyncHealth = 11
    }
}
