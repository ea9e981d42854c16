/*
 * Wraps two loggers fetched by name from the custom log4net LogManager: Error messages go to the
 * error logger, while Info, Debug, Warn and Fatal go to the default logger. Each level has a
 * plain-message overload that forwards to a format overload, which passes the message and
 * arguments to the logger's matching Format method.
 */
namespace torrelio.MicroFlow.Util
{
    public class LogHelper
    {
        private torrelio.custom.log4net.ILog _defaultLog;
        private torrelio.custom.log4net.ILog _exceptionLog;
        /// <summary>
        /// Starts true; only the four-argument constructor sets it false.
        /// </summary>
        private bool _standalone = true;

        // Normal client application deployment
        public LogHelper(string defaultLogName, string errorLogName)
        {
            _defaultLog = torrelio.custom.log4net.LogManager.GetLogger(defaultLogName);
            _exceptionLog = torrelio.custom.log4net.LogManager.GetLogger(errorLogName);
        }

        // MicroFlow Server Deployment
        public LogHelper(string defaultLogName, string errorLogName, string owner, string protocol)
        {
            _defaultLog = torrelio.custom.log4net.LogManager.GetLogger(defaultLogName);
            _exceptionLog = torrelio.custom.log4net.LogManager.GetLogger(errorLogName);

            _standalone = false;
        }

        public void Info(string message)
        {
            // Here null binds to the params array itself in normal form, so the format overload
            // gets a null parameters array rather than an array holding one null.
            this.Info(message, null);
        }

        public void Debug(string message)
        {
            this.Debug(message, null);
        }

        public void Warn(string message)
        {
            this.Warn(message, null);
        }

        public void Error(string message)
        {
            this.Error(message, null);
        }

        public void Fatal(string message)
        {
            this.Fatal(message, null);
        }

        public void Info(string message, params object[] parameters)
        {
            _defaultLog.InfoFormat(message, parameters);
        }

        public void Debug(string message, params object[] parameters)
        {
            _defaultLog.DebugFormat(message, parameters);
        }

        public void Warn(string message, params object[] parameters)
        {
            _defaultLog.WarnFormat(message, parameters);
        }

        public void Error(string message, params object[] parameters)
        {
            _exceptionLog.ErrorFormat(message, parameters);
        }

        public void Fatal(string message, params object[] parameters)
        {
            // Fatal messages are written to the default logger, unlike Error.
            _defaultLog.FatalFormat(message, parameters);
        }
    }
}
