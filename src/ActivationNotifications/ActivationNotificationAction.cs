/*
 * Lists the actions an activation notification can take: stop, withdraw, wait or show.
 */
namespace Quarefen.Notifications.ActivationNotifications
{
    public enum ActivationNotificationAction
    {
        Stop,
        Withdraw,
        Wait,
        Show
    }
}
