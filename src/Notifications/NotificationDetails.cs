/*
 * Holds the text of a notification plus an optional logo and action target, and rejects a missing
 * title or body up front.
 */
using System;
using Windows.UI.Notifications;

namespace Quarefen.Notifications.Notifications
{
    public class NotificationDetails
    {
        public NotificationDetails(string title, string content)
        {
            // A null, empty or whitespace-only title or content raises ArgumentNullException, so
            // Title and Content are never blank once constructed.
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentNullException(nameof(title));
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new ArgumentNullException(nameof(content));
            }

            Title = title;
            Content = content;
        }

        public string Title { get; private set; }

        public string Content { get; private set; }

        public string Logo { get; set; }

        public string ActionUrl { get; set; }
    }
}
