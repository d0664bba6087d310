using System;

namespace Quarefen.Notifications.ActivationNotifications
{
    /// <summary>
    /// The outcome of the evaluation of an activation notification.
    /// </summary>
    public sealed class ActivationNotificationDecision
    {
        /// <summary>
        /// Private, so instances come only from the four factory methods below. DueUtc holds a real
        /// time only for Wait and stays default for the others.
        /// </summary>
        private ActivationNotificationDecision(ActivationNotificationAction action, DateTime dueUtc, string reason)
        {
            Action = action;
            DueUtc = dueUtc;
            Reason = reason;
        }

        /// <summary>
        /// What is done with the notification.
        /// </summary>
        public ActivationNotificationAction Action { get; }

        /// <summary>
        /// When the notification is due, set only when waiting.
        /// </summary>
        public DateTime DueUtc { get; }

        /// <summary>
        /// Why the decision was made.
        /// </summary>
        public string Reason { get; }

        public static ActivationNotificationDecision Stop(string reason)
        {
            // DueUtc is left default because Stop carries no due time.
            return new ActivationNotificationDecision(ActivationNotificationAction.Stop, default, reason);
        }

        public static ActivationNotificationDecision Withdraw(string reason)
        {
            return new ActivationNotificationDecision(ActivationNotificationAction.Withdraw, default, reason);
        }

        /// <summary>
        /// dueUtc is stored as given, and the caller decides when to evaluate again.
        /// </summary>
        public static ActivationNotificationDecision Wait(DateTime dueUtc, string reason)
        {
            return new ActivationNotificationDecision(ActivationNotificationAction.Wait, dueUtc, reason);
        }

        public static ActivationNotificationDecision Show(string reason)
        {
            return new ActivationNotificationDecision(ActivationNotificationAction.Show, default, reason);
        }
    }
}
