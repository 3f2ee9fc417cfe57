/*
 * Implements the local notification interface on top of the Android notification manager
 * singleton. It turns string IDs into integer IDs by hashing and sends log lines to the owning
 * LocalNotifier. When the app is launched from a notification, the subscription made in the
 * constructor cancels that notification.
 */
using UnityEngine;

namespace Unicorn
{
    public class LocalNotificationsAndroid : ILocalNotifications
    {
        private LocalNotifier _parent;

        public LocalNotificationsAndroid(LocalNotifier parent)
        {
            _parent = parent;
            AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.OnNotificationIdLoaded += OnNotificationIdLoaded;
        }

        public void ScheduleLocalNotification(int secondsFromNow, string notificationID, string title, string message)
        {
            // The same string hashes to the same ID, so CancelNotification with that string
            // targets this notification.
            int theID = GetHashedID(notificationID);
            AndroidNativePlugin.AndroidNotificationBuilder notification = new AndroidNativePlugin.AndroidNotificationBuilder(theID,
                                                         title,
                                                         message,
                                                         secondsFromNow);

            AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.ScheduleLocalNotification(notification);
            Log("ScheduleLocalNotification called for Android!");
        }

        public void CancelNotification(string notificationID)
        {
            int theID = GetHashedID(notificationID);
            AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.CancelLocalNotification(theID, true);
            Log("CancelNotification CALLED for Android !");
        }

        public void CancelAllNotifications()
        {

            AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.CancelAllLocalNotifications();
            Log("CancelAllNotifications CALLED for Android!");
        }

        public void HandleOnPause(bool pauseStatus)
        {
            Log("HandleOnPause isn't implemented for Android yet! May not need to be");
        }

        void OnNotificationIdLoaded(int notificationId)
        {
            Log("App was launched with notification id: " + notificationId);
            // -1 is skipped; any other launching ID has its notification cancelled.
            if (notificationId != -1)
            {
                AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.CancelLocalNotification(notificationId, true);
            }
        }

        void Log(string msg)
        {
            // With no parent, the message is dropped.
            if (null != _parent)
            {
                _parent.Log(msg);
            }
        }

        /// <summary>
        /// A null id throws from GetHashCode, and different strings can hash to the same ID.
        /// </summary>
        private int GetHashedID(string id)
        {
            return id.GetHashCode();
        }
    }
}
