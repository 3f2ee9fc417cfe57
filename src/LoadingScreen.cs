/*
 * Singleton that sequences a loading screen from two child instances it builds in Awake: a
 * transition object and a loading-content prefab loaded from resources. ShowLoadingScreen
 * activates the screen, shows the transition with a sound, waits 0.3 s, then shows a random tip,
 * fades the content in and takes over the Android back button. Kill fades the content out if it
 * was shown, deactivates the screen, resets both flags and releases the back button before calling
 * back. A render-blocker count hides both children while any blocker is held.
 */
using System.Collections;
using AndroidNativePlugin;
using Localisation;
using Rennelor;
using Unicorn;
using UnityEngine;

public class LoadingScreen : MonoBehaviourSingleton<LoadingScreen>
{
	[SerializeField]
	private GameObject TransitionPortKey;

	private GameObject _transitionPortKeyGameObject;

	private GameObject _loadingContentGameObject;

	private ILoadingContent _loadingContent;

	/// <summary>
	/// Set true only after the 0.3 s transition wait and cleared by WaitToKill; Kill uses it to
	/// decide whether a fade-out is needed.
	/// </summary>
	private bool _loadingScreenActive;

	/// <summary>
	/// Set true at the moment ShowLoadingScreen is called, before the content appears.
	/// </summary>
	private bool _loadingStarted;

	private int _renderBlockerCount;

	public void AddRenderBlocker()
	{
		// Only the first blocker hides the children and only removing the last shows them again,
		// so two adds need two removes.
		if (_renderBlockerCount == 0)
		{
			_transitionPortKeyGameObject.gameObject.SetActive(value: false);
			_loadingContentGameObject.gameObject.SetActive(value: false);
		}
		_renderBlockerCount++;
	}

	public void RemoveRenderBlocker()
	{
		_renderBlockerCount--;
		if (_renderBlockerCount == 0)
		{
			// Both children are made active again whatever state they were in before the first
			// blocker.
			_transitionPortKeyGameObject.gameObject.SetActive(value: true);
			_loadingContentGameObject.gameObject.SetActive(value: true);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		_transitionPortKeyGameObject = Object.Instantiate(TransitionPortKey);
		_transitionPortKeyGameObject.SetActive(value: false);
		_transitionPortKeyGameObject.transform.parent = base.transform;
		_transitionPortKeyGameObject.transform.localPosition = Vector3.zero;
		// The loaded prefab must carry a component implementing ILoadingContent, which is read
		// straight after.
		_loadingContentGameObject = (GameObject)Object.Instantiate(Resources.Load("UI/Loading/UI_1920x1080"));
		_loadingContentGameObject.SetActive(value: false);
		_loadingContent = _loadingContentGameObject.GetComponent<ILoadingContent>();
		_loadingContent.GetTransform().parent = base.transform;
		_loadingContent.GetTransform().localPosition = Vector3.zero;
		// The screen stays inactive until ShowLoadingScreen.
		base.gameObject.SetActive(value: false);
	}

	public void Kill(System.Action onComplete = null)
	{
		// If the content never became active, no fade runs and onComplete is called at once;
		// deactivating also stops a coroutine still waiting in ShowLoadingScreenCoroutine.
		if (_loadingScreenActive)
		{
			StartCoroutine(WaitToKill(onComplete));
		}
		else
		{
			base.gameObject.SetActive(value: false);
			if (onComplete != null)
			{
				onComplete();
			}
		}
	}

	private IEnumerator WaitToKill(System.Action onComplete = null)
	{
		// The FadeOut callback clears this flag; the loop polls it once per frame until the fade
		// finishes.
		bool isScreenFadingOut = true;
		_loadingContent.FadeOut(delegate
		{
			isScreenFadingOut = false;
		});
		while (isScreenFadingOut)
		{
			yield return new WaitForEndOfFrame();
		}
		base.gameObject.SetActive(value: false);
		_loadingScreenActive = false;
		_loadingStarted = false;
		MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.ClearBackbutton(BlockerFunction);
		// Runs after the object is deactivated and the flags are reset, so it may show the screen
		// again for the next load.
		if (onComplete != null)
		{
			onComplete();
		}
	}

	public void ShowLoadingScreen(System.Action callback)
	{
		base.gameObject.SetActive(value: true);
		_loadingContentGameObject.SetActive(value: false);
		_transitionPortKeyGameObject.SetActive(value: false);
		_loadingStarted = true;
		// Started by name, so the string must match the coroutine method's name.
		StartCoroutine("ShowLoadingScreenCoroutine", callback);
	}

	private IEnumerator ShowLoadingScreenCoroutine(System.Action callback)
	{
		_transitionPortKeyGameObject.SetActive(value: true);
		MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.PortKeyTransition);
		float startAnimationTime = Time.time;
		// Waits 0.3 s of Time.time, so the delay follows the time scale.
		while (Time.time < startAnimationTime + 0.3f)
		{
			yield return null;
		}
		_loadingScreenActive = true;
		_loadingContentGameObject.SetActive(value: true);
		ShowRandomHint(SceneManager.GetRandomTip());
		_loadingContent.FadeIn(callback);
		// Registers the back-button handler once the content is showing.
		BlockerFunction();
	}

	private void ShowRandomHint(string hintString)
	{
		_loadingContent.DisplayHint(hintString);
	}

	public static bool IsLoadingScreenActive()
	{
		// Returns false before the singleton instance exists.
		if (MonoBehaviourSingleton<LoadingScreen>.Instance != null)
		{
			return MonoBehaviourSingleton<LoadingScreen>.Instance._loadingScreenActive;
		}
		return false;
	}

	public static bool IsLoadingStarted()
	{
		if (MonoBehaviourSingleton<LoadingScreen>.Instance != null)
		{
			return MonoBehaviourSingleton<LoadingScreen>.Instance._loadingStarted;
		}
		return false;
	}

	private void BlockerFunction()
	{
		// Coming from Intro, back quits the app; otherwise the handler re-registers this same
		// function, so back does nothing else while loading.
		if (SceneManager.GetPreviousScene() == SceneManager.SceneName.Intro)
		{
			MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnAndroidBackButtonPressedQuit);
		}
		else
		{
			MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(BlockerFunction);
		}
	}

	private void OnAndroidBackButtonPressedQuit()
	{
		// Application.Quit is skipped inside the editor.
		if (!Application.isEditor)
		{
			Application.Quit();
		}
	}
}
