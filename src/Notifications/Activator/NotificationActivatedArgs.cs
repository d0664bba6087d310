/*
 * Event data carrying the argument string passed when a notification is activated, fixed at
 * construction.
 */
using System;

namespace Quarefen.Notifications.Notifications.Activator
{
    public class NotificationActivatedArgs : EventArgs
    {
        public NotificationActivatedArgs(string invokedArgs)
        {
            this.InvokedArgs = invokedArgs;
        }

        public string InvokedArgs { get; }
    }
}
