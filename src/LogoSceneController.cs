/*
 * Plays the logo intro, then hands off to the Startup scene. Start registers handlers on the
 * animator's StateTransitionHandler behaviours, builds a hidden loading screen and starts intro
 * music. Exit runs when the ink camera state exits, or on a tap once skipping is enabled. It hides
 * the paper, keeps the background, title and loading screen alive across the scene load, shows the
 * loading screen, and loads Startup through the storage permission flow. The static list holds the
 * kept objects until Startup calls DestroyLingeringObjects.
 */
using System;
using System.Collections.Generic;
using Rennelor;
using Unicorn;
using Unicorn.Animation;
using UnityEngine;
using Popups;

public class LogoSceneController : MonoBehaviour
{
	[SerializeField] private UnityEngine.Animator Animator;
	[SerializeField] private AbstractBackground AbstractBackground;
	[SerializeField] private GameObject TitleObject;
	[SerializeField] private UnityEngine.Animator TitleObjectAnimator;
    [SerializeField] private GameObject PaperRoot;

	/// <summary>
	/// Hashed once; compared with state ids in HandleStateExit and passed to CrossFade.
	/// </summary>
	private static readonly int kIntroAnimationInkCameraId = UnityEngine.Animator.StringToHash("IntroAnimationInkCamera");
	private static readonly int kIntroTitleAnimationLoopId = UnityEngine.Animator.StringToHash("IntroTitleAnimation");

	/// <summary>
	/// Static so the list outlives this scene; AddLingeringObject fills it.
	/// </summary>
	private static List<UnityEngine.Object> _sLingeringObjects = new List<UnityEngine.Object>();

	/// <summary>
	/// Destroy the lingering objects used to transition from logo to startup scenes.
	/// Needs to be called from the <see cref="Startup"/> scene immediately when it loads.
	/// </summary>
	public static void DestroyLingeringObjects()
	{
		foreach (UnityEngine.Object lingeringObject in _sLingeringObjects)
		{
			UnityEngine.Object.Destroy(lingeringObject);
		}

		// A fresh list drops the references to the destroyed objects.
		_sLingeringObjects = new List<UnityEngine.Object>();
	}

	private bool _isExiting;
	private LoadingContent _loadingContent;
	private bool _skippingEnabled;

	private void Start()
	{
		RegisterStateHandlers();
		CreateLoadingAsset();

		// Music errors are swallowed so the intro still runs.
		try{
			MonoBehaviourSingleton<MusicPlayer>.Instance.PlayMusic(MusicPlayer.MusicType.Intro, 0.5f, MusicPlayer.MusicType.Undefined);
		}catch{}
	}

    private void CreateLoadingAsset()
    {
        LoadingContent loadingContentPrefab = Resources.Load<LoadingContent>("UI/Loading/UI_1920x1080");

        _loadingContent = Instantiate(loadingContentPrefab);
        // Kept disabled and inactive until Exit shows it.
        _loadingContent.enabled = false;
        _loadingContent.DisableBackground();
        _loadingContent.gameObject.SetActive(false);
	}

	private void Update()
	{
		// Once exiting, further taps are ignored.
		if (!_isExiting)
		{
			// Skip: stops the intro animator, shows the title, jumps its animator straight to the
			// loop state with no fade, then exits.
			if (_skippingEnabled && (Input.touchCount > 0 || Input.GetMouseButtonDown(0)))
			{
				Animator.enabled = false;
				TitleObject.gameObject.SetActive(true);
				TitleObjectAnimator.CrossFade(kIntroTitleAnimationLoopId, 0.0f);
				Exit();
			}
		}
	}
	
	private void RegisterStateHandlers()
	{
		if (Animator != null)
		{
            StateTransitionHandler[] behaviours = Animator.GetBehaviours<StateTransitionHandler>();

            for (int i = 0; i < behaviours.Length; ++i)
            {
                // Both handlers go on every behaviour; only exits have an effect.
                behaviours[i].RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
                behaviours[i].RegisterHandler(StateTransitionHandler.Handler.Exit, HandleStateExit);
            }
        }
	}

	private void EnableSkipping()
	{
		// Skipping follows this component's enabled state at call time.
		_skippingEnabled = enabled;
	}

	private void HandleStateEnter(int id)
	{
	}

	private void HandleStateExit(int id)
	{
		// Only the ink camera state's exit triggers the handoff.
		if (id == kIntroAnimationInkCameraId)
		{
			Exit();
		}
	}

	private void Exit()
	{
		_isExiting = true;

        PaperRoot.gameObject.SetActive(false);
		AddLingeringObject(AbstractBackground.gameObject);
		AddLingeringObject(TitleObject);
		AddLingeringObject(_loadingContent.gameObject);
		_loadingContent.gameObject.SetActive(true);

		Action onPermissionGranted = () => 
		{
			MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = true;
			SceneManager.LoadScene(SceneManager.SceneName.Startup);
		};

		Action onPermissionDenied = () =>
		{
			MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = false;
			SceneManager.LoadScene(SceneManager.SceneName.Startup);
		};

		// If the permission flow does not start, Startup loads directly; otherwise one of the
		// callbacks records the result and loads it.
		if (!RequestExternalStoragePermissionsFlow.RequestPermission("permissions_external_front_end_msg", onPermissionGranted, onPermissionDenied, false))
		{
			SceneManager.LoadScene(SceneManager.SceneName.Startup);
		}
	}

    private void RequestExternalStoragePermission()
    {
		// Prompts on the error popup queue; confirming requests the Android permission, and either
		// outcome records the flag and loads Startup.
		PopupController.PopupQueue popupQueue = MonoBehaviourSingleton<MainController>.Instance.PopupController.Error;

		string title = "PERMISSIONS: " + Localisation.Localiser.Localise("client_update");
		string body = Localisation.Localiser.Localise("app_update_message");
		string confirmButtonText = Localisation.Localiser.Localise("button_ok");
				
		popupQueue.ShowPrompt(title, body, confirmButtonText, () =>
		{
			int externalStoragePermissionId = 23;
			UniAndroidPermission.RequestPermission(
				(AndroidPermission) externalStoragePermissionId, 
				() => 
				{
					MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = true;
					SceneManager.LoadScene(SceneManager.SceneName.Startup);
				}, 
				() => 
				{
					MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = false;
					SceneManager.LoadScene(SceneManager.SceneName.Startup);
				}
			);
		}
		, onCancel: null);
    }

	private static void AddLingeringObject(GameObject gameObj)
	{
		// Moved to the scene root, keeping its world position, because DontDestroyOnLoad acts on
		// root objects.
		gameObj.transform.SetParent(null, true);
		DontDestroyOnLoad(gameObj);
		_sLingeringObjects.Add(gameObj);
	}
}
