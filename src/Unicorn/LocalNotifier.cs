using System;
using System.Collections;
using CMS;
using UnityEngine;

namespace Unicorn
{
    public class LocalNotifier : MonoBehaviour
    {
        private ILocalNotifications _notifier;

        private string kEnergyNotificationID = "energyNotificationID";

        #region Monobehaviours Methods
        private void Awake()
        {
#if UNITY_IOS
            _notifier = new LocalNotificationsIOS(this);
#else
            _notifier = new LocalNotificationsAndroid(this);
#endif

        }

        private void OnApplicationPause(bool pauseStatus)
        {
            _notifier.HandleOnPause(pauseStatus);
        }

        #endregion


        #region Public

        public void CancelNotification(string notificationID)
        {
            _notifier.CancelNotification(notificationID);
        }

        public void CancelAllNotifications()
        {
            _notifier.CancelAllNotifications();
        }

        void ScheduleLocalNotification(int secondsFromNow, string notificationID, string title, string message)
        {
            string titleToDisplay = Localisation.Localiser.Localise(title);
            message = Localisation.Localiser.Localise(message);

            Log("title is = " + titleToDisplay + ", msg = " + message);
            _notifier.ScheduleLocalNotification(secondsFromNow, notificationID, titleToDisplay, message);
        }

        public void ScheduleEnergyFullInXSeconds(int seconds)
        {
            ScheduleLocalNotification(seconds, kEnergyNotificationID, "notification_energy_title", "notification_energy_msg");
        }

        public void CancelEnergyFullNotification()
        {
            CancelNotification(kEnergyNotificationID);
        }

        public void ScheduleAnalysisCompleteNotification(CaseElement caseTaskForAnalysis)
        {
            int? secondsRemaining = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.GetAnalysisTimeRemaining(caseTaskForAnalysis);
            if (secondsRemaining != null)
            {
                Log("ScheduleAnalysisCompleteNotification called with, " + secondsRemaining.Value + "s remaining");
                ScheduleLocalNotification(secondsRemaining.Value, caseTaskForAnalysis.Id, "notification_analysis_title", "notification_analysis_msg");
            }
        }
        public void CompleteAnalysis(CaseElement caseTaskAnalysed)
        {
            _notifier.CancelNotification(caseTaskAnalysed.Id);
        }

        public void UpdateEnergyNotification()
        {
            int secondsRemaining = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.CalculateSecondsUntilEnergyFull();
            if (secondsRemaining > 2)
            {
                //Added 1 second delay to make sure cancel is successful before rescheduling.
                StartCoroutine(CancelThenRescheduleEnergyNotificationRoutine(secondsRemaining));
            }
            else
            {
                CancelEnergyFullNotification();
            }
        }

        public void OnEnergyChanged(int oldValue, int newValue)
        {
            int secondsRemaining = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.CalculateSecondsUntilEnergyFull();
            Log("OnEnergyChanged called for local notifications, " + secondsRemaining + "s remaining");
            UpdateEnergyNotification();
        }

        public void Log(string msg)
        {
        }
        #endregion

        private void ScheduleEnergyNotification(int secondsRemaining)
        {
            Log("ScheduleEnergyNotification called for local notifications, " + secondsRemaining + "s remaining");
            ScheduleLocalNotification(secondsRemaining, kEnergyNotificationID, "notification_energy_title", "notification_energy_msg");
        }

        private IEnumerator CancelThenRescheduleEnergyNotificationRoutine(int secondsRemaining)
        {
            _notifier.CancelNotification(kEnergyNotificationID);
            yield return new WaitForSeconds(1.0f);
            ScheduleEnergyNotification(secondsRemaining - 1);
        }

        public void ScheduleHappyHourNotification(DateTime timeUtc, string notificationID, string message)
        {
            int secondsUntilCurse = (int)(timeUtc - System.DateTime.UtcNow).TotalSeconds;
            _notifier.ScheduleLocalNotification(secondsUntilCurse, notificationID, Localisation.Localiser.Localise("happy_hour_notification_title"), message);
        }
    }
}
