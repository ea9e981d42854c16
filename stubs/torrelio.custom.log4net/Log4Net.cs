// Stand-in for torrelio.custom.log4net, the maker's renamed build of log4net, which no registry
// serves: only the members that MicroFlow calls, handed on to the log4net package.
using System.IO;

namespace torrelio.custom.log4net
{
    public interface ILog
    {
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
        void FatalFormat(string format, params object[] args);
    }

    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            // Loggers come from the repository of this stub's own assembly, while log4net's
            // GetLogger(string) uses the calling assembly's repository. Configure below uses the
            // same assembly, so the loggers and their configuration meet in one repository whoever
            // calls them.
            return new Log(global::log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name));
        }

        private class Log : ILog
        {
            private readonly global::log4net.ILog _log;

            public Log(global::log4net.ILog log) { _log = log; }

            public void DebugFormat(string format, params object[] args) { _log.DebugFormat(format, args); }
            public void InfoFormat(string format, params object[] args) { _log.InfoFormat(format, args); }
            public void WarnFormat(string format, params object[] args) { _log.WarnFormat(format, args); }
            public void ErrorFormat(string format, params object[] args) { _log.ErrorFormat(format, args); }
            public void FatalFormat(string format, params object[] args) { _log.FatalFormat(format, args); }
        }
    }
}

namespace torrelio.custom.log4net.Config
{
    public static class XmlConfigurator
    {
        public static void Configure(FileInfo configFile)
        {
            global::log4net.Config.XmlConfigurator.Configure(
                global::log4net.LogManager.GetRepository(typeof(XmlConfigurator).Assembly), configFile);
        }
    }
}

// The type names that LoggerConfig writes into torrelio.custom.logger.xml.
namespace torrelio.custom.log4net.Appender
{
    public class RollingFileAppender : global::log4net.Appender.RollingFileAppender { }

    public class FileAppender : global::log4net.Appender.FileAppender
    {
        public new class MinimalLock : global::log4net.Appender.FileAppender.MinimalLock { }
    }
}

namespace torrelio.custom.log4net.Filter
{
    public class LevelRangeFilter : global::log4net.Filter.LevelRangeFilter { }
}

namespace torrelio.custom.log4net.Layout
{
    public class PatternLayout : global::log4net.Layout.PatternLayout { }
}
