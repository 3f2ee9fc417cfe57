/*
 * Contract for a loading screen: callback-driven fades, a progress bar and hint text.
 */
using System;

using UnityEngine;

using CMS;

public interface ILoadingContent
{
	void FadeIn(Action onComplete);
	void ProgressLoadingBar(float loadingFraction);
	void FadeOut(Action onComplete);
	void DisplayHint(string hint);
	Transform GetTransform();
}
