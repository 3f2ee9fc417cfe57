/*
 * Drives a paper dissolve by tweening the "_Cutoff" float on the paper material. StartTransition
 * raises the cutoff from 0 to 1 over 0.15 seconds and calls firstHalfDone. It then lowers the
 * cutoff from 1 to 0 over 0.85 seconds and calls transitionOver. PlayInitialReveal lowers the
 * cutoff from 1 to 0 after a delay and then deactivates the object. isPaperDissolving stays true
 * while either sequence runs.
 */
using System;
using UnityEngine;

public class CaseHubPaperDissolve : MonoBehaviour
{
	[SerializeField]
	private Renderer paperRenderer;

	public bool isPaperDissolving;

	private float _cutOff;

	private void Awake()
	{
		isPaperDissolving = false;
		_cutOff = 1f;
	}

	public void StartTransition(Action firstHalfDone, Action transitionOver)
	{
		isPaperDissolving = true;
		// Plain alpha mode is switched on only for the rising half and switched off again before
		// the falling half starts.
		paperRenderer.material.SetFloat("_IsPlainAlphaMode", 1f);
		_cutOff = 0f;
		LeanTween.value(base.gameObject, 0f, 1f, 0.15f).setOnUpdate(delegate(float value)
		{
			_cutOff = value;
			paperRenderer.material.SetFloat("_Cutoff", _cutOff);
		}).setOnComplete((Action)delegate
		{
			if (firstHalfDone != null)
			{
				firstHalfDone();
			}
			paperRenderer.material.SetFloat("_IsPlainAlphaMode", 0f);
			// The second tween is started from the first tween's completion handler, so the two
			// halves run strictly one after the other.
			LeanTween.value(base.gameObject, 1f, 0f, 0.85f).setOnUpdate(delegate(float value)
			{
				_cutOff = value;
				paperRenderer.material.SetFloat("_Cutoff", _cutOff);
			}).setOnComplete((Action)delegate
			{
				isPaperDissolving = false;
				if (transitionOver != null)
				{
					transitionOver();
				}
			});
		});
	}

	public void PlayInitialReveal(float delay = 0.2f)
	{
		isPaperDissolving = true;
		_cutOff = 1f;
		LeanTween.value(base.gameObject, 1f, 0f, 1.35f).setOnUpdate(delegate(float value)
		{
			_cutOff = value;
			paperRenderer.material.SetFloat("_Cutoff", _cutOff);
		})
			.setDelay(delay)
			.setOnComplete((Action)delegate
			{
				isPaperDissolving = false;
				// The reveal hides its own GameObject when it finishes, so it must be reactivated
				// before it can run again.
				base.gameObject.SetActive(value: false);
			});
	}

	public void SetCutoff(float cutoff)
	{
		_cutOff = cutoff;
		paperRenderer.material.SetFloat("_Cutoff", _cutOff);
	}
}
