/*
 * Fades a full-screen backdrop of sprites and particle effects in and out, or shows it at once.
 * The public calls set the _fadingIn and _fadingOut flags and start a per-frame coroutine that
 * scales the alpha of every child sprite. A later call clears the flag that an earlier coroutine
 * checks, so the earlier loop leaves on its next frame. Particles start only when a fade-in
 * finishes or on an instant show, and they are stopped and cleared as soon as a fade-out begins.
 * The object deactivates itself at the end of a fade-out, and any show or fade-in call activates
 * it again.
 */
using Unicorn.Gateway;
using System.Collections;
using System.Collections.Generic;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

// ===== AbstractBackground.cs =====
public class AbstractBackground : MonoBehaviour
{
	private GameObject _abstractBG;
	private SpriteRenderer[] _abstractBGRenderers;
	private ParticleSystem[] _abstractBGParticleSystems;
	private bool _abstractBGShowing;
	private bool _fadingOut;
	private bool _fadingIn;

	/// <summary>
	/// False during a fade-in until it completes, and false as soon as a fade-out starts, even
	/// though the sprites are still visible.
	/// </summary>
	public bool Showing { get { return _abstractBGShowing && !_fadingOut; } }
	public bool FadingOut { get { return _fadingOut; } }

	private void Awake()
	{
		// Passing true also collects renderers and particle systems on inactive children, so later
		// fades reach them whether or not they are enabled.
		_abstractBGRenderers = GetComponentsInChildren<SpriteRenderer>(true);
		_abstractBGParticleSystems = GetComponentsInChildren<ParticleSystem>(true);
	}

	public void ShowBackgroundInstantly()
	{
		// Stops any running fade so it cannot overwrite the alpha set below or deactivate the
		// object afterwards.
		StopAllCoroutines();
		// Runs before the flags change, because it decides from the previous state whether the
		// backdrop was already up.
		PlayTransitionSoundIfNotActive();
		_fadingIn = false;
		_fadingOut = false;
		_abstractBGShowing = true;
		gameObject.SetActive(true);
		SetRendererAlpha(1.0f);
		PlayParticleFX();
	}

	private void PlayTransitionSoundIfNotActive()
	{
		// Dont play transition sound if the BG is already showing
		if(!_abstractBGShowing || _fadingOut)
		{
			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.FadeTransition);
		}
	}

	public void FadeInAbstractBackground(float fadeInDuration, System.Action onFadeComplete = null, float targetAlpha = 1.0f)
	{
		PlayTransitionSoundIfNotActive();
		_fadingIn = true;
		_fadingOut = false;
		gameObject.SetActive(true);
		// StartCoroutine needs the object active, hence SetActive first; stopping here also
		// cancels a pending fade-out, whose callback then never runs.
		StopAllCoroutines();
		StartCoroutine(FadeInAbstractBackgroundCoroutine(fadeInDuration, onFadeComplete, targetAlpha));
	}

	private IEnumerator FadeInAbstractBackgroundCoroutine(float fadeInDuration, System.Action onFadeComplete, float targetAlpha)
	{
		float timer = 0.0f;

		// Alpha grows linearly: with a 2 s duration and targetAlpha 1, the sprites sit at 0.25
		// after 0.5 s of frames. A duration of 0 skips the loop, so alpha is left unchanged and
		// the fade completes at once.
		while(timer < fadeInDuration)
		{
			if(!_fadingIn)
			{
				break;
			}

			timer += Time.deltaTime;

			SetRendererAlpha((timer / fadeInDuration) * targetAlpha);

			yield return null;
		}

		// When a fade-out has cleared _fadingIn, the particles and the showing state are left
		// alone, but the caller's callback below still runs.
		if(_fadingIn)
		{
			PlayParticleFX();
			_abstractBGShowing = true;
			_fadingIn = false;
		}

		if(onFadeComplete != null)
		{
			onFadeComplete();
		}
	}

	public void FadeOutAbstractBackground(float fadeOutDuration, System.Action onFadeComplete = null, float startAlpha = 1.0f)
	{
		_fadingIn = false;
		_fadingOut = true;
		StopAndClearParticleFX();

		// Coroutines cannot start on an inactive object; in that case the flags stay as set above
		// and onFadeComplete is not invoked.
		if(gameObject.activeInHierarchy)
		{
			StartCoroutine(FadeOutAbstractBackgroundCoroutine(fadeOutDuration, onFadeComplete, startAlpha));
		}
		else
		{
			Debug.LogWarning("Did not start fade out routine as abstract background was already disabled");
		}
	}

	private IEnumerator FadeOutAbstractBackgroundCoroutine(float fadeOutDuration, System.Action onFadeComplete, float startAlpha)
	{
		// Counts down, so with a 1 s duration and startAlpha 1 the alpha is 0.75 after 0.25 s.
		float timer = fadeOutDuration;

		while(timer > 0.0f)
		{
			if(!_fadingOut)
			{
				break;
			}

			timer -= Time.deltaTime;

			SetRendererAlpha((timer / fadeOutDuration) * startAlpha);

			yield return null;
		}

		if(_fadingOut)
		{
			_abstractBGShowing = false;
			_fadingOut = false;
		}

		if(onFadeComplete != null)
		{
			onFadeComplete();
		}

		// Runs after the callback, so the callback still sees the object active.
		gameObject.SetActive(false);
	}

	private void SetRendererAlpha(float alpha)
	{
		for(int i = 0; i < _abstractBGRenderers.Length; i++)
		{
			_abstractBGRenderers[i].color = _abstractBGRenderers[i].color.WithA(alpha);
		}
	}

	private void DecreaseRendererAlpha(float alpha)
	{
		for(int i = 0; i < _abstractBGRenderers.Length; i++)
		{
			float currentAlpha = _abstractBGRenderers[i].color.a;

			if(alpha < currentAlpha)
			{
				_abstractBGRenderers[i].color = _abstractBGRenderers[i].color.WithA(alpha);
			}
		}
	}

	private void IncreaseRendererAlpha(float alpha)
	{
		for(int i = 0; i < _abstractBGRenderers.Length; i++)
		{
			float currentAlpha = _abstractBGRenderers[i].color.a;

			if(alpha > currentAlpha)
			{
				_abstractBGRenderers[i].color = _abstractBGRenderers[i].color.WithA(alpha);
			}
		}
	}

	private void PlayParticleFX()
	{
		for(int i = 0; i < _abstractBGParticleSystems.Length; i++)
		{
			_abstractBGParticleSystems[i].Play();
		}
	}

	private void StopAndClearParticleFX()
	{
		for(int i = 0; i < _abstractBGParticleSystems.Length; i++)
		{
			_abstractBGParticleSystems[i].Stop();
			// Clear(true) also empties child systems, so no leftover particles stay visible while
			// the sprites fade.
			_abstractBGParticleSystems[i].Clear(true);
		}
	}
}
