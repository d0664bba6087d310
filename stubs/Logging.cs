// Stand-in for the suite's logging libraries (QuareFen.Logging, MSAppNS.Logging, MSAppNS.Utils.Logger):
// the program's log file, written with log4net.
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MSAppNS.Utils.Logger
{
    public static class MSLog
    {
        /// <summary>Sends the log to the program's log file; debug lines only when asked for in release.</summary>
        public static void Setup(bool writeDebugLogsInRelease, bool logTimeMeasurement)
        {
            var appender = new RollingFileAppender
            {
                File = PathConstants.LogFileName,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 5,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = new PatternLayout(logTimeMeasurement ? "%d [%t] %-5p %c (%r ms) - %m%n" : "%d [%t] %-5p %c - %m%n")
            };
            appender.ActivateOptions();

            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(MSLog).Assembly);
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = writeDebugLogsInRelease ? Level.Debug : Level.Info;
            hierarchy.Configured = true;
        }
    }
}

namespace QuareFen.Logging
{
    public static class Log
    {
        public static void WriteRelease(string tag, string message) => LogManager.GetLogger(typeof(Log).Assembly, tag).Info(message);

        public static void WriteRelease(string tag, string message, Exception exception) => LogManager.GetLogger(typeof(Log).Assembly, tag).Info(message, exception);

        public static void WriteDebug(string tag, string message) => LogManager.GetLogger(typeof(Log).Assembly, tag).Debug(message);
    }
}

namespace MSAppNS.Logging
{
    /// <summary>The notifier's <see cref="QuareFen.Core.Contracts.Interfaces.ILogger"/> on the program's log.</summary>
    public sealed class Logger : QuareFen.Core.Contracts.Interfaces.ILogger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logger).Assembly, "Notifier");

        public void LogInfo(string message) => log.Info(message);

        public void LogError(string message) => log.Error(message);

        public void LogError(Exception exception) => log.Error(exception.Message, exception);

        public void LogError(string message, Exception exception) => log.Error(message, exception);
    }
}
