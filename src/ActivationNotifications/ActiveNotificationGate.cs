namespace Quarefen.Notifications.ActivationNotifications
{
    /// <summary>
    /// Only one activation notification window is shown at a time, even when all the products are installed.
    /// </summary>
    public sealed class ActiveNotificationGate
    {
        /// <summary>
        /// Null means no candidate holds the display.
        /// </summary>
        private object owner;

        /// <summary>
        /// Reserves a display for a candidate. It succeeds when nobody else is using it, or when the candidate itself is using it.
        /// </summary>
        public bool TryEnter(object candidate)
        {
            // Owners are compared by reference. A repeated TryEnter by the owner succeeds without
            // nesting, so a single Exit releases it.
            var entered = owner == null || owner == candidate;
            if (entered)
            {
                owner = candidate;
            }

            return entered;
        }

        /// <summary>
        /// Releases the display, when the candidate is the one using it.
        /// </summary>
        public void Exit(object candidate)
        {
            // An Exit from a candidate that is not the owner is ignored.
            if (owner == candidate)
            {
                owner = null;
            }
        }
    }
}
