namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Passes messages to the listeners added to it.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Any object may be added; it receives the messages of each type T for which it
        /// implements IEventListener&lt;T&gt;.
        /// </summary>
        void AddListener(object listener);

        void RemoveListener(object listener);

        /// <summary>
        /// Calls Handle on every listener of T, in the order they were added, on the calling
        /// thread, and returns when all have handled it.
        /// </summary>
        void SendMessage<T>(T message);
    }
}
