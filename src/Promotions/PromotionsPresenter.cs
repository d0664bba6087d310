/*
 * Shows stored promotions and schedules a later pass for those that become active in the future.
 * PresentPromotions reads all promotions from the XML store and keeps those the visibility filter
 * allows. Custom ones go through a lazily created CustomPromotionNotificationService and the rest
 * become toasts; the IsPresented flags are written back when anything was selected. A one-shot
 * timer is then armed for the earliest future promotion, and it marshals back to the WPF
 * dispatcher to call PresentPromotions again. Separately, a switch to a non-free application mode
 * closes any open custom promotion notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Timers;
using System.Windows;
using QuareFen.Logging;
using QuareFen.Wpf.Utils;
using OfficeSuite.Settings;
using Timer = System.Timers.Timer;
using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.Promotions;
using MSAppNS.Utils.Analytics;
using Sentry;

namespace Quarefen.Notifications.Promotions
{
    internal class PromotionsPresenter
    {
        private static readonly string TAG = nameof(PromotionsPresenter);
        /// <summary>
        /// A promotion whose notification title equals this value is shown as a custom notification
        /// instead of a toast.
        /// </summary>
        private const string CustomPromotionNotificationTitleIdentifier = "custom";

        private readonly MSAppNS.Utils.Analytics.IGA4Analytics ga4Analytics;

        private Notifications.PromotionNotificationFactory _notificationFactory;
        /// <summary>
        /// Holds the current one-shot timer; StartTimer disposes the previous one before replacing
        /// it.
        /// </summary>
        private Timer _presenterTimer;
        private PromotionsXmlSerializer _promotionsSerializer;
        private IApplicationMode applicationMode;
        private IEnumerable<string> productApps;
        private ISharedSettingsRepository sharedSettingsRepository;
        /// <summary>
        /// Created when the first custom promotion is displayed and kept afterwards; until then it
        /// is null, which the mode-change handler allows for.
        /// </summary>
        private CustomPromotionNotificationService customPromoNotificationService;

        public PromotionsPresenter(
            Notifications.PromotionNotificationFactory notificationFactory,
            PromotionsXmlSerializer promotionsSerializer,
            IEnumerable<string> productApps,
            ISharedSettingsRepository sharedSettingsRepository,
            IGA4Analytics ga4Analytics,
            IApplicationMode applicationMode)
        {
            this.productApps = productApps;
            this.sharedSettingsRepository = sharedSettingsRepository;
            this.ga4Analytics = ga4Analytics;

            _notificationFactory = notificationFactory ?? throw new ArgumentNullException(nameof(notificationFactory));
            _promotionsSerializer = promotionsSerializer ?? throw new ArgumentNullException(nameof(promotionsSerializer));

            this.applicationMode = applicationMode;
            this.applicationMode.ModeChanged += ApplicationMode_ModeChanged;
        }

        private void ApplicationMode_ModeChanged(object sender, ApplicationModeChangedEventArgs e)
        {
            // The close is queued on the application's dispatcher with BeginInvoke, so it runs
            // later on the UI thread rather than inside the event call.
            var dispatcher = Application.Current.Dispatcher;

            dispatcher.BeginInvoke(() => CloseCustomPromotionsIfNeeded(e));
        }

        private void CloseCustomPromotionsIfNeeded(ApplicationModeChangedEventArgs e)
        {
            // Custom promotions are closed only when the new mode is not free; a switch to a free
            // mode leaves them open.
            if (!e.NewMode.IsFree)
            {
                customPromoNotificationService?.CloseAllActiveNotifications();
            }
        }

        internal void PresentPromotions()
        {
            // Disposing the pending timer first keeps an earlier schedule from firing after this
            // pass has set its own.
            StopTimer();

            var promotions = GetPromotions();

            ToastPromotionVisibilityFilter filter = new ToastPromotionVisibilityFilter();

            var currentVersion = ApplicationUtils.GetCurrentApplicationVersion();
            // Each promotion is checked against the current version, the one-off edition and the
            // premium state.
            var toastPromotions = promotions.Where(promo => filter.Filter(promo, currentVersion, applicationMode.OneOffEdition, applicationMode.IsPremium)).ToList();

            DisplayPromotions(toastPromotions);

            // The full list that was read is passed, so stored entries matched by Id receive the
            // flags set during display.
            if (toastPromotions.Count > 0)
            {
                SerializePresentedPromotions(promotions);
            }

            // Only unpresented promotions whose start is still ahead are scheduled; already active
            // ones the filter rejected are not.
            var promotionsForLaterDisplay = promotions.Where(promo => IsPromotionForLaterDisplay(promo)).ToList();

            StartTimerForLaterDisplay(promotionsForLaterDisplay);
        }

        private void DisplayPromotions(IEnumerable<Promotion> promotions)
        {
            if (promotions is null || !promotions.Any())
            {
                return;
            }


            // Each promotion has its own try block, so a failure is logged and the loop moves on
            // to the next.
            foreach (var promotion in promotions)
            {
                try
                {
                    if (IsCustomPromotion(promotion))
                    {
                        if (customPromoNotificationService == null)
                        {
                            GA4UserFlowData userFlowData = new GA4UserFlowData(
                                source: "Custom promotion notification",
                                triggeredBy: TriggeredBySource.Office);

                            // Bottom and right margins for the custom notification, passed in that
                            // order.
                            const double marginBottom = 16;
                            const double marginRight = 20;

                            customPromoNotificationService = new CustomPromotionNotificationService(
                                productApps,
                                sharedSettingsRepository,
                                ga4Analytics,
                                userFlowData,
                                marginBottom,
                                marginRight);
                        }

                        // The image uses the same Id-based local path as the toast factory.
                        var imagePathInLocal = Path.Combine(PathConstants.ToastImageLocalDirectory, promotion.Id);

                        customPromoNotificationService.ShowNotification(
                            promotion.Payload.ActionUrl,
                            imagePathInLocal,
                            promotion.Id);
                    }
                    else
                    {
                        _notificationFactory.CreateNotification(promotion).Show();
                    }

                    // Set only after showing succeeded; a promotion whose display threw keeps
                    // IsPresented false and can be tried again on a later pass.
                    promotion.IsPresented = true;
                }
                catch (Exception e)
                {
                    Log.WriteRelease(TAG, $"Failed to display promotion with id {promotion.Id}.");
                    Log.WriteRelease(TAG, e.ToString());
                }
            }
        }

        private bool IsCustomPromotion(Promotion promotion)
        {
            return promotion.Payload.NotificationTitle == CustomPromotionNotificationTitleIdentifier;
        }

        private void StartTimerForLaterDisplay(IEnumerable<Promotion> promotionsForLaterDisplay)
        {
            // Only the earliest start matters: e.g. starts 2 and 5 hours away give a 2-hour timer,
            // and the pass it triggers schedules the remaining one.
            var firstInList = promotionsForLaterDisplay?.OrderBy(promo => promo.ActiveFromUtc)?.FirstOrDefault();

            if (firstInList != null)
            {
                var now = DateTime.Now;

                var actFromLocal = firstInList.ActiveFromUtc.ToLocalTime();

                if (actFromLocal >= now)
                {
                    // the timer's longest interval; when it ends first, PresentPromotions schedules again
                    double interval = Math.Min((actFromLocal - now).TotalMilliseconds, int.MaxValue);

                    StartTimer(interval);
                }
            }
        }

        private IEnumerable<Promotion> GetPromotions()
        {
            IEnumerable<Promotion> promotions = Enumerable.Empty<Promotion>();

            try
            {
                // A missing promotions directory or any read error gives an empty sequence, so the
                // pass shows and schedules nothing.
                if (Directory.Exists(PathConstants.PromotionsDirectory))
                {
                    promotions = _promotionsSerializer.Read();
                }
            }
            catch (Exception e)
            {
                Log.WriteRelease(TAG, "Failed getting the promotions.");
                Log.WriteRelease(TAG, e.ToString());
            }

            return promotions;
        }

        private IEnumerable<Promotion> GetNotPresentedPromotions(IEnumerable<Promotion> promotions)
        {
            var notPresented = promotions?.Where(promo => !promo.IsPresented)?.ToList();

            return notPresented ?? Enumerable.Empty<Promotion>();
        }

        private void SerializePresentedPromotions(IEnumerable<Promotion> presentedPromotions)
        {
            try
            {
                _promotionsSerializer.Modify(
                    promotions =>
                    {
                        // Entries are matched by Id; stored promotions with no matching Id keep
                        // their stored flag.
                        if (promotions != null)
                        {
                            // ToDictionary throws on duplicate Ids; that exception is caught and
                            // logged below.
                            var presentedDict = presentedPromotions.ToDictionary(promo => promo.Id, promo => promo);

                            foreach (var promo in promotions)
                            {
                                if (presentedDict.TryGetValue(promo.Id, out var presentedPromo))
                                {
                                    promo.IsPresented = presentedPromo.IsPresented;
                                }
                            }
                        }
                    });
            }
            catch (Exception e)
            {
                Log.WriteRelease(TAG, "Failed serializing presented promotions.");
                Log.WriteRelease(TAG, e.ToString());
            }
        }

        /// <summary>
        /// True only for a promotion not yet presented whose ActiveFromUtc, converted to local
        /// time, is still after now.
        /// </summary>
        private bool IsPromotionForLaterDisplay(Promotion promotion)
        {
            var now = DateTime.Now;
            var activeFromLocal = promotion.ActiveFromUtc.ToLocalTime();

            if (!promotion.IsPresented)
            {
                return now < activeFromLocal;
            }

            return false;
        }

        /// <summary>
        /// A non-positive interval is rejected; the previous timer is disposed so it cannot fire
        /// alongside the new one.
        /// </summary>
        private void StartTimer(double presentTimeIntervalMs)
        {
            if (presentTimeIntervalMs <= 0)
            {
                throw new ArgumentException("presentTimeIntervalMs must be greater than 0");
            }

            _presenterTimer?.Dispose();

            _presenterTimer = new Timer(presentTimeIntervalMs)
            {
                AutoReset = false // make the timer trigger only once
            };

            _presenterTimer.Elapsed += _presenterTimer_Elapsed;
            _presenterTimer.Start();
        }

        private void StopTimer()
        {
            _presenterTimer?.Dispose();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so the next pass is queued to the
        /// UI dispatcher.
        /// </summary>
        private void _presenterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var dispatcher = Application.Current.Dispatcher;

            dispatcher.BeginInvoke(() => PresentPromotions());
        }
    }
}
