/*
 * Base for the connection listener workers. It registers itself with the host event aggregator and
 * keeps late-bound references to the command handlers and the connector event service, which
 * update messages can swap in at run time. Derived workers supply the connection state, the
 * reconnect event, the connection type, and the handling of operation and configuration messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Handlers;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Connector.Workers.ListenerWorker
{
    public abstract class AbstractListenWorker : AbstractWorker, 
        IEventListener<CommandHandlerUpdateMessage>,
        IEventListener<ConnectorOperationMessage>,
        IEventListener<ConfigurationUpdateMessage>,
        IEventListener<LateBindEventServiceMessage>
    {
        /// <summary>
        /// Tells which listener implementation a derived worker is, through ConnectionType.
        /// ListenerWorkerFactory prefers SuperMuxListenWorker and falls back to MuxListenWorker.
        /// </summary>
        public enum MuxType
        {
            Mux = 0,
            SuperMux = 1
        }

        /// <summary>
        /// Wrapped in LateBindType so that messages can replace these values after construction;
        /// CommandHandlers reads the current Object.
        /// </summary>
        protected LateBindType<IList<ICommandHandler>> _commandHandlers;
        protected LateBindType<IConnectorEventService> _eventService;

        protected readonly IEventAggregator _hostEvents;

        public IList<ICommandHandler> CommandHandlers { get { return this._commandHandlers.Object; } }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public AbstractListenWorker(string name, WorkerType workertype, IEventAggregator hostEvents)
            : base(name, workertype)
        {
            this._eventService = new LateBindType<IConnectorEventService>();
            this._commandHandlers = new LateBindType<IList<ICommandHandler>>();
            this._hostEvents = hostEvents;
            // Registration hands out this before any derived constructor body has run, so derived
            // fields may still be unset if a message is delivered at once.
            this._hostEvents.AddListener(this);
        }

        public abstract bool IsConnected { get; }
        public abstract event EventHandler OnReconnect;

        public abstract void Handle(ConnectorOperationMessage message);

        public abstract void Handle(ConfigurationUpdateMessage message);

        public abstract MuxType ConnectionType { get; }

        // Prevent Handlers from being set to null
        public virtual void Handle(LateBindEventServiceMessage message)
        {
            if(message != null && message.UpdatedEventService != null)
            {
                // Exchange replaces the bound service, so later reads through _eventService see
                // the new one.
                this._eventService.Exchange(message.UpdatedEventService);
            }
        }

        // Prevent Handlers from being set to null
        public void Handle(CommandHandlerUpdateMessage message)
        {
            if (message != null && message.UpdatedHandlers != null)
            {
                Logger.Debug("Processing command handler update message...");
                this._commandHandlers.Exchange(message.UpdatedHandlers);
            }
        }
    }
}
