/*
 * Runs one activation notification type for one product. It reads the shared settings and
 * configuration, asks the evaluator for a decision, and shows, hides or reschedules the window to
 * match. Start subscribes to settings, application mode and configuration changes and runs a first
 * check. Later triggers, including the single-shot check timer, reach Check through ScheduleCheck
 * on the WPF dispatcher. A shared gate decides which caller may hold a visible window, and
 * HideNotification is where the active state is cleared and the gate released. Dispose undoes the
 * subscriptions, stops the timers and hides any window.
 */
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Modules;
using MSAppNS.AppMode;
using MSAppNS.InstanceRunner;
using MSAppNS.Settings;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace Quarefen.Notifications.ActivationNotifications
{
    /// <summary>
    /// Service for presenting the activation notifications. Besides the notification content of the products it also observes the shared
    /// notification signals (opened files, launches, premium state) and decides whether one of the activation notifications is due.
    /// </summary>
    public class ActivationNotificationService : CustomNotificationService, IDisposable
    {
        /// <summary>
        /// The shortest wait before the readiness of the notification is checked again.
        /// </summary>
        private static readonly TimeSpan MinimumCheckInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The longest wait before the readiness of the notification is checked again.
        /// </summary>
        private static readonly TimeSpan MaximumCheckInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Keeps the notification visible "almost forever", when there is no automatic dismissal configured.
        /// </summary>
        private static readonly TimeSpan MaximumAutoDismiss = TimeSpan.FromMilliseconds(int.MaxValue);


        private readonly ActivationNotificationType type;
        private readonly ActivationNotificationEvaluator evaluator;
        /// <summary>
        /// The gate decides which candidate owns the single display; this service enters and exits
        /// with itself as the candidate.
        /// </summary>
        private readonly ActiveNotificationGate gate;
        private readonly ActivationNotificationProduct product;
        private readonly string productIconPath;
        private readonly IChangeable configProvider;
        private readonly Func<ActivationNotificationConfiguration> getConfiguration;
        private readonly ISharedSettingsRepository settingsRepository;
        private readonly IApplicationMode applicationMode;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IGA4Analytics ga4Analytics;
        private readonly IEnumerable<string> productApps;
        /// <summary>
        /// Filled from productApps in the constructor. GetModule picks only modules from this list.
        /// </summary>
        private readonly List<Modules> productModules;
        private readonly ILogger logger;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// only schedules a check on the dispatcher instead of calling Check directly.
        /// </summary>
        private readonly Timer checkTimer;
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the dismiss handler can hide the window
        /// directly.
        /// </summary>
        private readonly DispatcherTimer dismissTimer;
        private readonly ICommand openCommand;
        private readonly ICommand closeCommand;
        private readonly ICommand openSettingsCommand;

        private IDisposable activationSettingsSubscription;
        private IDisposable generalSettingsSubscription;
        /// <summary>
        /// Non-null while this service's window is visible. The command handlers and the dismiss
        /// tick do nothing while it is null.
        /// </summary>
        private ActivationNotification activeNotification;
        /// <summary>
        /// The file which opens when the notification is clicked, null when the product opens empty.
        /// </summary>
        private string activeFilePath;
        /// <summary>
        /// Set first in Dispose so that a check already queued on the dispatcher returns without
        /// work.
        /// </summary>
        private bool isDisposed;

        public ActivationNotificationService(
            ActivationNotificationType type,
            ActivationNotificationEvaluator evaluator,
            ActiveNotificationGate gate,
            ActivationNotificationProduct product,
            string productIconPath,
            IChangeable configProvider,
            Func<ActivationNotificationConfiguration> getConfiguration,
            ISharedSettingsRepository settingsRepository,
            IApplicationMode applicationMode,
            IDateTimeProvider dateTimeProvider,
            IGA4Analytics ga4Analytics,
            IEnumerable<string> productApps,
            ILogger logger) :
            base(marginRight: 28, marginBottom: 44)
        {
            this.type = type;
            this.evaluator = evaluator;
            this.gate = gate;
            this.product = product;
            this.productIconPath = productIconPath;
            this.configProvider = configProvider;
            this.getConfiguration = getConfiguration;
            this.settingsRepository = settingsRepository;
            this.applicationMode = applicationMode;
            this.dateTimeProvider = dateTimeProvider;
            this.ga4Analytics = ga4Analytics;
            this.productApps = productApps;
            this.logger = logger;

            // App names that TryGetModule does not recognise are skipped, so the list can be
            // shorter than productApps or even empty.
            productModules = new List<Modules>();
            var officeSuiteApplications = new OfficeSuiteApplications();
            foreach (var appName in productApps)
            {
                if (officeSuiteApplications.TryGetModule(appName, out var module))
                {
                    productModules.Add(module);
                }
            }

            // With AutoReset false the timer fires once. Check re-arms it with a new interval
            // after each evaluation, or leaves it off.
            checkTimer = new Timer
            {
                AutoReset = false
            };
            checkTimer.Elapsed += CheckTimer_Elapsed;

            dismissTimer = new DispatcherTimer();
            dismissTimer.Tick += DismissTimer_Tick;

            // The commands are created once and reused by every window this service shows.
            openCommand = new DelegateCommand(OpenByUser);
            closeCommand = new DelegateCommand(CloseByUser);
            openSettingsCommand = new DelegateCommand(OpenSettingsByUser);
        }

        public void Start()
        {
            // Both subscriptions receive the synchronization context current on the calling
            // thread, which is null on a thread that has none.
            activationSettingsSubscription = settingsRepository.SubscribeForNotifications<IActivationNotificationSettings>(
                ActivationSettings_PropertiesChanged, SynchronizationContext.Current);
            generalSettingsSubscription = settingsRepository.SubscribeForNotifications<IGeneralOfficeSettings>(
                GeneralOfficeSettings_PropertiesChanged, SynchronizationContext.Current);
            applicationMode.ModeChanged += ApplicationMode_ModeChanged;
            configProvider.Changed += ConfigProvider_Changed;

            // The first evaluation runs directly on the calling thread; later ones come from the
            // subscribed events and the check timer.
            Check();
        }

        public void Dispose()
        {
            isDisposed = true;

            configProvider.Changed -= ConfigProvider_Changed;
            applicationMode.ModeChanged -= ApplicationMode_ModeChanged;
            activationSettingsSubscription?.Dispose();
            generalSettingsSubscription?.Dispose();

            // Stopping and unhooking the timer, together with isDisposed, keeps a late Elapsed
            // from producing a new check.
            checkTimer.Stop();
            checkTimer.Elapsed -= CheckTimer_Elapsed;
            checkTimer.Dispose();

            // Hiding through the override also stops the dismiss timer and releases the gate.
            HideNotification(activeNotification);
            dismissTimer.Tick -= DismissTimer_Tick;
        }

        /// <summary>
        /// Every hide path goes through here: user open or close, auto-dismiss, withdraw, a failed
        /// display and Dispose. Clearing activeNotification and activeFilePath afterwards makes the
        /// command and dismiss handlers no-ops until a new window appears. Exit frees the gate only
        /// when this service holds it.
        /// </summary>
        protected override void HideNotification(CustomNotification notification)
        {
            dismissTimer.Stop();
            base.HideNotification(notification);
            activeNotification = null;
            activeFilePath = null;
            gate.Exit(this);
        }

        private void Check()
        {
            if (isDisposed)
            {
                return;
            }

            try
            {
                // Stops any pending timer so the interval chosen below replaces it rather than
                // adding a second check.
                checkTimer.Stop();

                var config = getConfiguration();
                var utcNow = dateTimeProvider.UtcNow;
                var activationSettings = settingsRepository.Read<IActivationNotificationSettings>();
                var generalSettings = settingsRepository.Read<IGeneralOfficeSettings>();
                var isUserPreferenceOn = generalSettings.ReceiveRemindersAboutUnfinishedFiles;

                // Any running app of this product counts, and the evaluator then postpones a due
                // display.
                var isAppRunning = AppActivationChecker.GetRunningOfficeSuiteApps(productApps).Any();

                var decision = evaluator.Evaluate(
                    type,
                    activationSettings,
                    config,
                    utcNow,
                    isUserPreferenceOn,
                    applicationMode.IsPremium,
                    isAppRunning);

                // Zero means no timer. Stop and Withdraw decisions leave the next check to a
                // settings, mode or configuration event instead of polling.
                var recheckIn = TimeSpan.Zero;
                switch (decision.Action)
                {
                    case ActivationNotificationAction.Withdraw:
                        HideNotification(activeNotification);
                        break;
                    case ActivationNotificationAction.Wait:
                        // Example: due at 12:00 with now at 09:00 gives 3 hours, which the clamp
                        // below cuts to 1 hour. The check at 10:00 then computes the remaining 2
                        // hours.
                        recheckIn = decision.DueUtc - utcNow;
                        break;
                    // Shows only when this service has no window up and the gate is free or
                    // already held by this service. This guarded case must stay ahead of the plain
                    // Show case, which takes every other Show decision.
                    case ActivationNotificationAction.Show when activeNotification == null && gate.TryEnter(this):
                        try
                        {
                            DisplayNotification(config, activationSettings.LastDocumentPath, utcNow);
                            // While the window stays up, it re-evaluates after the repeat
                            // interval, clamped below to at most one hour.
                            recheckIn = config.RepeatInterval;
                        }
                        catch (Exception exception)
                        {
                            // Do not leave the gate blocked, when a notification window could not be presented.
                            logger.LogError(exception);
                            // Clears whatever was set before the failure and releases the gate,
                            // then retries in one minute.
                            HideNotification(activeNotification);
                            recheckIn = ActivationNotificationEvaluator.RecheckInterval;
                        }
                        break;
                    // Show while this window is already up or another candidate holds the gate:
                    // test again in one minute.
                    case ActivationNotificationAction.Show:
                        recheckIn = ActivationNotificationEvaluator.RecheckInterval;
                        break;
                }

                if (recheckIn > TimeSpan.Zero)
                {
                    // Limits the single-shot interval to between one second and one hour. A due
                    // time a few milliseconds away still waits one second.
                    checkTimer.Interval = Math.Clamp(recheckIn.TotalMilliseconds, MinimumCheckInterval.TotalMilliseconds, MaximumCheckInterval.TotalMilliseconds);
                    checkTimer.Start();
                }
            }
            catch (Exception exception)
            {
                // An exception here leaves the timer stopped, so the next check comes only from a
                // subscribed event.
                logger.LogError(exception);
            }
        }

        private void DisplayNotification(ActivationNotificationConfiguration config, string lastDocumentPath, DateTime utcNow)
        {
            // The never-opened notification never carries a file. The other types open the last
            // document when one is recorded; without one, the product opens with no file.
            activeFilePath = type == ActivationNotificationType.FileNeverOpenedNotification || string.IsNullOrEmpty(lastDocumentPath)
                ? null
                : lastDocumentPath;

            // An empty FullPath skips the path splitting in ActivationNotification, leaving the
            // derived file properties at their empty defaults.
            activeNotification = new ActivationNotification
            {
                ProductName = product.Name,
                ProductIcon = new BitmapImage(new Uri("pack://application:,,," + productIconPath)),
                FullPath = activeFilePath ?? string.Empty,
                OpenCommand = openCommand,
                CloseCommand = closeCommand,
                OpenSettingsCommand = openSettingsCommand
            };

            if (type == ActivationNotificationType.FileNeverOpenedNotification)
            {
                activeNotification.Heading = QuareFen.Localization.Resources.SharedStrings.FileNeverOpenedNotificationHeading;
                // Each product supplies its own localized format, whose {0} placeholder receives
                // the product name.
                activeNotification.Message = string.Format(product.FileNeverOpenedMessageFormat(), product.Name);
                activeNotification.ButtonText = QuareFen.Localization.Resources.SharedStrings.FileNeverOpenedNotificationButtonText;
            }
            else if (type == ActivationNotificationType.FileNeverSavedNotification)
            {
                activeNotification.Heading = QuareFen.Localization.Resources.SharedStrings.FileNeverSavedNotificationHeading;
                activeNotification.Message = string.Format(QuareFen.Localization.Resources.SharedStrings.FileNeverSavedNotificationMessage, product.Name);
                activeNotification.ButtonText = QuareFen.Localization.Resources.SharedStrings.FileNeverSavedNotificationButtonText;
            }
            else if (activeFilePath != null)
            {
                // The habit notification chooses its button by whether a file will open: an
                // open-file label here, and an open-app label naming the product in the branch
                // below.
                activeNotification.Heading = QuareFen.Localization.Resources.SharedStrings.HabitNotificationHeading;
                activeNotification.Message = QuareFen.Localization.Resources.SharedStrings.HabitNotificationMessage;
                activeNotification.ButtonText = QuareFen.Localization.Resources.SharedStrings.HabitNotificationOpenFileButtonText;
            }
            else
            {
                activeNotification.Heading = QuareFen.Localization.Resources.SharedStrings.HabitNotificationHeading;
                activeNotification.Message = QuareFen.Localization.Resources.SharedStrings.HabitNotificationMessage;
                activeNotification.ButtonText = string.Format(QuareFen.Localization.Resources.SharedStrings.HabitNotificationOpenAppButtonText, product.Name);
            }

            ShowNotification(activeNotification);
            // The view is tracked while activeFilePath is still set, so the file extension is
            // reported.
            TrackNotification("view");

            // Stores the display time and increments the per-type count in one atomic update. The
            // evaluator uses these values to time the next repeat from the last-shown time and to
            // stop at MaxDisplayCount.
            settingsRepository.ReadWriteAtomic<IActivationNotificationSettings>(settings =>
            {
                if (type == ActivationNotificationType.FileNeverOpenedNotification)
                {
                    settings.FileNeverOpenedLastShownUtc = utcNow;
                    settings.FileNeverOpenedShownCount++;
                }
                else if (type == ActivationNotificationType.FileNeverSavedNotification)
                {
                    settings.FileNeverSavedLastShownUtc = utcNow;
                    settings.FileNeverSavedShownCount++;
                }
                else
                {
                    settings.HabitLastShownUtc = utcNow;
                    settings.HabitShownCount++;
                }
            });

            // DispatcherTimer rejects intervals above Int32.MaxValue milliseconds, so longer
            // auto-dismiss values are capped to that, roughly 24.8 days.
            dismissTimer.Interval = config.AutoDismiss < MaximumAutoDismiss
                ? config.AutoDismiss
                : MaximumAutoDismiss;
            dismissTimer.Start();
        }

        private void OpenByUser()
        {
            if (activeNotification == null)
            {
                return;
            }

            // The path is copied first because HideNotification clears activeFilePath. Tracking
            // runs before hiding for the same reason.
            var filePath = activeFilePath;
            TrackNotification("open");
            HideNotification(activeNotification);

            try
            {
                if (filePath == null)
                {
                    // With no file, the product opens in the last used module when it belongs to
                    // this product, otherwise in the first product module.
                    MSAppNS.InstanceRunner.Runner.OpenModule(GetModule(null));
                }
                else
                {
                    MSAppNS.InstanceRunner.Runner.OpenLocalFile(filePath, GetModule(filePath));
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception);
            }
        }

        private void CloseByUser()
        {
            if (activeNotification == null)
            {
                return;
            }

            TrackNotification("close");
            HideNotification(activeNotification);
        }

        /// <summary>
        /// Opens the settings in the product module without hiding the notification, so the window
        /// and its dismiss timer keep running.
        /// </summary>
        private void OpenSettingsByUser()
        {
            if (activeNotification == null)
            {
                return;
            }

            TrackNotification("settings");
            try
            {
                MSAppNS.InstanceRunner.Runner.OpenFileMenuSettings(GetModule(activeFilePath));
            }
            catch (Exception exception)
            {
                logger.LogError(exception);
            }
        }

        /// <summary>
        /// The product suitable for the file, or the product used last.
        /// </summary>
        private Modules GetModule(string filePath)
        {
            // Starts from the first product module, the fallback when nothing better matches. For
            // an empty productModules this is the default value of Modules.
            Modules module = productModules.FirstOrDefault();

            if (filePath == null)
            {
                // Without a file, the last used module is taken only when it is a known app name
                // and belongs to this product.
                var lastUsedModule = settingsRepository.Read<IApplicationUsageSettings>().LastUsedModule;
                if (!string.IsNullOrEmpty(lastUsedModule) &&
                    new OfficeSuiteApplications().TryGetModule(lastUsedModule, out var lastModule) &&
                    productModules.Contains(lastModule))
                {
                    module = lastModule;
                }
            }
            else
            {
                var extension = Path.GetExtension(filePath);
                // With a file, the module comes from the extension, but only when the extension is
                // supported and its module belongs to this product; otherwise the fallback stays.
                if (ApplcationsExtensions.OfficeSuiteApplications.IsSupportedExtension(extension))
                {
                    var moduleByExtension = ApplcationsExtensions.OfficeSuiteApplications.GetMobiProductByExtension(extension);
                    if (productModules.Contains(moduleByExtension))
                    {
                        module = moduleByExtension;
                    }
                }
            }

            return module;
        }

        private void DismissTimer_Tick(object sender, EventArgs e)
        {
            // A user action may already have hidden the window before a queued tick runs, and then
            // the tick does nothing.
            if (activeNotification == null)
            {
                return;
            }

            TrackNotification("dismiss");
            HideNotification(activeNotification);
        }

        private void TrackNotification(string action)
        {
            // The extension is reported with its leading dot, or as empty when no file is
            // attached.
            var extension = activeFilePath == null
                ? string.Empty
                : Path.GetExtension(activeFilePath);

            // Sends the type name and the action, one of "view", "open", "close", "settings" or
            // "dismiss". The third argument is always empty here.
            ga4Analytics.TrackNotification(type.ToString(), action, string.Empty, extension);
        }

        private void ScheduleCheck()
        {
            // BeginInvoke queues Check on the UI dispatcher and returns at once. When
            // Application.Current is null, no check runs.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(Check);
        }

        private void ActivationSettings_PropertiesChanged(IEnumerable<string> propertyNames)
        {
            ScheduleCheck();
        }

        private void GeneralOfficeSettings_PropertiesChanged(IEnumerable<string> propertyNames)
        {
            // Only a change of the reminder preference triggers a check; other general settings
            // are ignored.
            if (propertyNames.Any(p => p == nameof(IGeneralOfficeSettings.ReceiveRemindersAboutUnfinishedFiles)))
            {
                ScheduleCheck();
            }
        }

        private void ApplicationMode_ModeChanged(object sender, ApplicationModeChangedEventArgs e)
        {
            ScheduleCheck();
        }

        private void ConfigProvider_Changed(object sender, EventArgs e)
        {
            ScheduleCheck();
        }

        private void CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ScheduleCheck();
        }
    }
}
