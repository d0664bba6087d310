using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using MSAppNS;
using MSAppNS.Logging;
using MSAppNS.Settings;
using OfficeSuite.Settings;
using Quarefen.Notifications;
using QuareFen.MSConnect;
using QuareFen.Notifications;
using QuareFen.Notifications.Firebase;
using QuareFen.Notifications.Notifications.Status;
using QuareFen.Notifications.Serialization;
using QuareFen.Telemetry;

namespace Notifier.Tests;

public class NotifierCallsTests
{
    [Fact]
    public async Task TheAccountTokenIsAppendedAsTheUrlsFirstOrNextParameter()
    {
        var msConnectService = new MSConnectService();
        // Signing in first gives the service an account to build the exchange code from.
        msConnectService.SignIn("reader@quarefen.example");

        var withoutParameters = await UrlAccountToken.AddAccountToken("https://shop.quarefen.example/premium", msConnectService);
        var withParameters = await UrlAccountToken.AddAccountToken("https://shop.quarefen.example/premium/?plan=year", msConnectService);

        // A path with no query gets "/?" before the token, so ".../premium" becomes
        // ".../premium/?exchange_code=".
        Assert.StartsWith("https://shop.quarefen.example/premium/?exchange_code=", withoutParameters);
        // An existing query keeps its parameters, and the token follows them after "&".
        Assert.StartsWith("https://shop.quarefen.example/premium/?plan=year&exchange_code=", withParameters);
    }

    private sealed class RecordingTelemetry : ITelemetry
    {
        public List<(string Message, SeverityLevel Severity)> Messages { get; } = new();

        /// <summary>
        /// Both overloads throw, so the test fails if the logger reports an exception rather than a
        /// message.
        /// </summary>
        public void SendException(Exception exception, bool isFatal) => throw new NotSupportedException();

        public void SendException(string message, Exception exception) => throw new NotSupportedException();

        public void SendMessage(string message, SeverityLevel severityLevel, bool isFatal) => Messages.Add((message, severityLevel));
    }

    [Fact]
    public void AFirebaseErrorReachesItsLogFileAndTelemetry()
    {
        var telemetry = new RecordingTelemetry();
        // The GUID makes the line unique in a log file that may hold earlier runs.
        var error = $"GCM registration failed {Guid.NewGuid()}";

        new FirebaseLoggerFactory(telemetry).Create().Error(error);

        Assert.Contains(error, File.ReadAllText(PathConstants.FirebaseListenerLogFileName));
        // An error logged through the factory reaches telemetry at Fatal severity, once.
        Assert.Equal([(error, SeverityLevel.Fatal)], telemetry.Messages);
    }

    [Fact]
    public void ARunningAppIsActivatedThroughTheSharedSettings()
    {
        var settings = new SharedSettingsRepository(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        // The test's own process name is passed as the module, so a running process with that name
        // exists to be activated.
        var runningApp = Process.GetCurrentProcess().ProcessName;

        new ModuleLauncher([runningApp], settings, new Logger()).LaunchOrActivateRunning(ActivationProcessType.Notification, "Documents");

        var activation = settings.Read<IActivationProcessSettings>();
        Assert.Equal(ActivationProcessType.Notification, activation.ActivationType);
        // Several processes can share the name, so the id is checked against all of them.
        Assert.Contains(activation.ActivatedProcessId, Array.ConvertAll(Process.GetProcessesByName(runningApp), process => process.Id));
    }

    [Fact]
    public void ActionNotificationStatusesRoundTripThroughTheSourceGeneratedContext()
    {
        var statuses = new Dictionary<string, ActionNotificationStatusData>
        {
            ["winback"] = new(actionExecuted: true, dismissed: false, displayCount: 2, lastDisplay: new DateTime(2026, 5, 1, 8, 30, 0, DateTimeKind.Utc))
        };

        var json = JsonSerializer.Serialize(statuses, JsonSourceGenerationContext.Default.DictionaryStringActionNotificationStatusData);
        var read = JsonSerializer.Deserialize(json, JsonSourceGenerationContext.Default.DictionaryStringActionNotificationStatusData)["winback"];

        // The UTC kind set on the date must survive serialization, or the date comparison fails.
        Assert.Equal((true, false, 2, statuses["winback"].LastDisplay), (read.ActionExecuted, read.Dismissed, read.DisplayCount, read.LastDisplay));
    }
}
