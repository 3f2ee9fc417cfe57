/*
 * Shows and hides a two-part loading indicator, and in modal mode it blocks input by enabling the
 * object's collider. Show with a positive delay starts a coroutine that turns the icons on after
 * waiting.
 */
using UnityEngine;
using System.Collections;

public class Spinner : MonoBehaviour {

	public GameObject spinnerIcon;
	public GameObject innerIcon;

	private Collider spinnerCollider;

	void Awake()
	{
		spinnerCollider = GetComponent<Collider>();
		Hide();
	}

	public void Show(bool modal = false, float waitForSeconds = 0)
	{
		if (spinnerCollider != null)
			spinnerCollider.enabled = modal;

		// When either icon is missing, even a zero delay goes to the coroutine, which checks the
		// icons again.
		if (waitForSeconds <= 0 && spinnerIcon != null && innerIcon != null)
		{
			spinnerIcon.SetActive(true);
			innerIcon.SetActive(true);
		}
		else
			StartCoroutine("ShowSpinner", waitForSeconds);
	}

	public void Hide()
	{
		// Stopping by name matches the coroutine started by name in Show, so a spinner hidden
		// before its delay ends never appears.
		StopCoroutine("ShowSpinner");

		if (spinnerCollider != null)
			spinnerCollider.enabled = false;

		if (spinnerIcon != null && innerIcon != null)
		{
			spinnerIcon.SetActive(false);
			innerIcon.SetActive(false);
		}
	}

	IEnumerator ShowSpinner(float secondsToWait = 0)
	{
		yield return new WaitForSeconds(secondsToWait);

		if (spinnerIcon != null && innerIcon != null)
		{
			spinnerIcon.SetActive(true);
			innerIcon.SetActive(true);
		}
	}
}
