/*
 * Camera anchor that, when none is assigned at Awake, uses the first tk2dCamera found and logs a
 * warning if several exist.
 */
using UnityEngine;

public class UIAnchor : tk2dCameraAnchor
{
	[ExecuteInEditMode]
	private void Awake()
	{
		if (AnchorCamera == null)
		{
			tk2dCamera[] array = Object.FindObjectsOfType<tk2dCamera>();
			AnchorCamera = array[0].GetComponent<Camera>();
			if (array.Length > 1)
			{
				Debug.LogWarningFormat("More than one tk2dCamera found, used first found '{0}'", AnchorCamera.name);
			}
		}
	}
}
