namespace Unicorn
{
    /// <summary>
    /// Platform side of the local notifications that LocalNotifier schedules and cancels.
    /// </summary>
    public interface ILocalNotifications
    {
        void ScheduleLocalNotification(int secondsFromNow, string notificationID, string title, string message);

        void CancelNotification(string notificationID);

        void CancelAllNotifications();

        void HandleOnPause(bool pauseStatus);
    }
}
