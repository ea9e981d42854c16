/*
 * Builds log4net configuration in code. Each Register method assembles a fresh LoggerConfig of
 * logger/appender pairs, one normal and one "Error" pair per name. It serializes that config to an
 * XML file with namespaces stripped and loads the file into the custom log4net configurator.
 * RegisterLogsByOwners covers the engine and each configured owner, RegisterLogAgent covers the
 * agent, and RegisterLogWebService covers a web host whose XML goes under App_Data. GetLog hands
 * out cached LogHelper objects that write to a logger name and its "Error" counterpart, the same
 * names these methods register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using torrelio.MicroFlow.Logging;
using LogHelper = torrelio.MicroFlow.Logging.LogHelper;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Util;


namespace torrelio.MicroFlow.Core.Manager
{
    public static class LogManager
    {
        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so escaped characters such as %20 are decoded before the
                // directory part is taken.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Cache of LogHelper objects keyed by logger name, filled on demand by GetLog.
        /// </summary>
        private static Lazy<Dictionary<string, LogHelper>> _registredLogs = 
            new Lazy<Dictionary<string, LogHelper>>(() => new Dictionary<string, LogHelper>());

        public static void RegisterLogsByOwners(MicroFlowConfig config)
        {
            // The XML sits next to this assembly and is overwritten on every call with only the
            // loggers built here.
            var log4NetFilePath = Path.Combine(AssemblyDirectory, "torrelio.custom.logger.xml");
            // Logs go to a Log folder beside the folder that holds this assembly. An assembly in
            // C:\app\bin logs to C:\app\Log.
            var logPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), @"Log");
            var loggerConfig = new LoggerConfig();

            AddLogToConfig("engine", Path.Combine(logPath, "log.txt"), loggerConfig, config.LogLevel);
            AddLogToConfig("engineError", Path.Combine(logPath, "logerror.txt"), loggerConfig, config.LogLevel);

            // Each owner gets its own subfolder and logger names built from Name plus Id. Owner
            // "Sales" with Id 3 logs through "Sales3" and "Sales3Error" into Log\Sales, using its
            // own level and MaxNumerOfLogFiles.
            foreach (var owner in config.Owners)
            {
                AddLogToConfig(owner.Name + owner.Id, Path.Combine(logPath, owner.Name, "log.txt"), loggerConfig, owner.LogLevel, owner.MaxNumerOfLogFiles);
                AddLogToConfig(owner.Name + owner.Id + "Error", Path.Combine(logPath, owner.Name, "logerror.txt"), loggerConfig, owner.LogLevel, owner.MaxNumerOfLogFiles);
            }

            // Namespace declarations are removed after serialization, so the written XML has plain
            // element names.
            var content = XmlHelper.XmlSerialize<LoggerConfig>(loggerConfig, false, false);
            content = XmlHelper.RemoveAllNamespaces(content);
            File.WriteAllText(log4NetFilePath, content);

            torrelio.custom.log4net.Config.XmlConfigurator.Configure(new FileInfo(log4NetFilePath));
        }

        public static void RegisterLogAgent(string logLevel, List<string> logNames = null)
        {
            var log4NetFilePath = Path.Combine(AssemblyDirectory, "torrelio.custom.logger.xml");
            var logPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), @"Log");
            var loggerConfig = new LoggerConfig();

            AddLogToConfig("agent", Path.Combine(logPath, "log.txt"), loggerConfig, logLevel);
            AddLogToConfig("agentError", Path.Combine(logPath, "logerror.txt"), loggerConfig, logLevel);

            // Extra names are optional; with null, only the agent pair is configured. Each extra
            // name uses the agent's log level and the default of 100 rolled files.
            if (logNames != null)
            {
                foreach (var logName in logNames)
                {
                    AddLogToConfig(logName, Path.Combine(logPath, logName, "log.txt"), loggerConfig, logLevel);
                    AddLogToConfig(logName + "Error", Path.Combine(logPath, logName, "logerror.txt"), loggerConfig, logLevel);
                }
            }

            var content = XmlHelper.XmlSerialize<LoggerConfig>(loggerConfig, false, false);
            content = XmlHelper.RemoveAllNamespaces(content);
            File.WriteAllText(log4NetFilePath, content);

            torrelio.custom.log4net.Config.XmlConfigurator.Configure(new FileInfo(log4NetFilePath));
        }

        public static void RegisterLogWebService(string logLevel, List<string> logNames = null)
        {
            // The settings file goes in an App_Data folder beside the assembly folder, created if
            // it is missing. Log files go under the application base directory rather than the
            // parent folder used by the other two methods.
            var appDataPath = Path.Combine(Path.GetDirectoryName(AssemblyDirectory), "App_Data");

            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);

            var log4NetFilePath = Path.Combine(appDataPath, "torrelio.custom.logger.xml");
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Log");
            var loggerConfig = new LoggerConfig();

            AddLogToConfig("webservice", Path.Combine(logPath, "log.txt"), loggerConfig, logLevel);
            AddLogToConfig("webserviceError", Path.Combine(logPath, "logerror.txt"), loggerConfig, logLevel);

            if (logNames != null)
            {
                foreach (var logName in logNames)
                {
                    AddLogToConfig(logName, Path.Combine(logPath, logName, "log.txt"), loggerConfig, logLevel);
                    AddLogToConfig(logName + "Error", Path.Combine(logPath, logName, "logerror.txt"), loggerConfig, logLevel);
                }
            }

            var content = XmlHelper.XmlSerialize<LoggerConfig>(loggerConfig, false, false);
            content = XmlHelper.RemoveAllNamespaces(content);
            File.WriteAllText(log4NetFilePath, content);

            torrelio.custom.log4net.Config.XmlConfigurator.Configure(new FileInfo(log4NetFilePath));
        }

        /// <summary>
        /// Adds one logger and its file appender, linked by name: logger "engine" references
        /// appender "engineAppender". maxSizeRollBackups sets how many rolled files are kept,
        /// default "100". A null or empty level leaves the filter's LevelMin untouched.
        /// </summary>
        private static void AddLogToConfig(string loggerName, string logPath, LoggerConfig loggerConfig, string logMinLevel, string maxSizeRollBackups = "100")
        {
            var log = new Logger();
            log.Name = loggerName;
            log.Appenderref.Ref = log.Name + @"Appender";

            var newFileAppender = new Appender();
            newFileAppender.Name = log.Appenderref.Ref;

            newFileAppender.File.Value = logPath;
            newFileAppender.MaxSizeRollBackups.Value = maxSizeRollBackups;

            if(!string.IsNullOrEmpty(logMinLevel))
                newFileAppender.Filter.LevelMin.Value = logMinLevel;

            loggerConfig.Logger.Add(log);
            loggerConfig.Appender.Add(newFileAppender);
        }

        /// <summary>
        /// Returns one shared LogHelper per name. It is created on first request with the name and
        /// the name plus "Error", the pair the Register methods define.
        /// </summary>
        public static LogHelper GetLog(string name)
        {
            if (!_registredLogs.Value.ContainsKey(name))
            {
                var logger = new LogHelper(name, name + "Error");
                _registredLogs.Value.Add(name, logger);
            }

            return _registredLogs.Value[name];
        }
    }
}
