/*
 * Shows a "complete order" purchase notification after a delay once the abandoned-purchase
 * settings change, but only while the abandoned-purchase config is enabled. Start subscribes to
 * those settings if the config is enabled, and also watches config and app-mode changes so it can
 * subscribe or unsubscribe later. While no notification is shown, each settings change restarts a
 * one-shot timer. When the timer elapses, the work moves to the WPF dispatcher, where a
 * subclass-created notification is built, given its commands, shown and tracked. Clicking upgrade
 * brings an already running suite app to the front or launches a new one. Upgrade, close and a
 * switch to premium each hide the notification.
 */
using QuareFen.Logging;
using QuareFen.Modules;
using QuareFen.Windows;

using MSAppNS.AppMode;
using MSAppNS.MSConnect.Upgrade;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;

using Prism.Commands;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace Quarefen.Notifications.PurchaseNotification;

public abstract class PurchaseNotificationServiceBase :
    CustomNotificationService,
    IDisposable
{
    private readonly OfficeSuite.Settings.ISharedSettingsRepository settingsRepository;
    private readonly MSAppNS.TagManager.Providers.PurchaseNotification.IAbandonedPurchaseConfigProvider abandonedPurchaseConfigProvider;
    private readonly MSAppNS.Utils.Analytics.IGA4Analytics ga4Analytics;

    private readonly IEnumerable<string> productNames;
    private readonly IApplicationMode applicationMode;
    private DelegateCommand upgradeCommand;
    private DelegateCommand closeCommand;
    /// <summary>
    /// Set to null when nothing is shown. This null check controls both restarting the timer and
    /// creating a new notification.
    /// </summary>
    private PurchaseNotificationBase activeNotification;
    private System.Timers.Timer notificationTimer;
    private GA4UserFlowData userFlowData;
    /// <summary>
    /// Records when the notification was shown, so a click can report how long it was on screen.
    /// </summary>
    private DateTime timeOfCreationUtc;
    /// <summary>
    /// Not null only while subscribed to cart settings changes.
    /// </summary>
    private IDisposable settingsSubscription;

    /// <summary>
    /// Each subclass supplies the concrete notification control.
    /// </summary>
    protected abstract PurchaseNotificationBase CreatePurchaseNotification();

    public PurchaseNotificationServiceBase(
        OfficeSuite.Settings.ISharedSettingsRepository settingsRepository,
        MSAppNS.TagManager.Providers.PurchaseNotification.IAbandonedPurchaseConfigProvider abandonedPurchaseConfigProvider,
        MSAppNS.Utils.Analytics.IGA4Analytics ga4Analytics,
        MSAppNS.AppMode.IApplicationMode applicationMode,
        IEnumerable<string> productNames,
        int purchaseNotificationDelay,
        double marginBottom = 16,
        double marginRight = 20) : base(marginBottom, marginRight)
    {
        this.settingsRepository = settingsRepository;
        this.abandonedPurchaseConfigProvider = abandonedPurchaseConfigProvider;
        this.ga4Analytics = ga4Analytics;
        this.applicationMode = applicationMode;

        this.productNames = productNames;

        upgradeCommand = new DelegateCommand(Upgrade);
        closeCommand = new DelegateCommand(CloseNotification);

        // The delay is given in seconds, so 30 becomes 30000 ms. With AutoReset false, each Start
        // produces one Elapsed event.
        notificationTimer = new System.Timers.Timer(TimeSpan.FromSeconds(purchaseNotificationDelay).TotalMilliseconds)
        {
            AutoReset = false
        };

        userFlowData = new GA4UserFlowData("Notification complete order", TriggeredBySource.CompleteOrderNotification);

        notificationTimer.Elapsed += NotificationTimer_Elapsed;
    }

    public void Start()
    {
        if (abandonedPurchaseConfigProvider.GetAbandonedPurchaseConfig().IsEnabled)
        {
            settingsSubscription = settingsRepository.SubscribeForNotifications<MSAppNS.MSConnect.Upgrade.IAbandonedPurchaseSettings>(OnCartSettingsChanged);
        }

        // Config changes are watched even when the config starts out disabled, so that enabling it
        // later can add the subscription.
        abandonedPurchaseConfigProvider.Changed += AbandonedPurchaseConfigProvider_Changed;
        applicationMode.ModeChanged += ApplicationMode_ModeChanged;
    }

    public void Dispose()
    {
        settingsSubscription?.Dispose();
        notificationTimer.Stop();
        notificationTimer.Dispose();
    }

    protected override void HideNotification(CustomNotification notification)
    {
        // Stopping the timer keeps a pending countdown from showing a new notification right after
        // this one is hidden.
        notificationTimer.Stop();
        base.HideNotification(notification);
        // Clearing this lets the next settings change start a fresh countdown.
        activeNotification = null;
    }

    private void ApplicationMode_ModeChanged(object sender, ApplicationModeChangedEventArgs e)
    {
        // Only the change from non-premium to premium hides the notification.
        if (!e.OldMode.IsPremium && e.NewMode.IsPremium)
        {
            HideNotification(activeNotification);
        }
    }

    private void Upgrade()
    {
        try
        {
            var cartSettings = settingsRepository.Read<MSAppNS.MSConnect.Upgrade.IAbandonedPurchaseSettings>();
            // SinceUtcNow gives the time that has passed since the notification was shown.
            ga4Analytics.TrackPremiumHintClicked(userFlowData, cartSettings.HasTrial, timeOfCreationUtc.SinceUtcNow());

            var runningApps = AppActivationChecker.GetRunningOfficeSuiteApps(productNames);
            // When no suite app is running, a new module is launched for the cart's process name.
            if (runningApps.Count() == 0)
            {
                LaunchNewApp(cartSettings);
            }
            else
            {
                var appsWithMaxWindow = AppActivationChecker.GetAppsWithMaximizedWindow(runningApps);
                Process appToActivate = null;
                // This prefers a maximized app whose process name matches the cart's. For example,
                // if the cart names "Word" and only Excel is maximized, the match is null and the
                // first running app is used instead.
                if (appsWithMaxWindow.Count > 0)
                {
                    appToActivate = appsWithMaxWindow.FirstOrDefault(app => app.ProcessName == cartSettings.ProcessName);
                }
                if (appToActivate == null)
                {
                    appToActivate = runningApps.First();
                }

                // The tracking id, the id of the activated process and a timestamp are written
                // together in one atomic settings update before the window is brought forward.
                settingsRepository.ReadWriteAtomic<MSAppNS.MSConnect.Upgrade.IPurchaseNotificationSettings>((purchaseNotificationSettings) =>
                {
                    purchaseNotificationSettings.GA4TrackingId = userFlowData.TrackingId.ToString();
                    purchaseNotificationSettings.ActivatedProcessId = appToActivate.Id;
                    purchaseNotificationSettings.Modified = DateTime.UtcNow;
                });

                WindowsUtils.BringMainWindowToFront(appToActivate);
            }
        }
        catch
        {
        }
        finally
        {
            // Any exception above is swallowed, and the notification is hidden whether or not
            // activation succeeded.
            HideNotification(activeNotification);
        }
    }

    private void LaunchNewApp(MSAppNS.MSConnect.Upgrade.IAbandonedPurchaseSettings cartSettings)
    {
        try
        {
            // Only the tracking id is recorded here, because no existing process is being
            // activated.
            settingsRepository.ReadWriteAtomic<MSAppNS.MSConnect.Upgrade.IPurchaseNotificationSettings>((purchaseNotificationSettings) =>
            {
                purchaseNotificationSettings.GA4TrackingId = userFlowData.TrackingId.ToString();
            });

            OfficeSuiteApplications applications = new OfficeSuiteApplications();
            var moduleToOpen = applications.GetModule(cartSettings.ProcessName);
            MSAppNS.InstanceRunner.Runner.OpenMobiOfficeModuleWithAbandonedPurchase(moduleToOpen);
        }
        catch (Exception ex)
        {
            string TAG = nameof(PurchaseNotificationServiceBase);
            Log.WriteRelease(TAG, $"Failed to open package with ex: {ex}");
        }
    }

    private void CloseNotification() 
    {
        HideNotification(activeNotification);
    }

    private void AbandonedPurchaseConfigProvider_Changed(object sender, EventArgs e)
    {
        if (abandonedPurchaseConfigProvider.GetAbandonedPurchaseConfig().IsEnabled)
        {
            // The null check stops a repeated enable event from adding a second subscription.
            if (settingsSubscription == null)
            {
                settingsSubscription = settingsRepository.SubscribeForNotifications<MSAppNS.MSConnect.Upgrade.IAbandonedPurchaseSettings>(OnCartSettingsChanged);
            }
        }
        else
        {
            // Disposing the subscription stops cart changes from restarting the timer until the
            // config is enabled again.
            settingsSubscription?.Dispose();
            settingsSubscription = null;
        }
    }

    private void OnCartSettingsChanged(IEnumerable<string> propertiesChanged)
    {
        if (activeNotification == null)
        {
            // Stop followed by Start restarts the countdown. With a 30 s delay, changes at 0 s and
            // 10 s show the notification at about 40 s.
            notificationTimer.Stop();
            notificationTimer.Start();
        }
    }

    void NotificationTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Elapsed is raised on a pool thread, so creating and showing the notification is posted
        // to the WPF dispatcher.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Both conditions are checked again on the UI thread, because the mode or the active
            // notification may have changed since the timer was started.
            if (applicationMode.CanUpgrade && activeNotification == null)
            {
                timeOfCreationUtc = DateTime.UtcNow;
                activeNotification = CreatePurchaseNotification();
                activeNotification.CloseCommand = closeCommand;
                activeNotification.UpgradeCommand = upgradeCommand;
                ShowNotification(activeNotification);
                var cartSettings = settingsRepository.Read<MSAppNS.MSConnect.Upgrade.IAbandonedPurchaseSettings>();
                ga4Analytics.TrackPremiumHintShown(userFlowData, cartSettings.HasTrial);
            }
        });
    }
}
