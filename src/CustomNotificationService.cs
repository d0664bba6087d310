/*
 * Places a notification at the bottom-right corner of the work area, offset by the configured
 * margins, and shows it above other windows. Hiding a notification just closes it.
 */
using System;
using System.Windows;

namespace Quarefen.Notifications
{
    public class CustomNotificationService
    {
        private readonly double marginBottom;
        private readonly double marginRight;

        public CustomNotificationService(double marginBottom = 28, double marginRight = 44)
        {
            this.marginBottom = marginBottom;
            this.marginRight = marginRight;
        }

        protected virtual void ShowNotification(CustomNotification notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException("Notification is null and cannot be shown!");
            }

            Arrange(notification);
            Show(notification);
        }
            
        protected virtual void HideNotification(CustomNotification? notification)
        {
            // Null is tolerated, so callers can pass the result of a lookup directly.
            notification?.Close();
        }

        private void Arrange(CustomNotification notification)
        {
            var workArea = SystemParameters.WorkArea;

            // With a work-area right edge of 1920, a Width of 300 and a marginRight of 44, Left is
            // 1576. Width and Height must hold explicit values, not WPF's automatic NaN.
            notification.Left = workArea.Right - notification.Width - marginRight;
            // Math.Max keeps the top edge on screen when the window is taller than the work area.
            notification.Top = Math.Max(0, workArea.Bottom - notification.Height - marginBottom);
        }

        private void Show(CustomNotification notification)
        {
            notification.Topmost = true;
            notification.Show();
        }
    }
}
