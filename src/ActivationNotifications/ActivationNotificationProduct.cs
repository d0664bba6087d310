using System;

namespace Quarefen.Notifications.ActivationNotifications
{
    /// <summary>
    /// The product the activation notification is about.
    /// </summary>
    public sealed class ActivationNotificationProduct
    {
        /// <summary>
        /// The message format is a function, so it is read each time it is called rather than fixed
        /// at construction.
        /// </summary>
        public ActivationNotificationProduct(string name, Func<string> fileNeverOpenedMessageFormat)
        {
            Name = name;
            FileNeverOpenedMessageFormat = fileNeverOpenedMessageFormat;
        }

        /// <summary>
        /// The name of the product, e.g. "Word".
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The localized notification message, containing one "{0}" placeholder for the product name.
        /// </summary>
        public Func<string> FileNeverOpenedMessageFormat { get; }
    }
}
