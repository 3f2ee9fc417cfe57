// Stand-in for the Android Native plugin (AndroidNativePlugin: SA.Pattern.Singleton<T>,
// AndroidNotificationManager, AndroidNotificationBuilder, AndroidNativeUtility), beside AMMSettings in
// src/AndroidNativePlugin. Scheduled notifications are kept in a list (cancelling removes them), and
// each one scheduled or cancelled is logged as the device would show it (id, when due, title, text);
// the app is never launched from a notification; storage paths come from Application.
using System;
using System.Collections.Generic;
using ServiceStandIns;
using UnityEngine;

namespace AndroidNativePlugin.SA.Pattern
{
	public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T s_instance;

		public static T Instance
		{
			get
			{
				if (s_instance == null)
				{
					s_instance = FindObjectOfType<T>();
				}
				if (s_instance == null)
				{
					GameObject go = new GameObject(typeof(T).Name);
					DontDestroyOnLoad(go);
					s_instance = go.AddComponent<T>();
				}
				return s_instance;
			}
		}
	}
}

namespace AndroidNativePlugin
{
	public class AndroidNotificationBuilder
	{
		public int Id { get; private set; }
		public string Title { get; private set; }
		public string Message { get; private set; }
		public int Time { get; private set; }

		public AndroidNotificationBuilder(int id, string title, string message, int time)
		{
			Id = id;
			Title = title;
			Message = message;
			Time = time;
		}
	}

	public class AndroidNotificationManager : SA.Pattern.Singleton<AndroidNotificationManager>
	{
		/// <summary>Raised with the id of the notification the app was launched from; never raised here.</summary>
		public event Action<int> OnNotificationIdLoaded;

		public readonly List<AndroidNotificationBuilder> ScheduledNotifications = new List<AndroidNotificationBuilder>();

		// When it is due: at the given seconds from now, on the device's clock.
		private readonly Dictionary<AndroidNotificationBuilder, DateTime> _due = new Dictionary<AndroidNotificationBuilder, DateTime>();

		// A notification of the same id is replaced.
		public void ScheduleLocalNotification(AndroidNotificationBuilder builder)
		{
			ScheduledNotifications.RemoveAll(n => n.Id == builder.Id);
			ScheduledNotifications.Add(builder);
			_due[builder] = DateTime.Now.AddSeconds(builder.Time);
			Show("scheduled in " + builder.Time + " s", builder);
		}

		public void CancelLocalNotification(int id, bool clearFromPrefs = true)
		{
			foreach (AndroidNotificationBuilder n in ScheduledNotifications.FindAll(n => n.Id == id)) Cancel(n);
		}

		public void CancelAllLocalNotifications()
		{
			foreach (AndroidNotificationBuilder n in ScheduledNotifications.ToArray()) Cancel(n);
		}

		private void Cancel(AndroidNotificationBuilder builder)
		{
			ScheduledNotifications.Remove(builder);
			Show("cancelled", builder);
			_due.Remove(builder);
		}

		// What the device would show of it: its id, when it is due, its title and text.
		private void Show(string what, AndroidNotificationBuilder n)
		{
			Debug.Log("Notification " + n.Id + " " + what + ", due " + _due[n].ToString("yyyy-MM-dd HH:mm:ss") + ": \"" + n.Title + "\" \"" + n.Message + "\"");
		}
	}

	public class AndroidNativeUtility : SA.Pattern.Singleton<AndroidNativeUtility>
	{
		public static event Action<string> ExternalStoragePathLoaded;
		public static event Action<string> InternalStoragePathLoaded;

		public void GetExternalStoragePath()
		{
			string path = Application.persistentDataPath;
			NextFrame.Run(() => { if (ExternalStoragePathLoaded != null) ExternalStoragePathLoaded(path); });
		}

		public void GetInternalStoragePath()
		{
			string path = Application.persistentDataPath;
			NextFrame.Run(() => { if (InternalStoragePathLoaded != null) InternalStoragePathLoaded(path); });
		}
	}
}
