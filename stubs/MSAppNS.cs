// Stand-in for the suite's application library (MSAppNS, QuareFen.Configuration.Installer): the program's
// configuration, paths and version, and the installers' data.
using System;
using System.IO;
using System.Reflection;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using QuareFen.Logging;

namespace QuareFen.Configuration.Installer
{
    /// <summary>Where the suite's installers keep their data.</summary>
    public interface IInstallDataRegistries
    {
    }
}

namespace MSAppNS
{
    public static class AppConfiguration
    {
        public static bool WriteDebugLogsInRelease => false;

        public static bool LogTimeMeasurement => false;

        public static bool CustomNotificationsEnabled => true;

        public static int PromotionsRetryIntervalInMinutes => 30;

        public static (string ApiKey, string AppID, string ProjectID) FirebaseWebAppConfig => ("notifier-web-api-key", "notifier-web-app", "quarefen-notifier");

        public static string GcmSenderId => "gcm-sender";

        public static string WebPushSenderId => "web-push-sender";

        public static string FirebaseSenderId => "firebase-sender";

        // The values of the remote configuration (Tag Manager).
        public static NotificationMode NotificationMode => NotificationMode.Firebase;

        public static ActivationNotificationConfiguration FileNeverOpenedNotification { get; } = new(true, 3, TimeSpan.FromDays(1), TimeSpan.FromDays(3), TimeSpan.FromMinutes(1));

        public static ActivationNotificationConfiguration FileNeverSavedNotification { get; } = new(true, 3, TimeSpan.FromDays(1), TimeSpan.FromDays(3), TimeSpan.FromMinutes(1));

        public static ActivationNotificationConfiguration HabitNotification { get; } = new(true, 5, TimeSpan.FromDays(7), TimeSpan.FromDays(7), TimeSpan.FromMinutes(1));

        public static bool AbandonedPurchaseNotificationEnabled => true;

        public static TimeSpan ReceivedFilesNotificationDismissTime => TimeSpan.FromSeconds(15);

        public static int PromotionsVersion { get; set; } = 1;

        /// <summary>The XML file the promotions service serves its promotions from.</summary>
        public static string ServedPromotionsFile { get; set; } = Path.Combine(PathConstants.AppDataDirectory, "ServedPromotions.xml");

        public static void PrintConfigurationInLog()
        {
            Log.WriteRelease(nameof(AppConfiguration), $"Custom notifications: {CustomNotificationsEnabled}, notification mode: {NotificationMode}, " +
                $"promotions version: {PromotionsVersion}, served promotions: {ServedPromotionsFile}, data: {PathConstants.AppDataDirectory}");
        }
    }

    public static class PathConstants
    {
        public static string AppDataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarefen", "Notifier");

        public static string SharedSettingsDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarefen", "Settings");

        public static string LogFileName { get; } = Path.Combine(AppDataDirectory, "Logs", "Notifier.log");

        public static string FirebaseListenerLogFileName { get; } = Path.Combine(AppDataDirectory, "Logs", "FirebaseListener.log");

        public static string GcmDbFile { get; } = Path.Combine(AppDataDirectory, "gcm.db");

        public static string PromotionsDirectory { get; } = Path.Combine(AppDataDirectory, "Promotions");

        public static string PromotionsFileName { get; } = Path.Combine(PromotionsDirectory, "Promotions.xml");

        public static string PromotionsDownloadTimeFile { get; } = Path.Combine(PromotionsDirectory, "LastDownload.txt");

        public static string ToastImageLocalDirectory { get; } = Path.Combine(PromotionsDirectory, "Images");
    }

    public static class ApplicationUtils
    {
        public static Version GetCurrentApplicationVersion() => Assembly.GetEntryAssembly().GetName().Version;
    }
}
