// Stand-in for the Android Native plugin (AndroidNativePlugin: SA.Pattern.Singleton<T>,
// AndroidNotificationManager, AndroidNotificationBuilder, AndroidNativeUtility), beside AMMSettings in
// src/AndroidNativePlugin. Scheduled notifications are kept in a list (cancelling removes them); the
// app is never launched from a notification; storage paths come from Application.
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

		public void ScheduleLocalNotification(AndroidNotificationBuilder builder)
		{
			CancelLocalNotification(builder.Id);
			ScheduledNotifications.Add(builder);
		}

		public void CancelLocalNotification(int id, bool clearFromPrefs = true)
		{
			ScheduledNotifications.RemoveAll(n => n.Id == id);
		}

		public void CancelAllLocalNotifications()
		{
			ScheduledNotifications.Clear();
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
