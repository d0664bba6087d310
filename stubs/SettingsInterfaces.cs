// Stand-in for the suite's settings interfaces (MSAppNS.Settings, MSAppNS.MSConnect.Upgrade,
// QuareFen.Configuration.LocalStorageSettings, MSAppNS.Localization): the values the suite's apps and the
// notifier share through OfficeSuite.Settings.
using System;
using System.ComponentModel;

namespace MSAppNS.Settings
{
    /// <summary>The activation signals the suite's apps write, and what the notifier has shown.</summary>
    public interface IActivationNotificationSettings
    {
        DateTime TrackingStartedUtc { get; set; }
        bool HadPriorHistory { get; set; }
        DateTime LastAppLaunchedUtc { get; set; }
        DateTime LastAppClosedUtc { get; set; }
        DateTime LastFileOpenedUtc { get; set; }
        DateTime LastFileSavedUtc { get; set; }
        string LastDocumentPath { get; set; }
        DateTime FileNeverOpenedLastShownUtc { get; set; }
        int FileNeverOpenedShownCount { get; set; }
        DateTime FileNeverSavedLastShownUtc { get; set; }
        int FileNeverSavedShownCount { get; set; }
        DateTime HabitLastShownUtc { get; set; }
        int HabitShownCount { get; set; }
    }

    public interface IGeneralOfficeSettings
    {
        [DefaultValue(true)]
        bool ReceiveNotificationForDownloadedFiles { get; set; }

        [DefaultValue(true)]
        bool ReceiveRemindersAboutUnfinishedFiles { get; set; }
    }

    public interface IApplicationUsageSettings
    {
        string LastUsedModule { get; set; }
    }

    public enum ActivationProcessType
    {
        TaskbarIcon,
        Notification
    }

    /// <summary>Tells the app that the notifier brought to the front why it was activated.</summary>
    public interface IActivationProcessSettings
    {
        ActivationProcessType ActivationType { get; set; }
        int ActivatedProcessId { get; set; }
    }

    public interface ISubscriptionNotificationSettings
    {
        long SubscriptionId { get; set; }
    }
}

namespace MSAppNS.MSConnect.Upgrade
{
    /// <summary>The purchase a user started and left, written by the suite's apps.</summary>
    public interface IAbandonedPurchaseSettings
    {
        string ProcessName { get; set; }
        bool HasTrial { get; set; }
    }

    public interface IPurchaseNotificationSettings
    {
        string GA4TrackingId { get; set; }
        int ActivatedProcessId { get; set; }
        DateTime Modified { get; set; }
    }
}

namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface ICustomPromoNotificationSettings
    {
        string CustomPromoGA4TrackingId { get; set; }
        int CustomPromoProcessId { get; set; }
    }
}

namespace MSAppNS.Localization
{
    public interface IUILanguageDetails
    {
        string LangCode { get; set; }
    }
}
