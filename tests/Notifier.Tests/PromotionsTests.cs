using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.Promotions;
using MSAppNS.TagManager;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using Quarefen.Notifications.Promotions;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect;
using QuareFen.Telemetry.SentryIO;
using Timer = System.Timers.Timer;

namespace Notifier.Tests;

public class PromotionsManagerTests
{
    /// <summary>
    /// Each test instance gets its own directory, so stored promotions and settings start empty.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly MSConnectService msConnectService = new();
    private readonly PromotionsSettingsService settingsService;
    private readonly PromotionsXmlSerializer storedPromotions;
    private readonly PromotionsDownloader downloader;
    private readonly QueuingDispatcher dispatcher = new();
    private int downloadedEvents;

    public PromotionsManagerTests()
    {
        // AppConfiguration is static, so every test points the served file into its own directory.
        AppConfiguration.ServedPromotionsFile = Path.Combine(directory, "Served.xml");
        settingsService = new PromotionsSettingsService(new SharedSettingsRepository(Path.Combine(directory, "Settings")));
        storedPromotions = new PromotionsXmlSerializer(Path.Combine(directory, "Promotions.xml"), msConnectService);
        downloader = new PromotionsDownloader(storedPromotions, msConnectService);
        downloader.NewPromotionsDownloaded += (_, _) => downloadedEvents++;
    }

    /// <summary>
    /// Retries are counted rather than scheduled, so a failed download can be asserted without
    /// waiting.
    /// </summary>
    private class RetryCountingPromotionsManager(PromotionsManagerTests test) : PromotionsManager("/Assets/NotificationIcon.png", ["Documents"],
        new SharedSettingsRepository(Path.Combine(test.directory, "Settings")), new GA4Analytics(), new ApplicationMode(), test.msConnectService,
        new TagManagerConfiguration(), test.settingsService, test.downloader, test.dispatcher, new LogTelemetry())
    {
        public int Retries { get; private set; }

        protected override void ScheduleRetry() => Retries++;
    }

    /// <summary>
    /// Actions are queued, not run, so the test counts how many were handed to the UI thread.
    /// </summary>
    private sealed class QueuingDispatcher : IDispatcher
    {
        public List<Action> Actions { get; } = new();

        public void Invoke(Action action) => Actions.Add(action);
    }

    private void Serve(params string[] ids) => new PromotionsXmlSerializer(AppConfiguration.ServedPromotionsFile, null).Modify(promotions =>
    {
        promotions.Clear();
        foreach (var id in ids)
        {
            promotions.Add(new Promotion { Id = id, Payload = { NotificationTitle = "Sale", NotificationContent = "50% off", ActionUrl = "Documents" } });
        }
    });

    [Fact]
    public void ANewerVersionDownloadsTheServedPromotionsOnce()
    {
        Serve("spring", "summer");
        // The stored version 1 is older than the configured 2, so Start downloads.
        settingsService.SetLastKnownMSConnectPromotionsVersion(1);
        AppConfiguration.PromotionsVersion = 2;

        new RetryCountingPromotionsManager(this).Start();

        Assert.Equal(["spring", "summer"], storedPromotions.Read().ConvertAll(promotion => promotion.Id));
        Assert.Equal(2, settingsService.LastKnownMSConnectPromotionsVersion);
        Assert.Equal(1, downloadedEvents);
        Assert.Single(dispatcher.Actions); // the presenter is handed the new promotions on the UI thread

        Serve("autumn");
        // The stored version is now 2, equal to the configured one, so "autumn" is not fetched and
        // no event is raised.
        new RetryCountingPromotionsManager(this).Start();

        Assert.Equal(["spring", "summer"], storedPromotions.Read().ConvertAll(promotion => promotion.Id));
        Assert.Equal(1, downloadedEvents);
    }

