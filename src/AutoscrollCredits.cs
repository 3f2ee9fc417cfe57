using UnityEngine;

public class AutoscrollCredits : MonoBehaviour
{
	[SerializeField]
	private Transform Content;
	// Variables
	private float _contentLength;
	private bool _isAutoscrollActive;

	/// <summary>
	/// Sets the content length.
	/// </summary>
	/// <param name="newContentLength">New content length.</param>
	public void SetContentLength (float newContentLength)
	{
		// Scrolling only begins once a length is set, so the content stays put until then.
		_isAutoscrollActive = true;
		_contentLength = newContentLength - 0.3f;
	}

	// Update is called once per frame
	private void Update ()
	{
		// Content rises at 0.3 units per second while its y lies between -1 and the stored length
		// minus 0.3.
		if (_isAutoscrollActive && Content.position.y > -1 && Content.position.y < _contentLength) {
			Content.position += Vector3.up * 0.3f * Time.deltaTime;
		}
	}
}
