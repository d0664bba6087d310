// Stand-in for the suite's remote configuration (MSAppNS.TagManager): plain, the values come from
// AppConfiguration and never change while the program runs.
using System;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using MSAppNS.TagManager.Providers.Promotions;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.TagManager.Providers.ReceivedFilesNotification;
using QuareFen.Core.Contracts.Interfaces;

namespace MSAppNS.TagManager
{
    public enum NotificationMode
    {
        Firebase,
        Gcm,
        WebPush
    }

    public sealed class TagManagerConfiguration :
        IFireBaseConfig,
        IFileNeverOpenedNotificationConfigProvider,
        IFileNeverSavedNotificationConfigProvider,
        IHabitNotificationConfigProvider,
        IPromotionsVersionConfigProvider,
        IAbandonedPurchaseConfigProvider,
        IReceivedFilesNotificationConfigProvider
    {
        public event EventHandler Changed { add { } remove { } }

        public NotificationMode GetNotificationMode() => AppConfiguration.NotificationMode;

        public ActivationNotificationConfiguration GetFileNeverOpenedNotificationConfig() => AppConfiguration.FileNeverOpenedNotification;

        public ActivationNotificationConfiguration GetFileNeverSavedNotificationConfig() => AppConfiguration.FileNeverSavedNotification;

        public ActivationNotificationConfiguration GetHabitNotificationConfig() => AppConfiguration.HabitNotification;

        public int GetMsConnectPromotionsVersion() => AppConfiguration.PromotionsVersion;

        public AbandonedPurchaseConfiguration GetAbandonedPurchaseConfig() => new(AppConfiguration.AbandonedPurchaseNotificationEnabled);

        public TimeSpan GetReceivedFilesNotificationDismissTime() => AppConfiguration.ReceivedFilesNotificationDismissTime;
    }
}

namespace MSAppNS.TagManager.Providers
{
    public interface IFireBaseConfig
    {
        NotificationMode GetNotificationMode();
    }
}

namespace MSAppNS.TagManager.Providers.ActivationNotifications
{
    public sealed record ActivationNotificationConfiguration(bool IsEnabled, int MaxDisplayCount, TimeSpan InitialDelay, TimeSpan RepeatInterval, TimeSpan AutoDismiss);

    public interface IFileNeverOpenedNotificationConfigProvider : IChangeable
    {
        ActivationNotificationConfiguration GetFileNeverOpenedNotificationConfig();
    }

    public interface IFileNeverSavedNotificationConfigProvider : IChangeable
    {
        ActivationNotificationConfiguration GetFileNeverSavedNotificationConfig();
    }

    public interface IHabitNotificationConfigProvider : IChangeable
    {
        ActivationNotificationConfiguration GetHabitNotificationConfig();
    }
}

namespace MSAppNS.TagManager.Providers.Promotions
{
    public interface IPromotionsVersionConfigProvider : IChangeable
    {
        int GetMsConnectPromotionsVersion();
    }
}

namespace MSAppNS.TagManager.Providers.PurchaseNotification
{
    public sealed record AbandonedPurchaseConfiguration(bool IsEnabled);

    public interface IAbandonedPurchaseConfigProvider : IChangeable
    {
        AbandonedPurchaseConfiguration GetAbandonedPurchaseConfig();
    }
}

namespace MSAppNS.TagManager.Providers.ReceivedFilesNotification
{
    public interface IReceivedFilesNotificationConfigProvider
    {
        TimeSpan GetReceivedFilesNotificationDismissTime();
    }
}
