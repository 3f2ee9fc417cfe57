// Stand-in for the Fabric Crashlytics SDK (Fabric.Crashlytics.Crashlytics): logs what it is sent
// (Debug.Log) and sends nothing.
using UnityEngine;

namespace Fabric.Crashlytics
{
	public static class Crashlytics
	{
		public static void SetUserIdentifier(string identifier)
		{
			Debug.Log("Crashlytics user: " + identifier);
		}

		public static void SetKeyValue(string key, string value)
		{
			Debug.Log("Crashlytics " + key + " = " + value);
		}

		public static void RecordCustomException(string name, string reason, string stackTraceString)
		{
			Debug.Log("Crashlytics exception " + name + ": " + reason + "\n" + stackTraceString);
		}
	}
}
