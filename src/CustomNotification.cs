/*
 * A base notification window that exposes a bindable close command, can apply a supplied style,
 * and takes its flow direction from an application resource.
 */
using System.Windows;
using System.Windows.Input;

namespace Quarefen.Notifications
{
    public class CustomNotification : Window
    {
        /// <summary>
        /// Registered as a dependency property so that styles and templates can bind a close button
        /// to it.
        /// </summary>
        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand),
                typeof(CustomNotification), new PropertyMetadata(null));

        public CustomNotification() : this(null)
        {
        }

        public CustomNotification(Style? style)
        {
            if (style != null)
            {
                Style = style;
            }

            // FindResource throws if no resource keyed "FlowDirection" can be reached, so that
            // resource must be defined for every notification.
            FlowDirection = (FlowDirection)FindResource(nameof(FlowDirection));
        }

        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }
    }
}
