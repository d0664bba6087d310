/*
 * Builds a Windows ToastNotification from ToastNotificationDetails using the toolkit's
 * ToastContent model. Title, optional body text, inline image and circular logo form the visual;
 * the tap arguments become the Launch value, and each ToastAction becomes a button in list order.
 * The finished content is serialized to XML and loaded into a Windows XmlDocument, from which the
 * ToastNotification is created.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Quarefen.Notifications.Notifications
{
    internal class ToastNotificationCreator
    {
        public ToastNotification Create(ToastNotificationDetails toastDetails)
        {
            var toastVisual = CreateToastVisual(toastDetails.Title, toastDetails.Content, toastDetails.Image, toastDetails.Logo);

            ToastContent toastContent = new ToastContent
            {
                Visual = toastVisual,
                Launch = toastDetails.NotificationTapArgs
            };

            // Actions are set only when at least one exists; otherwise the toast has no button
            // section.
            if (toastDetails.ToastActions != null && toastDetails.ToastActions.Any())
            {
                var toastActionsCustom = CreateToastActions(toastDetails.ToastActions);

                toastContent.Actions = toastActionsCustom;
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(toastContent.GetContent());

            return new ToastNotification(xml);
        }

        private ToastVisual CreateToastVisual(string title, string content, string image, string logo)
        {
            var toastBindingGeneric = CreateToastBindingGeneric(title, content, image, logo);

            ToastVisual toastVisual = new ToastVisual
            {
                BindingGeneric = toastBindingGeneric
            };

            return toastVisual;
        }

        /// <summary>
        /// The title is always the first text line; content, image and logo are added only when
        /// non-blank.
        /// </summary>
        private ToastBindingGeneric CreateToastBindingGeneric(string title, string content = null, string image = null, string logo = null)
        {
            ToastBindingGeneric toastBindingGeneric = new ToastBindingGeneric();
            toastBindingGeneric.Children.Add(new AdaptiveText { Text = title });

            if (!string.IsNullOrWhiteSpace(content))
            {
                toastBindingGeneric.Children.Add(new AdaptiveText { Text = content });
            }

            if (!string.IsNullOrWhiteSpace(image))
            {
                // HintRemoveMargin lets the image be drawn without the default margin.
                toastBindingGeneric.Children.Add(new AdaptiveImage { Source = image, HintRemoveMargin = true });
            }

            if (!string.IsNullOrWhiteSpace(logo))
            {
                // The logo replaces the app logo and is cropped to a circle.
                toastBindingGeneric.AppLogoOverride = new ToastGenericAppLogo
                {
                    Source = logo,
                    HintCrop = ToastGenericAppLogoCrop.Circle
                };
            }

            return toastBindingGeneric;
        }

        private ToastActionsCustom CreateToastActions(IEnumerable<ToastAction> toastActions)
        {
            var toastActionsCustom = new ToastActionsCustom();

            if (toastActions != null && toastActions.Any())
            {
                foreach (var action in toastActions)
                {
                    // The activation type is copied from the action, so the factory's Foreground
                    // setting reaches the button XML.
                    var toastButton = new ToastButton(action.Content, action.Arguments)
                    {
                        ActivationType = action.ActivationType
                    };

                    toastActionsCustom.Buttons.Add(toastButton);
                }
            }

            return toastActionsCustom;
        }
    }
}
