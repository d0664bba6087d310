/*
 * Extends the shared notification control with one bindable command for an upgrade button, which
 * can be set from code or through a style binding.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace QuareFen.Notifications
{
    public class ActionNotification : Quarefen.Notifications.CustomNotification
    {
        public ActionNotification()
        {
            
        }

        /// <summary>
        /// Passes the given style to the base control. The parameterless constructor passes none.
        /// </summary>
        public ActionNotification(System.Windows.Style style) : base(style)
        {
        }

        #region Dependency properties

        /// <summary>
        /// No default metadata value is given, so the command is null until assigned.
        /// </summary>
        public static readonly DependencyProperty UpgradeCommandProperty =
            DependencyProperty.Register("UpgradeCommand",
                typeof(ICommand),
                typeof(ActionNotification),
                new PropertyMetadata());

        /// <summary>
        /// The command to execute when the upgrade button is clicked.
        /// </summary>
        public ICommand UpgradeCommand
        {
            get { return (ICommand)GetValue(UpgradeCommandProperty); }
            set { SetValue(UpgradeCommandProperty, value); }
        }

        #endregion Dependency properties
    }
}
