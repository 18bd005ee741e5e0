/*
 * Runs the connector behind IADCStarter: Start builds a ForestConnectorController from the token's
 * Configuration and starts it on a thread-pool thread, and Stop stops that same controller, so
 * Stop needs a prior Start.
 */
using AldaNex.Enterprise.Global;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Security;
using log4net;
using System;
using System.Threading;

namespace AldaNex.Enterprise.Connector
{
    public class Starter : MarshalByRefObject, IADCStarter
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Starter));

        private ForestConnectorController _controller;

        public Starter()
        {
            SecurityUtil.SetSupportedSecurityProtocolToSecured();
        }

        public void Stop()
        {
            _controller.Stop();
        }

        public void Start(string token, string appguid)
        {
            // The security protocol is set again here, so each start also runs with it.
            SecurityUtil.SetSupportedSecurityProtocolToSecured();
            _logger.Debug("0");
            _logger.Info("starter starting");
            _logger.Info(EnvironmentInfo.Dump(appguid, Configuration.VersionDetails));
            _controller = new ForestConnectorController(new Configuration(token));
            _logger.Info("starter init --> " + (_controller == null));
            _logger.Debug("1");
            // Startup runs off the caller's thread, so Start returns before the controller has
            // started, and startup errors are only logged below, never rethrown.
            ThreadPool.QueueUserWorkItem(state => {
                try
                {
                    _logger.Debug("2");
                    _logger.Info("_controller starting --> ");
                    _controller.Start();
                    _logger.Debug("3");
                    _logger.Info("_controller started <--> ");
                }
                catch (Exception e)
                {
                    _logger.Error($"Active Directory Connector was unable to start due to error '{e.Message}'", e);
                }
            });
            _logger.Info("out");
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoted object alive rather than letting it expire after
            // idle time.
            return null;
        }
    }
}
