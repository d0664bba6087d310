using System;
using System.IO;
using MSAppNS.Settings;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using OfficeSuite.Settings;
using Quarefen.Notifications.ActivationNotifications;

namespace Notifier.Tests;

public class ActivationNotificationEvaluatorTests
{
    /// <summary>
    /// A fixed clock keeps every due time exact, so the asserted dates can be computed by hand.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// With three displays, the first show reads "display 1 of 3" and a habit count of 3 reads
    /// "shown 3 of 3". The one-day delay and three-day repeat set the due times asserted below.
    /// </summary>
    private static readonly ActivationNotificationConfiguration Config =
        new(IsEnabled: true, MaxDisplayCount: 3, InitialDelay: TimeSpan.FromDays(1), RepeatInterval: TimeSpan.FromDays(3), AutoDismiss: TimeSpan.FromMinutes(1));

    private const ActivationNotificationType NeverOpened = ActivationNotificationType.FileNeverOpenedNotification;
    private const ActivationNotificationType NeverSaved = ActivationNotificationType.FileNeverSavedNotification;
    private const ActivationNotificationType Habit = ActivationNotificationType.HabitNotification;

    /// <summary>
    /// A fresh temporary directory keeps these signals apart from any real shared settings.
    /// </summary>
    private static readonly SharedSettingsRepository Settings = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

    /// <summary>Signals tracked for ten days: launched five days ago, closed four days ago, a document opened and never saved.</summary>
    private static IActivationNotificationSettings DueSettings()
    {
        var settings = Settings.Read<IActivationNotificationSettings>();
        settings.TrackingStartedUtc = Now.AddDays(-10);
        settings.LastAppLaunchedUtc = Now.AddDays(-5);
        settings.LastAppClosedUtc = Now.AddDays(-4);
        settings.LastDocumentPath = @"C:\Users\me\Documents\Report.docx";
        return settings;
    }

    /// <summary>
    /// Starts from the due signals, applies one change, then evaluates as enabled, preferred, not
    /// premium and not running, unless an argument overrides that.
    /// </summary>
    private static ActivationNotificationDecision Evaluate(ActivationNotificationType type, Action<IActivationNotificationSettings> change = null,
        ActivationNotificationConfiguration config = null, bool isUserPreferenceOn = true, bool isPremium = false, bool isAppRunning = false)
    {
        var settings = DueSettings();
        change?.Invoke(settings);
        return new ActivationNotificationEvaluator().Evaluate(type, settings, config ?? Config, Now, isUserPreferenceOn, isPremium, isAppRunning);
    }

    [Theory]
    [InlineData(NeverOpened)]
    [InlineData(NeverSaved)]
    [InlineData(Habit)]
    public void EachNotificationIsShownWhenItsDelayHasPassed(ActivationNotificationType type)
    {
        var decision = Evaluate(type);

        Assert.Equal(ActivationNotificationAction.Show, decision.Action);
        Assert.Contains("display 1 of 3", decision.Reason);
    }

    [Fact]
    public void TheSwitchesAndThePremiumStateWithdrawTheNotification()
    {
        // Each withdrawal reason names the switch that caused it.
        Assert.Contains("Tag Manager", Evaluate(NeverOpened, config: Config with { IsEnabled = false }).Reason);
        Assert.Contains("settings", Evaluate(NeverOpened, isUserPreferenceOn: false).Reason);
        Assert.Contains("premium", Evaluate(NeverSaved, isPremium: true).Reason);
        // These switches give Withdraw, not Stop.
        Assert.All(new[]
        {
            Evaluate(Habit, config: Config with { IsEnabled = false }),
            Evaluate(Habit, isUserPreferenceOn: false),
            Evaluate(NeverSaved, isPremium: true)
        }, decision => Assert.Equal(ActivationNotificationAction.Withdraw, decision.Action));

        // The habit notification does not rest on the signals, so neither on the premium state.
        Assert.Equal(ActivationNotificationAction.Show, Evaluate(Habit, isPremium: true).Action);
    }

    [Theory]
    [InlineData(NeverOpened, "not launched since")]
    [InlineData(NeverSaved, "used before")]
    [InlineData(Habit, "shown 3 of 3")]
    [InlineData(NeverOpened, "a file was opened or saved")]
    [InlineData(NeverSaved, "a file was saved")]
    [InlineData(NeverSaved, "no file was opened")]
    [InlineData(Habit, "launched after the last notification")]
    [InlineData(Habit, "never used")]
    public void EachRuleStopsTheNotification(ActivationNotificationType type, string reason)
    {
        // The expected reason also picks the one signal change that should produce it.
        Action<IActivationNotificationSettings> change = reason switch
        {
            "not launched since" => settings => settings.TrackingStartedUtc = default,
            "used before" => settings => settings.HadPriorHistory = true,
            "shown 3 of 3" => settings => settings.HabitShownCount = 3,
            "a file was opened or saved" => settings => settings.LastFileOpenedUtc = Now.AddDays(-2),
            "a file was saved" => settings => settings.LastFileSavedUtc = Now.AddDays(-2),
            "no file was opened" => settings => settings.LastDocumentPath = null,
            "launched after the last notification" => settings =>
            {
                // Shown six days ago, and the app was launched five days ago, after that display.
                settings.HabitShownCount = 1;
                settings.HabitLastShownUtc = Now.AddDays(-6);
            },
            _ => settings => settings.LastAppLaunchedUtc = settings.LastAppClosedUtc = default
        };

        var decision = Evaluate(type, change);

        Assert.Equal(ActivationNotificationAction.Stop, decision.Action);
        Assert.Contains(reason, decision.Reason);
    }

    [Fact]
    public void TheNotificationWaitsForItsDueTimeAndForTheProductToClose()
    {
        var afterRecentUse = Evaluate(NeverOpened, settings => settings.LastAppLaunchedUtc = Now.AddHours(-2));
        var afterOneDisplay = Evaluate(Habit, settings =>
        {
            settings.HabitShownCount = 1;
            settings.HabitLastShownUtc = Now.AddDays(-1);
        });
        var whileRunning = Evaluate(NeverSaved, isAppRunning: true);

        // Due is a day after the launch: launched at Now - 2 h, plus 24 h, gives Now + 22 h.
        Assert.Equal((ActivationNotificationAction.Wait, Now.AddHours(22)), (afterRecentUse.Action, afterRecentUse.DueUtc));
        // Last shown one day ago plus the three-day repeat gives Now + 2 days.
        Assert.Equal((ActivationNotificationAction.Wait, Now.AddDays(2)), (afterOneDisplay.Action, afterOneDisplay.DueUtc));
        // While the app runs, the evaluator asks to check again one RecheckInterval later.
        Assert.Equal((ActivationNotificationAction.Wait, Now + ActivationNotificationEvaluator.RecheckInterval), (whileRunning.Action, whileRunning.DueUtc));
        Assert.Contains("running", whileRunning.Reason);
    }
}

public class ActiveNotificationGateTests
{
    [Fact]
    public void OnlyTheOwnerHoldsTheGateUntilItExits()
    {
        var gate = new ActiveNotificationGate();
        object first = new(), second = new();

        Assert.True(gate.TryEnter(first));
        Assert.True(gate.TryEnter(first));
        Assert.False(gate.TryEnter(second));

        // Exit by a caller that does not own the gate leaves the owner holding it.
        gate.Exit(second);
        Assert.False(gate.TryEnter(second));

        gate.Exit(first);
        Assert.True(gate.TryEnter(second));
    }
}