    [Fact]
    public void AnUnavailableServerSchedulesARetryAndKeepsTheVersion()
    {
        // Nothing is served here, so the download fails.
        settingsService.SetLastKnownMSConnectPromotionsVersion(1);
        AppConfiguration.PromotionsVersion = 2;
        var manager = new RetryCountingPromotionsManager(this);

        manager.Start();

        Assert.Equal(1, manager.Retries);
        // The version stays at 1, so the next attempt downloads again.
        Assert.Equal(1, settingsService.LastKnownMSConnectPromotionsVersion);
        Assert.Equal(0, downloadedEvents);
    }

    [Fact]
    public void PromotionsForLaterAreShownFromTheEarliestActivationWithinTheTimersLongestInterval()
    {
        // The presenter expects this directory to exist.
        Directory.CreateDirectory(PathConstants.PromotionsDirectory);
        var laterPromotions = new PromotionsXmlSerializer(Path.Combine(directory, "Later.xml"), msConnectService);
        var presenter = new PromotionsPresenter(new Quarefen.Notifications.Notifications.PromotionNotificationFactory("/Assets/NotificationIcon.png", msConnectService),
            laterPromotions, ["Documents"], new SharedSettingsRepository(Path.Combine(directory, "Settings")), new GA4Analytics(), new ApplicationMode());

        double ScheduledDays(params int[] daysAhead)
        {
            laterPromotions.Modify(promotions =>
            {
                promotions.Clear();
                promotions.AddRange(Array.ConvertAll(daysAhead, days => new Promotion { Id = $"in {days} days", ActiveFromUtc = DateTime.UtcNow.AddDays(days) }));
            });
            presenter.PresentPromotions();
            // The private timer is read by reflection and disposed, so it never fires after the
            // test.
            var timer = (Timer)typeof(PromotionsPresenter).GetField("_presenterTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(presenter);
            timer.Dispose();
            return TimeSpan.FromMilliseconds(timer.Interval).TotalDays;
        }

        // Of promotions due in 5 and 2 days, the timer waits for the earlier one: 2 days.
        Assert.Equal(2, ScheduledDays(5, 2), precision: 2);
        // Thirty days is more than int.MaxValue milliseconds, about 24.86 days, so the interval
        // stops at that cap.
        Assert.Equal(TimeSpan.FromMilliseconds(int.MaxValue).TotalDays, ScheduledDays(30), precision: 2); // past its longest interval the timer shows none and starts again
    }
}

public class ToastPromotionVisibilityFilterTests
{
    /// <summary>
    /// Version 5.2 is below the "6.0" minimum set in one case.
    /// </summary>
    private static readonly Version AppVersion = new(5, 2);

    private static bool IsShown(Action<Promotion> change = null, string edition = "", bool isPremium = false)
    {
        // Active from a day before now to a day after, so only the changed field decides the
        // result.
        var promotion = new Promotion { Id = "spring", ActiveFromUtc = DateTime.UtcNow.AddDays(-1), ActiveToUtc = DateTime.UtcNow.AddDays(1) };
        change?.Invoke(promotion);
        return new ToastPromotionVisibilityFilter().Filter(promotion, AppVersion, edition, isPremium);
    }

    [Fact]
    public void OnlyAnActivePromotionNotYetPresentedForThisVersionEditionAndPlanIsShown()
    {
        Assert.True(IsShown());
        Assert.False(IsShown(promotion => promotion.IsPresented = true));
        Assert.False(IsShown(promotion => promotion.ActiveFromUtc = DateTime.UtcNow.AddHours(1)));
        Assert.False(IsShown(promotion => promotion.MinVersion = "6.0"));
        // A promotion limited to "Business" is hidden from "Home", and listing "Home" shows it.
        Assert.False(IsShown(promotion => promotion.Editions.Add("Business"), edition: "Home"));
        Assert.True(IsShown(promotion => promotion.Editions.Add("Home"), edition: "Home"));
        // Premium users see a promotion only when it is marked VisibleForPremium.
        Assert.False(IsShown(isPremium: true));
        Assert.True(IsShown(promotion => promotion.VisibleForPremium = true, isPremium: true));
    }
}
