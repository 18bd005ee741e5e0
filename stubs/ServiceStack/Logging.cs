// Stand-in for ServiceStack v3 ServiceStack.Logging (and its log4net adapter), written from this project's call sites.
using System;
using System.Reflection;

namespace ServiceStack.Logging
{
    public interface ILog
    {
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);
        void Error(object message, Exception exception);
    }

    public interface ILogFactory
    {
        ILog GetLogger(Type type);
    }

    /// <summary>
    /// A logger is taken from the factory set at the time of the call; without a factory, messages
    /// are dropped.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Reading LogFactory gives null until a factory is set in this stub, unlike ServiceStack,
        /// whose getter then returns a NullLogFactory; GetLogger below covers the null by handing
        /// out NullLog, which drops every message.
        /// </summary>
        public static ILogFactory LogFactory { get; set; }

        public static ILog GetLogger(Type type)
        {
            var factory = LogFactory;
            return factory != null ? factory.GetLogger(type) : new NullLog();
        }

        private class NullLog : ILog
        {
            public void Debug(object message, Exception exception) { }
            public void DebugFormat(string format, params object[] args) { }
            public void Info(object message) { }
            public void Info(object message, Exception exception) { }
            public void InfoFormat(string format, params object[] args) { }
            public void Warn(object message, Exception exception) { }
            public void WarnFormat(string format, params object[] args) { }
            public void Error(object message, Exception exception) { }
        }
    }
}

namespace ServiceStack.Logging.Log4Net
{
    public class Log4NetFactory : ILogFactory
    {
        /// <summary>
        /// With configureLog4Net, log4net is configured from the calling program's config file.
        /// </summary>
        public Log4NetFactory(bool configureLog4Net)
        {
            if (configureLog4Net)
            {
                log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetCallingAssembly()));
            }
        }

        public ILog GetLogger(Type type)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(type));
        }

        private class Log4NetLogger : ILog
        {
            private readonly log4net.ILog _log;

            public Log4NetLogger(log4net.ILog log)
            {
                _log = log;
            }

            public void Debug(object message, Exception exception) { _log.Debug(message, exception); }
            public void DebugFormat(string format, params object[] args) { _log.DebugFormat(format, args); }
            public void Info(object message) { _log.Info(message); }
            public void Info(object message, Exception exception) { _log.Info(message, exception); }
            public void InfoFormat(string format, params object[] args) { _log.InfoFormat(format, args); }
            public void Warn(object message, Exception exception) { _log.Warn(message, exception); }
            public void WarnFormat(string format, params object[] args) { _log.WarnFormat(format, args); }
            public void Error(object message, Exception exception) { _log.Error(message, exception); }
        }
    }
}
