using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;

namespace AldaNex.Enterprise.Connector.Logging {
    public static class LoggerUtil {
        public static void ReorderAppenders() {
            var root = LogManager.GetRepository() as Hierarchy;
            if(root == null || root.Root == null) {
                return;
            }

            IAppender[] appenders = root.Root.Appenders.SyncRoot as IAppender[];

            if(appenders.Length != 0 && !(appenders[0] is SensitiveDataObfuscationAppender)) {
                var maskAppender = new SensitiveDataObfuscationAppender();
                maskAppender.Name = maskAppender.GetType().Name;

                maskAppender.ActivateOptions();
                root.Root.AddAppender(maskAppender);

                appenders = root.Root.Appenders.SyncRoot as IAppender[];
                // AddAppender appends at the end, so each pass removes the appender at index 0 and
                // re-adds it, rotating until the new masking appender reaches index 0; older
                // masking instances met on the way are dropped.
                for(var i = 0; i < appenders.Length; i++) {
                    var current = appenders[0];
                    if (current == maskAppender) {
                        break;
                    } else {
                        root.Root.RemoveAppender(current);

                        if (!(current is SensitiveDataObfuscationAppender)) {
                            root.Root.AddAppender(current);
                        }
                    }
                }

                // Raising ConfigurationChanged tells repository listeners that the appender set
                // changed.
                root.Configured = true;
                root.RaiseConfigurationChanged(EventArgs.Empty);
            }

            ILog logger = LogManager.GetLogger(typeof(LoggerUtil));
            logger.DebugFormat("Reordered {0} appenders successfull.", root.Root.Appenders.Count);
        }
    }
}
