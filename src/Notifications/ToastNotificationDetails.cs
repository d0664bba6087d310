/*
 * Extends notification details with toast buttons, the arguments sent when the toast body is
 * tapped, and an inline image source.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Generic;
using Windows.UI.Notifications;

namespace Quarefen.Notifications.Notifications
{
    public class ToastNotificationDetails : NotificationDetails
    {
        public ToastNotificationDetails(string title, string content)
            : base(title, content)
        {
        }

        public IEnumerable<ToastAction> ToastActions { get; set; }

        public string NotificationTapArgs { get; set; }

        public string Image { get; set; }
    }
}
