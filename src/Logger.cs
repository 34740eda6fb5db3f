/*
 * Wraps log4net behind a small Logger class and a LogManager that hands out one cached Logger per
 * name. The first GetLogger call loads log4net.config from the working directory, and later calls
 * reuse that setup. Requests by type use the type's full name, and a null name or type falls back
 * to the logger named ROOT.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SyncDataloggerTime
{
    public class Logger
    {
        private ILog ILog { get; set; }
        internal Logger(ILog logger)
        {
            ILog = logger;
        }
        public void Info(object message)
        {
            ILog.Info(message);
        }
        public void Debug(object message)
        {
            ILog.Debug(message);
        }
        public void Error(object message)
        {
            ILog.Error(message);
        }
        public void Error(Exception ex)
        {
            // The exception itself is passed along with its message, so log4net can record the
            // stack trace too.
            ILog.Error(ex.Message, ex);
        }
        public void Warn(object message)
        {
            ILog.Warn(message);
        }
        public void Fatal(object message)
        {
            ILog.Fatal(message);
        }
    }

    public class LogManager
    {
        private static IDictionary<string, Logger> logHolder = new Dictionary<string, Logger>();
        private static bool IsConfigured { get; set; }
        public static Logger GetLogger(string logName)
        {
            // The static logger fields in the other classes call this method, so configuration
            // happens when the first of those classes is used.
            if (!IsConfigured)
            {
                var file = new System.IO.FileInfo("log4net.config");
                log4net.Config.XmlConfigurator.Configure(file);
                IsConfigured = true;
            }
            if (logName == null) return GetRootLogger();
            if (!logHolder.ContainsKey(logName))
            {
                logHolder.Add(logName, new Logger(log4net.LogManager.GetLogger(logName)));
            }
            return logHolder[logName];
        }
        public static Logger GetLogger(Type type)
        {
            if (null == type) return GetRootLogger();
            return GetLogger(type.FullName);
        }
        public static Logger GetRootLogger()
        {
            return GetLogger("ROOT");
        }
    }
}
