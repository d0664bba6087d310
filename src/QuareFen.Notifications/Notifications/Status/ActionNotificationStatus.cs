/*
 * Holds one notification's display state: whether it was dismissed, whether its action ran, how
 * many times it was shown, and when it was last shown. The source-generated JSON context
 * serializes it as the values of a string-keyed dictionary.
 */
using System;
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuareFen.Notifications.Serialization;

namespace QuareFen.Notifications.Notifications.Status;

public class ActionNotificationStatusData
{
    /// <summary>
    /// Defaults to not dismissed, a display count of zero, DateTime.MinValue as the last display,
    /// and no action executed.
    /// </summary>
    public ActionNotificationStatusData() : this(false, 0, default)
    {
    }

    /// <summary>
    /// Always sets ActionExecuted to false.
    /// </summary>
    public ActionNotificationStatusData(bool dismissed, int displayCount, DateTime lastDisplay) : this(false, dismissed, displayCount, lastDisplay)
    {
    }

    public ActionNotificationStatusData(bool actionExecuted, bool dismissed, int displayCount, DateTime lastDisplay)
    {
        ActionExecuted = actionExecuted;
        Dismissed = dismissed;
        DisplayCount = displayCount;
        LastDisplay = lastDisplay;
    }

    public bool Dismissed { get; set; }
    
    public int DisplayCount { get; set; }
    
    public DateTime LastDisplay { get; set; }
    
    public bool ActionExecuted { get; set; }
}
