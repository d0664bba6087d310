/*
 * Shows image-based promotion notifications and reacts to their open and close commands. Each
 * shown notification is kept in a list, and its creation time is stored under its id. Both
 * commands receive a string that is looked up against those ids. Opening a notification reports
 * the click with the elapsed time. It then launches the program named by ActionUrl when no listed
 * product process is running. Otherwise it stores the chosen process id in shared settings and
 * brings that process to the front. Finally it closes the notification.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.Core;
using MSAppNS.Settings;
using QuareFen.Logging;
using MSAppNS.InstanceRunner;
using QuareFen.Telemetry;
using Prism.Commands;
using QuareFen.Windows;
using Application = System.Windows.Application;
using OfficeSuite.Settings;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;

#endregion

namespace Quarefen.Notifications
{
    public class CustomPromotionNotificationService : CustomNotificationService
    {
        private readonly IGA4Analytics ga4Analytics;
        private readonly GA4UserFlowData userFlowData;
        /// <summary>
        /// Holds the notifications that have been shown and not yet closed. A lookup by Id takes
        /// the first match.
        /// </summary>
        private IList<CustomPromotionNotification> activeNotifications;

        private ICommand CloseCommand;
        private ICommand OpenCommand;

        // AbstractProductLauncher keeps strings between apps with hardcoded strings
        private IEnumerable<string> productApps;
        private ISharedSettingsRepository sharedSettingsRepository;
        /// <summary>
        /// Keyed by notification id. It is written when a notification is shown and read when it is
        /// opened, and a repeated id overwrites the earlier time.
        /// </summary>
        private readonly Dictionary<string, DateTime> timeOfCreationUtc = new();

        public CustomPromotionNotificationService(IEnumerable<string> productApps, ISharedSettingsRepository settingsRepository, IGA4Analytics ga4Analytics,
            GA4UserFlowData userFlowData, double marginBottom = 16, double marginRight = 20)
            : base(marginBottom, marginRight)
        {
            this.productApps = productApps;
            sharedSettingsRepository = settingsRepository;
            this.ga4Analytics = ga4Analytics;
            this.userFlowData = userFlowData;

            // The same two command instances are handed to every notification created here.
            CloseCommand = new DelegateCommand<string>(CloseNotification);
            OpenCommand = new DelegateCommand<string>(OpenModule);
            activeNotifications = new List<CustomPromotionNotification>();
        }

        public void ShowNotification(string actionUrl, string imagePath, string id)
        {
            CustomPromotionNotification? notification = CreateNotification(actionUrl, imagePath, id);

            // A failed image load yields null, in which case nothing is shown, tracked or
            // reported.
            if (notification != null)
            {
                base.ShowNotification(notification);
                activeNotifications.Add(notification);
                timeOfCreationUtc[id] = DateTime.UtcNow;
                ga4Analytics.TrackPremiumHintShown(userFlowData);
            }
        }

        public void CloseAllActiveNotifications()
        {
            if (activeNotifications.Any())
            {
                // Each notification is closed first and the list is cleared once afterwards,
                // because HideNotification does not remove entries.
                for (int i = 0; i < activeNotifications.Count; i++)
                {
                    HideNotification(activeNotifications[i]);
                }
                
                activeNotifications.Clear();
            }
        }

        private CustomPromotionNotification? CreateNotification(string actionUrl, string imagePath, string id)
        {
            var notification = new CustomPromotionNotification
            {
                OpenCommand = OpenCommand,
                CloseCommand = CloseCommand,
                ActionUrl = actionUrl,
                Id = id
            };

            try
            {
                // Any exception from parsing the path as a Uri or from loading the image discards
                // the notification; the error is only logged.
                notification.ImageSource = new BitmapImage(new Uri(imagePath));
            }
            catch (Exception ex)
            {
                notification = null;
                Log.WriteRelease(nameof(CustomNotificationService), $"Failed to show custom promo notification with exception:{ex}");
            }
            
            return notification;
        }

        private void CloseNotification(string id)
        {
            // An unknown id gives null. HideNotification ignores null, and Remove then finds
            // nothing.
            CustomPromotionNotification? notification = activeNotifications.Where(n => n.Id == id).FirstOrDefault();
            HideNotification(notification);
            activeNotifications.Remove(notification);
        }

        private void OpenModule(string id)
        {
            CustomPromotionNotification? notification = activeNotifications.Where(n => n.Id == id).FirstOrDefault();

            if (notification != null)
            {
                IEnumerable<Process> runningOSProducts = AppActivationChecker.GetRunningOfficeSuiteApps(this.productApps);
                
                // The indexer throws for an id with no stored time. Ids in the active list always
                // have one, because ShowNotification records the time when it adds the
                // notification.
                ga4Analytics.TrackPremiumHintClicked(userFlowData, timeOfCreationUtc[id].SinceUtcNow());

                // When no listed product process is running, the tracking id is saved and
                // ActionUrl plus ".exe" is started. For example, an ActionUrl of "Editor" starts
                // "Editor.exe".
                if (runningOSProducts.Count() == 0)
                {
                    sharedSettingsRepository.ReadWriteAtomic(customPromoNotificationSettings =>
                    {
                        customPromoNotificationSettings.CustomPromoGA4TrackingId = userFlowData.TrackingId.ToString();
                    });

                    // Start default app
                    Runner.OpenModuleFromCustomPromoNotification(notification.ActionUrl + ".exe");
                }
                else
                {
                    // Prefers a non-minimized running process whose name equals ActionUrl.
                    // Otherwise the first running product process is used.
                    Process appToActivate = AppActivationChecker.GetAppToActivate(runningOSProducts, notification.ActionUrl!);

                    // If the FileCommander is running pass to FileCommander so it will load a correct skin.
                    sharedSettingsRepository.ReadWriteAtomic(customPromoNotificationSettings =>
                    {
                        // The target process id and the tracking id are written together in one
                        // atomic settings update.
                        customPromoNotificationSettings.CustomPromoProcessId = appToActivate.Id;
                        customPromoNotificationSettings.CustomPromoGA4TrackingId = userFlowData.TrackingId.ToString();
                    });
                    
                    WindowsUtils.BringMainWindowToFront(appToActivate);
                }

                // The notification is closed after either branch, so one click acts only once.
                CloseNotification(id);
            }
        }
    }
}
