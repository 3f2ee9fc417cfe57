using System.Collections.Generic;
using MiniJSON;
using UnityEngine;
using System.Text;

namespace Rennelor.Tools.Net
{
	/// <summary>
	/// Abstract class that provides buffering functionality.
	/// </summary>
	public abstract class EventBuffer
	{
		protected string m_playerPrefsId;
		protected string m_apiUrl;
		protected bool m_localMode;
		protected int m_errorLimit;

		protected bool m_setUpRan;

		protected List<IBufferedEvent> m_bufferedEvents;
		protected bool m_restoringEvents;
		protected bool m_isSubmitting;
		protected int m_numErrors;
		protected bool m_errorLimitHit;

		protected abstract void ParsePendingEvents(List<object> listOfItems);
		protected abstract void SubmitData();
		protected abstract List<object> GetJsonForSending();

		protected EventBuffer()
		{
		}

		protected void SetUp(string playerPrefsId, string apiUrl, bool localMode, int errorLimit=5)
		{
			m_playerPrefsId = playerPrefsId;
			m_apiUrl = apiUrl;
			m_localMode = localMode;
			m_errorLimit = errorLimit;

			m_isSubmitting = false;
			m_bufferedEvents = new List<IBufferedEvent>();
			m_numErrors = 0;
			m_errorLimitHit = false;
			m_setUpRan = true;
			
			// restore events from PlayerPrefs
			RestorePendingEvents();
		}

		private void RestorePendingEvents()
		{
			// Stops Push from saving and submitting for every restored event; one TrySubmit
			// follows the restore instead.
			m_restoringEvents = true;
			var pendingEventsJson = PlayerPrefs.GetString(m_playerPrefsId);

			if (!string.IsNullOrEmpty(pendingEventsJson))
			{
				// parse into a group of event JSON objects
				var listOfItems = Json.Deserialize(pendingEventsJson) as List<object>;

				if (listOfItems != null)
				{
					// try to parse each item into an event
					ParsePendingEvents(listOfItems);
				}
			}

			m_restoringEvents = false;

			// immediately try to send
			TrySubmit();
		}

		/// <summary>
		/// Pushes an event to the buffer.
		/// </summary>
		/// <param name="e">E.</param>
		protected void Push(IBufferedEvent e)
		{
			// The event is always added, even while restoring, so ParsePendingEvents can rebuild
			// the buffer through Push without saving or sending each item.
			m_bufferedEvents.Add(e);
			if (m_restoringEvents)
				return;
			// Saving before submitting keeps the event on disk if the send never completes.
			Save();
			TrySubmit();
		}

		/// <summary>
		/// Save state to PlayerPrefs.
		/// </summary>
		private void Save()
		{
			// build json object with all pending events as array member
			var pendingEventsList = new List<object>();
			foreach (var e in m_bufferedEvents)
			{
				pendingEventsList.Add(e.GenerateJsonForSaving());
			}

			var pendingEventsJson = Json.Serialize(pendingEventsList);

			// save to prefs
			PlayerPrefs.SetString(m_playerPrefsId, pendingEventsJson);
			PlayerPrefs.Save();
		}

		private void TrySubmit()
		{
			// With localMode, after the error limit or with no network, events stay buffered and
			// saved but nothing is sent.
			if (!m_isSubmitting &&
				!m_localMode &&
				!m_errorLimitHit &&
				Application.internetReachability != NetworkReachability.NotReachable &&
				HasPendingEvents())
			{
				// Set before SubmitData, so a result callback that runs inside it clears the flag.
				m_isSubmitting = true;
				SubmitData();
			}
		}

		public void BatchSentCallback(Connector.LoadDataResult result)
		{
			if (result.m_success)
			{
				// remove first n items from buffer
				m_bufferedEvents.RemoveRange(0, result.m_numBatchEvents);

				// save to prefs
				Save();
			}
			else
			{
				m_numErrors++;

				// m_numErrors is never reset, so the limit counts failures for the whole lifetime
				// of this object, not in a row.
				if (m_numErrors >= m_errorLimit)
				{
					// bail out if we have had too many errors
					m_errorLimitHit = true;
				}
			}

			// Cleared before TrySubmit so the next batch can start straight away.
			m_isSubmitting = false;

			// send next batch if there is one
			TrySubmit();
		}

		public void ClearAllEvents()
		{
			m_bufferedEvents.Clear();
			Save();
		}

		public virtual byte[] ToByteArray()
		{
			var jsonObject = GetJsonForSending();
			var jsonString = Json.Serialize(jsonObject);
			return Encoding.UTF8.GetBytes(jsonString);
		}

		public int GetNumberOfEventsInBuffer()
		{
			return m_bufferedEvents.Count;
		}

		protected bool HasPendingEvents()
		{
			return (GetNumberOfEventsInBuffer() > 0);
		}
	}
}
