// Stand-in for the UniAndroidPermission plugin (UniAndroidPermission, AndroidPermission): every
// permission is granted.
using System;
using ServiceStandIns;

public enum AndroidPermission
{
	WRITE_EXTERNAL_STORAGE = 23
}

public static class UniAndroidPermission
{
	public static bool IsPermitted(AndroidPermission permission)
	{
		return true;
	}

	public static bool ShouldRequestPermission(AndroidPermission permission)
	{
		return !IsPermitted(permission);
	}

	public static bool shouldShowRequestPermissionRationale(AndroidPermission permission)
	{
		return false;
	}

	/// <summary>
	/// No dialog here: onAllow runs next frame, onDeny never.
	/// </summary>
	public static void RequestPermission(AndroidPermission permission, Action onAllow = null, Action onDeny = null)
	{
		if (onAllow != null)
		{
			NextFrame.Run(onAllow);
		}
	}
}
