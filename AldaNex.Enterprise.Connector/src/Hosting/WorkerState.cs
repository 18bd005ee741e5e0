namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Life cycle of a worker. The order matters: callers compare states with &lt; (for example
    /// "below Initialized" means not yet initialized, "below Running" means never started).
    /// </summary>
    public enum WorkerState
    {
        Unknown = 0,
        Uninitialized = Unknown,
        // A worker that was created but never initialized.
        Create = Unknown,

        Initialized = 1,
        Ready = Initialized,

        Running = 2,

        Paused = 3,

        Stopped = 4,
        Terminated = Stopped,

        Disposed = 5
    }
}
