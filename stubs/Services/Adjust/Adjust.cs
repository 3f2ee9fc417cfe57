// Stand-in for the Adjust SDK (com.adjust.sdk: Adjust, AdjustConfig, AdjustEvent, AdjustEnvironment),
// beside the SDK's callback classes that are in src/com/adjust/sdk: logs what it is sent
// (Debug.Log) and sends nothing.
using System.Collections.Generic;
using UnityEngine;

namespace com.adjust.sdk
{
	public enum AdjustEnvironment
	{
		Sandbox,
		Production
	}

	public class AdjustConfig
	{
		private readonly string _appToken;
		private readonly AdjustEnvironment _environment;

		public AdjustConfig(string appToken, AdjustEnvironment environment)
		{
			_appToken = appToken;
			_environment = environment;
		}

		public override string ToString()
		{
			return _appToken + " (" + _environment + ")";
		}
	}

	public class AdjustEvent
	{
		private readonly List<string> _details = new List<string>();

		public AdjustEvent(string eventToken)
		{
			_details.Add(eventToken);
		}

		public void setRevenue(double amount, string currency)
		{
			_details.Add("revenue=" + amount + " " + currency);
		}

		public void addCallbackParameter(string key, string value)
		{
			_details.Add(key + "=" + value);
		}

		public override string ToString()
		{
			return string.Join(" ", _details.ToArray());
		}
	}

	public static class Adjust
	{
		public static void start(AdjustConfig config)
		{
			Debug.Log("Adjust start: " + config);
		}

		public static void trackEvent(AdjustEvent adjustEvent)
		{
			Debug.Log("Adjust event: " + adjustEvent);
		}
	}
}
