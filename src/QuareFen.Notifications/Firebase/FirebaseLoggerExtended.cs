/*
 * Logs error text through the base Firebase logger, then also sends it to telemetry at fatal
 * severity.
 */
using log4net;
using QuareFen.Telemetry;

namespace QuareFen.Notifications.Firebase;

public class FirebaseLoggerExtended : MSAppNS.Firebase.FirebaseLogger
{
    private readonly ITelemetry telemetry;

    public FirebaseLoggerExtended(ILog logger, ITelemetry telemetry) : base(logger)
    {
        this.telemetry = telemetry;
    }
    
    public override void Error(string logText)
    {
        base.Error(logText);
        // Runs after the base call, so the text is logged locally even when sending to telemetry
        // is the part that fails.
        telemetry.SendMessage(logText, SeverityLevel.Fatal, false);
    }
}
