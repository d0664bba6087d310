/*
 * A promotion notification window that adds an open command, an image, and the action and id
 * values that the promotion service uses to find the notification and act on it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Quarefen.Notifications
{
    public class CustomPromotionNotification : CustomNotification
    {
        public static readonly DependencyProperty OpenCommandProperty =
            DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand),
                typeof(CustomPromotionNotification), new PropertyMetadata(null));

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource),
                typeof(CustomPromotionNotification), new PropertyMetadata(null));

        public CustomPromotionNotification()
        {
            // Application.Current.FindResource throws when the key is missing, so the type pattern
            // only skips a resource that is not a Style. The base constructor's flow direction
            // lookup has already run by this point.
            if (Application.Current.FindResource(nameof(CustomPromotionNotification) + "Style") is Style style)
            {
                Style = style;
            }
        }

        public ICommand OpenCommand
        {
            get => (ICommand)GetValue(OpenCommandProperty);
            set => SetValue(OpenCommandProperty, value);
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        /// <summary>
        /// The service appends ".exe" to this value to start a program, or uses it as the process
        /// name to prefer.
        /// </summary>
        public string? ActionUrl { get; set; }

        /// <summary>
        /// The service matches this against the string that a command is invoked with.
        /// </summary>
        public string? Id { get; set; }
    }
}
