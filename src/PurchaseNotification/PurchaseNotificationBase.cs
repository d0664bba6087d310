/*
 * Defines a notification control whose UpgradeCommand is a WPF dependency property, so bindings,
 * styles and templates can set the command run for an upgrade action.
 */
using System.Windows;
using System.Windows.Input;

namespace Quarefen.Notifications.PurchaseNotification
{
    public class PurchaseNotificationBase : CustomNotification
    {
        public static readonly DependencyProperty UpgradeCommandProperty =
           DependencyProperty.Register(nameof(UpgradeCommand), typeof(ICommand), typeof(PurchaseNotificationBase));

        public ICommand UpgradeCommand
        {
            get { return (ICommand)GetValue(UpgradeCommandProperty); }
            set { SetValue(UpgradeCommandProperty, value); }
        }
    }
}
