/*
 * Base type for notifications that subclasses show and hide; both members can only be overridden
 * within this assembly.
 */
namespace Quarefen.Notifications.Notifications
{
    public abstract class Notification
    {
        internal abstract void Show();
        internal abstract void Hide();
    }
}
