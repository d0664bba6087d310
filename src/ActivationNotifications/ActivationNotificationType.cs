/*
 * Lists the activation notification kinds: file never opened, file never saved, habit.
 */
namespace Quarefen.Notifications.ActivationNotifications
{
    public enum ActivationNotificationType
    {
        FileNeverOpenedNotification,
        FileNeverSavedNotification,
        HabitNotification
    }
}
