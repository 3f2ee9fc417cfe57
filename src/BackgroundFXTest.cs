/*
 * Debug overlay that shows the FPS from an FPSCounter on the same object, in red below 10, orange
 * below 17, yellow below 25 and green otherwise, with a toggle that swaps between two quality
 * objects.
 */
using UnityEngine;
using Rennelor.Library;

public class BackgroundFXTest : MonoBehaviour {
	[SerializeField] GameObject _highQuality;
	[SerializeField] GameObject _lowQuality;

	FPSCounter	_fpsScript;	
	bool		_showLowQuality;

	void Awake () {
		_fpsScript = GetComponent<FPSCounter>();
	}

	void OnGUI() {
		GUIStyle fpsStyle = new GUIStyle(GUI.skin.label);
		if (_fpsScript.CurrentFPS < 10) {
			fpsStyle.normal.textColor = Color.red;
		} else if (_fpsScript.CurrentFPS < 17) {
			fpsStyle.normal.textColor = Color.Lerp(Color.red, Color.yellow, 0.5f);
		} else if (_fpsScript.CurrentFPS < 25) {
			fpsStyle.normal.textColor = Color.yellow;
		} else {
			fpsStyle.normal.textColor = Color.green;
		}

		GUILayout.Label("Current FPS: " + _fpsScript.CurrentFPS.ToString("F2"), fpsStyle);
		bool prevShowLowQuality = _showLowQuality;
		_showLowQuality = GUILayout.Toggle(_showLowQuality, "Low Quality");
		// Objects switch only when the toggle changes, so the scene's initial setup stays until
		// the toggle is first used.
		if (prevShowLowQuality != _showLowQuality) {
			_lowQuality.SetActive(_showLowQuality);
			_highQuality.SetActive(!_showLowQuality);
		}
	}
}
