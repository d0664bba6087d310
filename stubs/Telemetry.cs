// Stand-in for the suite's telemetry (QuareFen.Telemetry, its Sentry runtime): plain, every report
// goes to the program's log instead of a telemetry server.
using System;
using QuareFen.Logging;

namespace QuareFen.Telemetry
{
    public enum SeverityLevel
    {
        Error,
        Fatal
    }

    public interface ITelemetry
    {
        void SendException(Exception exception, bool isFatal);
        void SendException(string message, Exception exception);
        void SendMessage(string message, SeverityLevel severityLevel, bool isFatal);
    }
}

namespace QuareFen.Telemetry.SentryIO
{
    public sealed class TelemetryRuntimeParameters
    {
        public TelemetryRuntimeParameters(string applicationName, string host, string deploymentTypeName, Func<Exception, bool> shouldSend)
        {
            ApplicationName = applicationName;
            Host = host;
            DeploymentTypeName = deploymentTypeName;
        }

        public string ApplicationName { get; }

        public string Host { get; }

        public string DeploymentTypeName { get; }
    }

    public sealed class TelemetryRuntime : IDisposable
    {
        private readonly TelemetryRuntimeParameters parameters;

        public TelemetryRuntime(TelemetryRuntimeParameters parameters)
        {
            this.parameters = parameters;
        }

        public void Init() => Log.WriteRelease(nameof(TelemetryRuntime),
            $"Telemetry of {parameters.ApplicationName} ({parameters.DeploymentTypeName}) goes to the log, not to {parameters.Host}.");

        public void Dispose() => Log.WriteRelease(nameof(TelemetryRuntime), "Telemetry stopped.");
    }

    /// <summary>The reports of the program, written to its log.</summary>
    public sealed class LogTelemetry : ITelemetry
    {
        private const string TAG = "Telemetry";

        public void SendException(Exception exception, bool isFatal) => Log.WriteRelease(TAG, $"Exception (fatal: {isFatal})", exception);

        public void SendException(string message, Exception exception) => Log.WriteRelease(TAG, message, exception);

        public void SendMessage(string message, SeverityLevel severityLevel, bool isFatal) => Log.WriteRelease(TAG, $"{severityLevel} (fatal: {isFatal}): {message}");
    }
}
