/*
 * Wraps one Windows toast built from ToastNotificationDetails and reacts when the user activates
 * it. The constructor builds the toast at once and subscribes to its Activated and Failed events.
 * Show and Hide hand that same toast to a fresh notifier. On activation the handler detaches
 * itself and strips the ToastArgs: prefix from the arguments. Unless they name the dismiss action,
 * an http or https URL is opened through the shell, with an account token added when the user is
 * logged in; any other text is looked up as a module whose executable is launched.
 */
using Quarefen.Notifications.Notifications.Activator;
using QuareFen.Logging;
using QuareFen.MSConnect;
using QuareFen.Modules;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Notifications;

namespace Quarefen.Notifications.Notifications
{
    public class OfficeSuiteToastNotification : Notification
    {
        /// <summary>
        /// Button and tap arguments carry this prefix; RemoveToastArgsPrefix takes it off before
        /// the text is interpreted.
        /// </summary>
        public const string ToastArgumentsPrefix = "ToastArgs:";

        private static readonly string TAG = typeof(OfficeSuiteToastNotification).Name;

        private readonly ToastNotificationDetails _notificationDetails;
        private readonly IMSConnectService _msConnectService;

        /// <summary>
        /// The toast built in the constructor; Show, Hide and the event handlers all work on this
        /// one instance.
        /// </summary>
        private ToastNotification _toastNotification = null;

        /// <summary>
        /// Argument text of the dismiss button once the prefix is removed; activation with it runs
        /// no action.
        /// </summary>
        internal const string DismissArgument = "Dismiss";

        public OfficeSuiteToastNotification(ToastNotificationDetails notificationDetails,
            IMSConnectService msConnectService)
        {
            _notificationDetails = notificationDetails ?? throw new ArgumentNullException(nameof(notificationDetails));
            _msConnectService = msConnectService;

            // Building and subscribing here means the toast and its handlers exist before Show is
            // ever called.
            ToastNotificationCreator toastNotificationCreator = new ToastNotificationCreator();
            _toastNotification = toastNotificationCreator.Create(_notificationDetails);

            SubscribeForToast(_toastNotification);
        }

        internal override void Show()
        {
            // A new notifier is created per call, but the toast shown is the prebuilt instance.
            var toastNotifier = ToastNotificationManager.CreateToastNotifier();
            toastNotifier.Show(_toastNotification);
        }

        internal override void Hide()
        {
            // Handlers are detached before hiding so a late activation runs no action; any failure
            // is only logged at debug level.
            try
            {
                if (_toastNotification != null)
                {
                    UnsubscribeFromToast(_toastNotification);

                    var toastNotifier = ToastNotificationManager.CreateToastNotifier();
                    toastNotifier.Hide(_toastNotification);
                }
            }
            catch (Exception e)
            {
                Log.WriteDebug(TAG, "Failed to remove toast notification\n" + e.ToString());
            }
        }

        private async void ToastActivated(ToastNotification sender, object args)
        {
            // Detaching first means a second activation of the same toast finds no handler and
            // does nothing.
            UnsubscribeFromToast(sender);

            // Only activation data with a non-blank argument string goes on; anything else is
            // ignored.
            if (args is ToastActivatedEventArgs toastActivatedEventArgs && !string.IsNullOrWhiteSpace(toastActivatedEventArgs.Arguments))
            {
                var arguments = RemoveToastArgsPrefix(toastActivatedEventArgs.Arguments);

                if (arguments == DismissArgument)
                {
                    return;
                }

                // Login state is read at activation time, not when the toast was built, and
                // decides whether a URL gets an account token.
                await ExecuteAction(arguments, _msConnectService.User.IsLogged);
            }
        }

        /// <summary>
        /// Strips one leading ToastArgs: prefix and returns other text unchanged, e.g.
        /// ToastArgs:Dismiss becomes Dismiss.
        /// </summary>
        private static string RemoveToastArgsPrefix(string toastArguments)
        {
            var notificationActivationRequestArgs = toastArguments;

            if (toastArguments.StartsWith(ToastArgumentsPrefix))
            {
                notificationActivationRequestArgs = toastArguments.Remove(0, ToastArgumentsPrefix.Length);
            }

            return notificationActivationRequestArgs;
        }

