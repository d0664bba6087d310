/*
 * Builds a Firebase log object backed by a log4net logger that writes to a file rolled by size.
 * Create makes a named logger from the default repository, attaches a new rolling file appender,
 * wraps it in LogImpl and hands it with the telemetry to FirebaseLoggerExtended. Each call builds
 * a new logger and appender.
 */
using Firebase.Cloud.Messaging;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using QuareFen.Telemetry;
using MSAppNS;

namespace QuareFen.Notifications.Firebase
{
    public class FirebaseLoggerFactory
    {
        private const string LogFormat = "%d{dd MMM yyyy  HH:mm:ss} %t %-5p %u - %m%n";
        private const int LogBackupCount = 10;
        private const int MaxLogFileSizeInMBytes = 5;

        private readonly ITelemetry telemetry;

        public FirebaseLoggerFactory(ITelemetry telemetry)
        {
            this.telemetry = telemetry;
        }

        public IFirebaseLog Create()
        {
            return new FirebaseLoggerExtended(CreateFirebaseLog4netLogger(), telemetry);
        }

        private ILog CreateFirebaseLog4netLogger()
        {
            // The cast requires the default repository to be a log4net Hierarchy; any other
            // repository type throws InvalidCastException.
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var firebaseLog = CreateLog4netLogger(hierarchy, "FirebaseLogger");
            var currentFileAppender = CreateAppender(PathConstants.FirebaseListenerLogFileName);

            firebaseLog.AddAppender(currentFileAppender);

            return new LogImpl(firebaseLog);
        }

        private Logger CreateLog4netLogger(Hierarchy hierarchy, string loggerName)
        {
            Logger result = hierarchy.LoggerFactory.CreateLogger(hierarchy, loggerName);
            result.Hierarchy = hierarchy;
            // Configured is set on the shared repository, so it affects every logger in it, not
            // just this one.
            result.Repository.Configured = true;
            result.Level = Level.All;

            return result;
        }

        private RollingFileAppender CreateAppender(string fileName)
        {   
            // Rolls at 5 MB and keeps 10 backups, so the log takes at most about 55 MB;
            // MinimalLock holds the file only during each write.
            var appender = new RollingFileAppender
            {
                RollingStyle = RollingFileAppender.RollingMode.Size,
                File = fileName,
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock(),
                MaximumFileSize = $"{MaxLogFileSizeInMBytes}MB",
                MaxSizeRollBackups = LogBackupCount,
                Layout = new PatternLayout(LogFormat)
            };

            // Must run after all properties are set, because log4net applies them and opens the
            // file only here.
            appender.ActivateOptions();

            return appender;
        }
    }
}
