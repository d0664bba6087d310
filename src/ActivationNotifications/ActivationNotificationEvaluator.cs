/*
 * Turns the stored activation signals, the remote configuration and the current state into one
 * decision for a single notification type. It first picks the last-shown time and count for the
 * type. A fixed sequence of checks then returns at the first match, so earlier checks win: the
 * switch and the user preference withdraw, while missing or prior usage history, exhausted counts
 * and fulfilled goals stop. Only when no check applies is the due time computed and compared with
 * the clock and with whether the product is running.
 */
using System;
using System.Linq;
using MSAppNS.Settings;
using MSAppNS.TagManager.Providers.ActivationNotifications;

namespace Quarefen.Notifications.ActivationNotifications
{
    /// <summary>
    /// Decides whether an activation notification is shown, based on the activation signals and the
    /// notification settings.
    /// </summary>
    public sealed class ActivationNotificationEvaluator
    {
        /// <summary>
        /// How soon the availability of an already running product is tested again.
        /// </summary>
        public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);

        public ActivationNotificationDecision Evaluate(
            ActivationNotificationType type,
            IActivationNotificationSettings activationSettings,
            ActivationNotificationConfiguration config,
            DateTime utcNow,
            bool isUserPreferenceOn,
            bool isPremium,
            bool isAppRunning)
        {
            // Any type other than the two file types, HabitNotification included, reads the habit
            // counters.
            var lastShownUtc = type switch
            {
                ActivationNotificationType.FileNeverOpenedNotification => activationSettings.FileNeverOpenedLastShownUtc,
                ActivationNotificationType.FileNeverSavedNotification => activationSettings.FileNeverSavedLastShownUtc,
                _ => activationSettings.HabitLastShownUtc
            };
            var shownCount = type switch
            {
                ActivationNotificationType.FileNeverOpenedNotification => activationSettings.FileNeverOpenedShownCount,
                ActivationNotificationType.FileNeverSavedNotification => activationSettings.FileNeverSavedShownCount,
                _ => activationSettings.HabitShownCount
            };
            // The habit notification skips the tracking, prior-history and premium checks below.
            // It depends only on its count, the launch times and the general activity.
            var usesSignals = type != ActivationNotificationType.HabitNotification;
            // The first notification is timed from the later of the last closing and the last launching of the product.
            var activityUtc = activationSettings.LastAppClosedUtc > activationSettings.LastAppLaunchedUtc
                ? activationSettings.LastAppClosedUtc
                : activationSettings.LastAppLaunchedUtc;

            if (!config.IsEnabled)
            {
                return ActivationNotificationDecision.Withdraw("switched off in Tag Manager");
            }

            if (!isUserPreferenceOn)
            {
                return ActivationNotificationDecision.Withdraw("turned off in the settings");
            }

            if (usesSignals && activationSettings.TrackingStartedUtc == default)
            {
                return ActivationNotificationDecision.Stop("the product was not launched since the signals are tracked");
            }

            if (usesSignals && activationSettings.HadPriorHistory)
            {
                return ActivationNotificationDecision.Stop("the product was used before the signals were tracked");
            }

            if (usesSignals && isPremium)
            {
                return ActivationNotificationDecision.Withdraw("premium user");
            }

            // Example: with MaxDisplayCount 3, a shownCount of 3 stops the notification. A
            // MaxDisplayCount of 0 stops it before its first display.
            if (shownCount >= config.MaxDisplayCount)
            {
                return ActivationNotificationDecision.Stop($"shown {shownCount} of {config.MaxDisplayCount} times");
            }

            // A recorded save ends the never-opened notification just as a recorded open does.
            if (type == ActivationNotificationType.FileNeverOpenedNotification &&
                (activationSettings.LastFileOpenedUtc != default || activationSettings.LastFileSavedUtc != default))
            {
                return ActivationNotificationDecision.Stop("a file was opened or saved");
            }

            if (type == ActivationNotificationType.FileNeverSavedNotification &&
                activationSettings.LastFileSavedUtc != default)
            {
                return ActivationNotificationDecision.Stop("a file was saved");
            }

            if (type == ActivationNotificationType.FileNeverSavedNotification &&
                string.IsNullOrEmpty(activationSettings.LastDocumentPath))
            {
                return ActivationNotificationDecision.Stop("no file was opened yet");
            }

            // A habit reminder is repeated only while the product has not been launched since its
            // last display. The shownCount > 0 test keeps launches before the first display from
            // blocking it.
            if (type == ActivationNotificationType.HabitNotification && shownCount > 0 &&
                activationSettings.LastAppLaunchedUtc > lastShownUtc)
            {
                return ActivationNotificationDecision.Stop("the product was launched after the last notification");
            }

            if (activityUtc == default)
            {
                return ActivationNotificationDecision.Stop("the product was never used");
            }

            // Example: with activity at 10:00, an InitialDelay of 2 hours and no earlier display,
            // the due time is 12:00. After one display at 12:00 with a RepeatInterval of 1 day,
            // the next due time is 12:00 the following day.
            var dueUtc = shownCount == 0
                ? activityUtc + config.InitialDelay
                : lastShownUtc + config.RepeatInterval;

            if (dueUtc > utcNow)
            {
                return ActivationNotificationDecision.Wait(dueUtc, $"due at {dueUtc:u}");
            }

            // A due notification is held back while any product app runs, and it is tested again
            // one RecheckInterval, one minute, from now.
            if (isAppRunning)
            {
                return ActivationNotificationDecision.Wait(utcNow + RecheckInterval, $"due at {dueUtc:u}, but the product is running");
            }

            return ActivationNotificationDecision.Show($"due at {dueUtc:u}, display {shownCount + 1} of {config.MaxDisplayCount}");
        }
    }
}
