/*
 * Assembly-level configurator that loads log4net's XML configuration and then calls
 * LoggerUtil.ReorderAppenders to put a masking appender first on the root logger.
 */
using log4net.Config;
using log4net.Repository;
using System;
using System.Reflection;

namespace AldaNex.Enterprise.Connector.Logging {
    [AttributeUsage(AttributeTargets.Assembly)]
    public class Log4netCustomConfigurator : ConfiguratorAttribute {
        public Log4netCustomConfigurator() : base(0) { }

        public override void Configure(Assembly sourceAssembly, ILoggerRepository targetRepository) {
            XmlConfigurator.Configure();

            LoggerUtil.ReorderAppenders();
        }
    }
}
