/*
 * Builds the listener worker for the connector configuration. It prefers the SuperMux
 * implementation and falls back to the Mux implementation when the SuperMux constructor reports
 * that the platform is unsupported.
 */
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Hosting;

namespace AldaNex.Enterprise.Connector.Workers.ListenerWorker
{
    public static class ListenerWorkerFactory
    {
        public static AbstractListenWorker Create(Configuration config, IEventAggregator hostEvents)
        {
            try
            {
                // Only PlatformNotSupportedException triggers the fallback; any other exception
                // propagates to the caller.
                return new SuperMuxListenWorker(config.Connector, hostEvents);
            }
            catch (System.PlatformNotSupportedException )
            {
                // Platform not supported: fallback to older client...
                var worker = new MuxListenWorker(config.Connector, hostEvents)
                {
                    SocketReadTimeout = config.Workers.Timeouts.ListenerReadTimeout,
                    SocketWriteTimeout = config.Workers.Timeouts.ListenerWriteTimeout,
                    SocketReadPollWaitTimeout = config.Workers.Timeouts.ListenerReadPollWaitTimeout,
                    SocketWritePollWaitTimeout = config.Workers.Timeouts.ListenerWritePollWaitTimeout,
                    PingTimeout = config.Workers.Timeouts.ListenerPingTimeout,
                    PongTimeout = config.Workers.Timeouts.ListenerPongTimeout,
                    MinRetryBackoff = config.Workers.Timeouts.ListenerMinRetryBackoff,
                    MaxRetryBackoff = config.Workers.Timeouts.ListenerMaxRetryBackoff,
                    DeltaRetryBackoff = config.Workers.Timeouts.ListenerDeltaRetryBackoff
                };
                // The Mux fallback takes its socket, ping/pong and retry backoff timeouts from
                // configuration and is initialized here. The SuperMux worker above is returned
                // without an Initialize call.
                worker.Initialize();
                return worker;
            }
        }
    }
}
