/*
 * Turns a Promotion into an OfficeSuiteToastNotification. The payload title and content become the
 * toast text, and the image is expected in the local toast image directory under the promotion's
 * Id. A dismiss button is always added first. When the payload has action text, a second button
 * and the toast body tap both carry the action URL, prefixed with ToastArgs:, which the
 * notification strips on activation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuareFen.MSConnect;
using MSAppNS;
using MSAppNS.Promotions;
using QuareFen.Localization.Resources;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Quarefen.Notifications.Notifications
{
    internal class PromotionNotificationFactory
    {
        private readonly string balloonIconPath;
        private readonly IMSConnectService msConnectService;

        public PromotionNotificationFactory(string balloonIconPath, IMSConnectService msConnectService)
        {
            this.balloonIconPath = balloonIconPath;
            this.msConnectService = msConnectService;
        }

        internal Notification CreateNotification(Promotion promotion)
        {
            // A null promotion is rejected here; a null payload, or a blank title or content,
            // fails later while the details are built.
            if (promotion == null)
            {
                throw new ArgumentNullException(nameof(promotion));
            }

            return new OfficeSuiteToastNotification(TransformToToastNotificationDetails(promotion), msConnectService);
        }

        private NotificationDetails TransformToNotificationDetails(Promotion promotion)
        {
            return new NotificationDetails(promotion.Payload.NotificationTitle,
                promotion.Payload.NotificationContent)
            {
                ActionUrl = promotion.Payload?.ActionUrl
            };
        }

        private ToastNotificationDetails TransformToToastNotificationDetails(Promotion promotion)
        {
            // The image path is the local image directory combined with the Id, e.g. an Id of
            // promo1 names a file promo1 in that directory; the file's existence is not checked.
            var toastNotificationDetails =
                    new ToastNotificationDetails(promotion.Payload.NotificationTitle,
                    promotion.Payload.NotificationContent)
                    {
                        Image = Path.Combine(PathConstants.ToastImageLocalDirectory, promotion.Id)
                    };

            var dismissAction = GetDismissAction();

            var toastActions = new List<ToastAction>()
            {
                dismissAction
            };

            // Without action text there is no action button and no tap arguments. A non-null but
            // blank ActionText makes ToastAction throw ArgumentNullException, which propagates out
            // of CreateNotification.
            if (promotion.Payload.ActionText != null)
            {
                var actionArgs = PrefixToastNotificationArguments(promotion.Payload.ActionUrl);
        
                var moveToAction = new ToastAction(promotion.Payload.ActionText, actionArgs)
                {
                    ActivationType = ToastActivationType.Foreground
                };

                toastActions.Add(moveToAction);

                // The body tap carries the same prefixed URL as the button, so both lead to the
                // same action.
                var notificationTapArgs = PrefixToastNotificationArguments(promotion.Payload.ActionUrl);
                toastNotificationDetails.NotificationTapArgs = notificationTapArgs;
            }

            toastNotificationDetails.ToastActions = toastActions;

            return toastNotificationDetails;
        }

        /// <summary>
        /// E.g. Dismiss becomes ToastArgs:Dismiss; a null argument yields just the prefix.
        /// </summary>
        private string PrefixToastNotificationArguments(string arguments)
        {
            return $"{OfficeSuiteToastNotification.ToastArgumentsPrefix}{arguments}";
        }

        private ToastAction GetDismissAction()
        {
            var dismissButtonContent = SharedStrings.DismissToastButton;

            var dismissButtonArguments = PrefixToastNotificationArguments(OfficeSuiteToastNotification.DismissArgument);

            var dismissAction = new ToastAction(dismissButtonContent, dismissButtonArguments)
            {
                ActivationType = ToastActivationType.Foreground
            };

            return dismissAction;
        }
    }
}
