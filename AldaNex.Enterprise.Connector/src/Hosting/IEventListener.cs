namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Receives the messages of type T that are sent through an IEventAggregator it was added to.
    /// </summary>
    public interface IEventListener<T>
    {
        void Handle(T message);
    }
}
