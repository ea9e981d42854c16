/*
 * Sends formatted log messages to one of two loggers fetched by name from LogManager: Info, Debug,
 * Warn and Fatal go to the default logger, and Error goes to the error logger. Each
 * single-argument overload forwards to its params overload, and the parameterless constructor
 * assigns neither logger.
 */
using System;
using torrelio.custom.log4net;
using System.Diagnostics;

namespace torrelio.MicroFlow.Logging
{
    public class LogHelper
    {
        private torrelio.custom.log4net.ILog _defaultLog;
        private torrelio.custom.log4net.ILog _exceptionLog;
        /// <summary>
        /// Starts true; only the four-argument constructor sets it to false.
        /// </summary>
        private bool _standalone = true;
        public LogHelper()
        {
            
        }

        public LogHelper(string defaultLogName, string errorLogName)
        {
            _defaultLog =LogManager.GetLogger(defaultLogName);
            _exceptionLog =LogManager.GetLogger(errorLogName);
        }
        public LogHelper(string defaultLogName, string errorLogName,
            string owner, string protocol)
        {
            _defaultLog = LogManager.GetLogger(defaultLogName);
            _exceptionLog = LogManager.GetLogger(errorLogName);
            _standalone = false;
        }

        public void Info(string message)
        {
            // A literal null binds to the params array itself, so the format call gets a null
            // argument array, not an array holding one null.
            Info(message, null);
        }
        public virtual void Debug(string message)
        {
            Debug(message, null);
        }
        public void Warn(string message)
        {
            Warn(message, null);
        }
        public void Error(string message)
        {
           Error(message, null);
        }
        public void Fatal(string message)
        {
            Fatal(message, null);
        }

        public void Info(string message, params Object[] parameters)
        {
           _defaultLog.InfoFormat(message, parameters);
        }
        public virtual void Debug(string message, params Object[] parameters)
        {
            _defaultLog.DebugFormat(message, parameters);
        }
        public void Warn(string message, params Object[] parameters)
        {
            _defaultLog.WarnFormat(message, parameters);
        }
        public void Error(string message, params Object[] parameters)
        {
            // Only Error is routed to the logger named by errorLogName.
            _exceptionLog.ErrorFormat(message, parameters);
        }
        public void Fatal(string message, params Object[] parameters)
        {
            // Fatal messages go to the default logger, not the error logger.
            _defaultLog.FatalFormat(message, parameters);
        }
    }
}
