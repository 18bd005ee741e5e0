namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Start-up state of a host. The order matters: callers test for states below Start.
    /// </summary>
    public enum ApplicationHostState
    {
        Create = 0,
        Initialize = 1,
        Start = 2,
        Abort = 3
    }
}
