using System;
using System.Collections.Generic;
using Rennelor.Tools.Net;
using UnityEngine;

namespace Rennelor.Tools.Gamefuel
{
	/// <summary>
	/// Buffers analytics events (kept in PlayerPrefs until sent) and posts them in batches, as a JSON
	/// array, to the analytics URL through the Connector. Track sends an event; Store sends values
	/// to be stored against the player (e.g. the "set" event).
	/// </summary>
	public class GamefuelAnalytics : EventBuffer
	{
		private const string kPlayerPrefsId = "GamefuelAnalytics-PendingEvents";
		private const int kMaxEventsPerBatch = 50;

		private const string kMethodTrack = "track";
		private const string kMethodStore = "store";

		private readonly string m_appId;
		private readonly string m_appVersion;
		private int m_batchSize;

		public GamefuelAnalytics(string apiUrl, string appId, string appVersion, bool localMode)
		{
			m_appId = appId;
			m_appVersion = appVersion;
			SetUp(kPlayerPrefsId, apiUrl, localMode);
		}

		public void Track(string type, Dictionary<string, object> properties)
		{
			Push(new AnalyticsEvent(NewEventJson(kMethodTrack, type, properties)));
		}

		public void Store(string type, Dictionary<string, object> properties)
		{
			Push(new AnalyticsEvent(NewEventJson(kMethodStore, type, properties)));
		}

		private Dictionary<string, object> NewEventJson(string method, string type, Dictionary<string, object> properties)
		{
			return new Dictionary<string, object>
			{
				{ "app_id", m_appId },
				{ "app_version", m_appVersion },
				{ "method", method },
				{ "type", type },
				{ "timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
				{ "properties", properties ?? new Dictionary<string, object>() }
			};
		}

		protected override void ParsePendingEvents(List<object> listOfItems)
		{
			foreach (object item in listOfItems)
			{
				var json = item as Dictionary<string, object>;
				if (json != null)
				{
					Push(new AnalyticsEvent(json));
				}
			}
		}

		protected override void SubmitData()
		{
			m_batchSize = Math.Min(m_bufferedEvents.Count, kMaxEventsPerBatch);
			string userAgent = "Gamefuel/" + GamefuelCMS.Version + " (" + m_appId + " " + m_appVersion + "; " + SystemInfo.operatingSystem + ")";
			Connector.Instance.SubmitAnalytic(userAgent, m_apiUrl, ToByteArray(), m_batchSize, BatchSentCallback);
		}

		/// <summary>
		/// The oldest events, up to one batch; BatchSentCallback removes that many on success.
		/// </summary>
		protected override List<object> GetJsonForSending()
		{
			var batch = new List<object>(m_batchSize);
			for (int i = 0; i < m_batchSize; i++)
			{
				batch.Add(m_bufferedEvents[i].GenerateJsonForSaving());
			}
			return batch;
		}

		private class AnalyticsEvent : IBufferedEvent
		{
			private readonly Dictionary<string, object> m_json;

			public AnalyticsEvent(Dictionary<string, object> json)
			{
				m_json = json;
			}

			public object GenerateJsonForSaving()
			{
				return m_json;
			}
		}
	}
}