        /// <summary>
        /// Tries the text first as a web URL, then as a module name, and logs when neither matches;
        /// exceptions are caught and logged here, so the caller never receives them.
        /// </summary>
        protected async Task ExecuteAction(string actionUrl, bool isUserLogged)
        {
            try
            {
                var officeSuiteApplications = new OfficeSuiteApplications();

                if (IsValidUrl(actionUrl))
                {
                    var withToken = await AddAccountTokenIfLogged(actionUrl, isUserLogged);
                    TryOpenUri(withToken);

                    return;
                }

                // Text that is not an absolute http or https URL, including URIs with other
                // schemes, reaches this module lookup.
                if (officeSuiteApplications.TryGetModule(actionUrl, out Modules module))
                {
                    TryOpenModule(module);

                    return;
                }

                Log.WriteRelease("Notification", "Failed executing notification Url. Invalid module or url.");

            }
            catch (Exception e)
            {
                Log.WriteRelease("Notification", "Failed executing notification Url", e);
            }
        }

        /// <summary>
        /// Returns the URL unchanged when the user is not logged in or when adding the token
        /// throws, so the link still opens.
        /// </summary>
        private async Task<string> AddAccountTokenIfLogged(string actionUrl, bool isLogged)
        {
            var resultUrl = actionUrl;

            if (isLogged)
            {
                try
                {
                    resultUrl = await UrlAccountToken.AddAccountToken(actionUrl, _msConnectService);
                }
                catch (Exception exception)
                {
                    Log.WriteRelease(nameof(OfficeSuiteToastNotification), exception.ToString());
                }
            }

            return resultUrl;
        }

        private bool TryOpenUri(string notificationUrl)
        {
            try
            {

                // UseShellExecute lets the operating system open the URL with its registered
                // handler rather than as an executable path.
                ProcessStartInfo processStartInfo = new ProcessStartInfo()
                {
                    FileName = notificationUrl,
                    UseShellExecute = true
                };

                Process.Start(processStartInfo);

                return true;

            }
            catch (Exception e)
            {
                Log.WriteRelease("Notification", "Failed executing notification Url");
                Log.WriteRelease("Notification", e.ToString());
            }

            return false;
        }

        private bool TryOpenModule(Modules module)
        {
            try
            {
                // The module is started through the shell by the executable name
                // OfficeSuiteApplications gives for it; failures are logged and reported as false.
                var moduleExeName = OfficeSuiteApplications.GetExeFileName(module);
                ProcessStartInfo processStartInfo = new ProcessStartInfo()
                {
                    FileName = moduleExeName,
                    UseShellExecute = true
                };

                Process.Start(processStartInfo);

                return true;

            }
            catch (Exception e)
            {
                Log.WriteRelease("Notification", $"Failed to open module {module}");
                Log.WriteRelease("Notification", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Only absolute URIs with the http or https scheme count; relative text or other schemes
        /// yield false.
        /// </summary>
        private bool IsValidUrl(string url)
        {
            var isValidUrl = false;

            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                isValidUrl = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            }

            return isValidUrl;
        }

        private void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
            Log.WriteRelease(TAG, $"Failed to show toast notification. Reason: {e.ErrorCode}");
        }

        /// <summary>
        /// Removing the handlers before adding them keeps them from being attached twice if this
        /// runs again for the same toast.
        /// </summary>
        private void SubscribeForToast(ToastNotification notification)
        {
            if (notification != null)
            {
                UnsubscribeFromToast(notification);

                notification.Failed += ToastFailed;
                notification.Activated += ToastActivated;
            }
        }

        private void UnsubscribeFromToast(ToastNotification notification)
        {
            if (notification != null)
            {
                notification.Failed -= ToastFailed;
                notification.Activated -= ToastActivated;
            }
        }
    }
}
