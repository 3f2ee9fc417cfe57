/*
 * Acts as the app-wide hub that persists across scene loads. Awake builds the core services and
 * loads the audio, tutorial, cheat, effects and background prefabs from Resources, parenting them
 * under this object so they survive with it. LoadCMS fetches content and parses it on a worker
 * thread through ParseCmsCoroutine. It then initialises the user, quests and localisation before
 * reporting back. StartupGameSystems and RestartGame drive CoreState, and the top stats bar and
 * toast are built after startup completes. Pause and resume are passed on to registered callbacks
 * unless a long pause forces a restart.
 */
using Rennelor;
using Unicorn;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using MiniJSON;
using Fabric.Crashlytics;
using Rennelor.Tools.Diagnostics;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using Rennelor.Tools.Utils;
using Popups;
using Tutorial;
using Unicorn.Store;

public class MainController : MonoBehaviourSingleton<MainController>
{
	[SerializeField]
	public CMS.CMSData CMSData { get; private set; } 
	
	public Popups.PopupController PopupController { get; private set; }
	
	/// <summary>
	/// Returns true when the caller no longer wants the load; LoadCMS then drops the result without
	/// invoking its callback.
	/// </summary>
	public delegate bool VerifyLoadCancelled();

	/// <summary>
	/// Starts as an empty handler, and registered callbacks are appended to this multicast
	/// delegate, so they run in registration order. A handler registered twice runs twice.
	/// </summary>
	private System.Action<bool> _onApplicationPause = (bool pauseStatus) => {};


	[SerializeField]
	private GameObject InputTouches = null;

	private CaseManager _caseManager;
	public Unicorn.User User { get { return _user; } }
	public CaseManager CaseManager { get { return _caseManager; } }
	public GlobalFXController GlobalFXController { get; private set; }
	public BackgroundController BackgroundController { get; private set; }
	public HttpUtils HttpUtils { get; private set; }
	public Unicorn.Net.DataServicesClient UnicornClient { get; private set; }
	public CallbackSynchroniser CallbackSynchroniser { get; private set; }
	public QuestController QuestController { get; private set; }
	public StoreManager StoreManager { get; private set; }
	public AndroidBackButtonSupport AndroidBackButton { get; private set; }
	public LocalNotifier LocalNotifier { get; private set; }
	public AnalyticsController AnalyticsController { get; private set; }
	public Achievements Achievements { get; private set; }
	public RateAppController RateAppController { get; private set; }
	public bool HasExternalStoragePermission { get ; set; }
	public HappyHourController HappyHourController { get; private set; }
	public MonthlyBonusController MonthlyBonusController { get; private set; }
	
	private CoreState _coreState;
	private Unicorn.User _user;
	private UserStatUI _userStatUI;
	private ToastNotification _toastNotification;
	/// <summary>
	/// UTC time of the last pause, compared on resume against the CMS pause timeout.
	/// </summary>
	private DateTime _datePaused;


	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(gameObject);

		QuestController = new QuestController();

		StoreManager = GetComponent<StoreManager>();

		_coreState = new CoreState();
		_user = new Unicorn.User();
		_user.Init(this);
		_caseManager = new CaseManager();
		AndroidBackButton = new AndroidBackButtonSupport();
		LocalNotifier = gameObject.AddComponent<LocalNotifier>();
		Achievements = new Achievements();
		RateAppController = new RateAppController();
		HappyHourController = new HappyHourController();
		MonthlyBonusController = new MonthlyBonusController();

		// Responses with these content types are decoded by the matching handler; both are
		// registered before the data client is created further down.
		HttpContentStream.RegisterContentTypeHandler("application/x-protobuf", new Unicorn.Net.ProtobufContentTypeHandler());
		HttpContentStream.RegisterContentTypeHandler("application/json", new JsonContentTypeHandler());

		// These prefabs must be instantiated before the singleton lookups below, which reparent
		// the instances under this persistent object.
		GameObject musicPlayerPrefab;
		musicPlayerPrefab = Resources.Load("CoreSystems/MusicPlayer") as GameObject;
		Instantiate(musicPlayerPrefab);

		GameObject audioLibPrefab;
		audioLibPrefab = Resources.Load("CoreSystems/AudioLib") as GameObject;
		Instantiate(audioLibPrefab);

		GameObject tutorialViewPrefab;
		tutorialViewPrefab = Resources.Load("TutorialView") as GameObject;
		Instantiate(tutorialViewPrefab);


		MonoBehaviourSingleton<MusicPlayer>.Instance.transform.parent = transform;
		MonoBehaviourSingleton<AudioLib>.Instance.transform.parent = transform;
		MonoBehaviourSingleton<GlobalAudio>.Instance.transform.parent = transform;
		MonoBehaviourSingleton<TutorialView>.Instance.transform.parent = transform;
		
		HasExternalStoragePermission = true;
		// Reapplies the stored music and effects flags to the audio singletons just created; on a
		// first run both flags default to on.
		SetMusicStatus(GetMusicStatus());
		SetSFXStatus(GetSFXStatus());

		//cheats
		GameObject cheatsPrefab;
		cheatsPrefab = Resources.Load("CoreSystems/Cheats") as GameObject;
		GameObject cheatsSystem = Instantiate(cheatsPrefab);
		cheatsSystem.transform.parent = transform;

		GameObject globalfxPrefab;
		globalfxPrefab = Resources.Load("CoreSystems/GlobalFXController") as GameObject;
		GameObject globalFXSystem = Instantiate(globalfxPrefab);
		globalFXSystem.transform.parent = transform;
		GlobalFXController = globalFXSystem.GetComponent<GlobalFXController>();

		GameObject backgroundPrefab;
		backgroundPrefab = Resources.Load("CoreSystems/BackgroundController") as GameObject;
		GameObject bgController = Instantiate(backgroundPrefab);
		bgController.transform.parent = transform;
		BackgroundController = bgController.GetComponent<BackgroundController>();
		
		PopupController = gameObject.GetComponent<PopupController>() ?? gameObject.AddComponent<PopupController>();

		var callbackGo = new GameObject("CallbackSynchroniser");
		callbackGo.transform.parent = transform;
		CallbackSynchroniser = callbackGo.AddComponent<CallbackSynchroniser>();	
		
		var unicornGo = new GameObject("DataServicesClient");
		unicornGo.transform.parent = transform;
		UnicornClient = unicornGo.AddComponent<Unicorn.Net.DataServicesClient>();
		// The data client shares the synchroniser created just above, so this assignment must
		// follow that component's creation.
		UnicornClient.CallbackSynchroniser = CallbackSynchroniser;

		// Caps rendering at 30 frames per second; a sleep timeout of -1 keeps the screen from
		// dimming while the app runs.
		Application.targetFrameRate = 30;
		Screen.sleepTimeout = -1;
		AnalyticsController = gameObject.GetComponent<AnalyticsController>() ?? gameObject.AddComponent<AnalyticsController>();
		Localiser.LoadPrelocalisedStrings();
		RequestExternalStoragePermissionsFlow.RequestStoragePaths();
	}	


	/// <summary>
	/// Builds the stats bar and the toast together, but only while the stats bar is missing, so
	/// repeat calls do nothing. Both are parented under this persistent object at the origin. It
	/// runs after game system startup and as a fallback from GetUserStatUI.
	/// </summary>
	private void SetupTopUI()
	{
		using (new ScopeTimer("MainController.SetupTopUI"))
		{
			if (_userStatUI == null)
			{
				GameObject userStatUIObject = Instantiate(Resources.Load("UI/UserStatDisplayBar/UI_1920x1080")) as GameObject;
				userStatUIObject.name = "User Stats Bar";
				userStatUIObject.transform.parent = transform;
				userStatUIObject.transform.position = Vector3.zero;
				_userStatUI = userStatUIObject.GetComponent<UserStatUI>();

				GameObject toastNotificationObject = Instantiate(Resources.Load("UI/Toast/UI_1920x1080")) as GameObject;
				toastNotificationObject.name = "Toast Notification";
				toastNotificationObject.transform.parent = transform;
				toastNotificationObject.transform.position = Vector3.zero;
				_toastNotification = toastNotificationObject.GetComponent<ToastNotification>();
			}
		}
	}

	
	/// <summary>
	/// Returns null until SetupTopUI has run.
	/// </summary>
	public ToastNotification GetToastNotification()
	{
		return _toastNotification;
	}
	
	/// <summary>
	/// Runs every frame, so pending HTTP callbacks are invoked from the main thread here before the
	/// back button is polled. Achievements update only on mobile platforms.
	/// </summary>
	private void Update()
	{
		HttpUtils.Instance.CallPendingCallbacks();
		AndroidBackButton.Update();
		
		if (Application.isMobilePlatform)
		{
			Achievements.Update();
		}
	}

	/// <summary>
	/// On resume, a pause of at least AppPauseTimeOutMinutes past the Logo scene restarts
	/// the game and skips the resume callbacks; the timeout needs content loaded, so it is ignored
	/// while CMSData is null.
	/// </summary>
	private void OnApplicationPause(bool pauseStatus)
	{
		if (pauseStatus == true)
		{
			_datePaused = DateTime.UtcNow;
		}
		else
		{
			if (CMSData != null)
			{
				// Example: with a 30 minute timeout, pausing at 10:00 UTC and resuming at 10:45
				// gives 45 minutes, so any scene ordered after Logo in the scene enum restarts.
				TimeSpan difference = DateTime.UtcNow - _datePaused; 
				if (SceneManager.DetermineCurrentScene() > SceneManager.SceneName.Logo && difference.TotalMinutes >= CMSData.MiscSettings.AppPauseTimeOutMinutes)
				{
					RestartGame();
					return;
				}
			}
		}
		
		CallOnApplicationPauseCallbacks(pauseStatus);
	}

	public void CallOnApplicationPauseCallbacks(bool pauseStatus)
	{
		if (_onApplicationPause != null)
		{
			_onApplicationPause(pauseStatus);
		}
	}
	
	public void RegisterForApplicationPause(System.Action<bool> actionRegistering)
	{
		_onApplicationPause += actionRegistering;
	}

	public void DeregisterForApplicationPause(System.Action<bool> actionDeregistering)
	{
		_onApplicationPause -= actionDeregistering;
	}
	
	/// <summary>
	/// Divides the diagonal in pixels by dots per inch. Example: 1920 by 1080 at 440 dpi gives
	/// about 2203 pixels, roughly 5.0 inches. If Screen.dpi reports 0, the float division yields
	/// positive infinity.
	/// </summary>
	public static float ScreenDiagonalInInches()
	{
		float width;
		float height;
		
		width = (float)Screen.width;
		height = (float)Screen.height;
		
		float dpi = Screen.dpi;
		
		float screenSizeInches = Mathf.Sqrt(height * height + width * width);
		float screenDiagonalInches = screenSizeInches / dpi;
		
		return screenDiagonalInches;
	}

	// NOTE: This is NOT a full scene restart, there are other GameObjects 
	// that are part of the core app that do not restart
	// This is the quickest way to reinitialise game objects
	// whilst avoiding having to destroy all the core objects
	// and then reinitialise, must remember to recall anything
	// in Awake() or Start().

	public void RestartGame()
	{
		// Clearing is best effort: a failure is only logged, and the finally block still tears
		// down core state and reloads the Startup scene.
		try
		{
			PopupController.Clear();
			TutorialView.Instance.HideCurrentTutorialElement();
		}
		catch (Exception e)
		{
			Debug.LogErrorFormat("Unable to clear popups / tutorial {0}\n{1}", e.Message, e.StackTrace);
		}

		finally
		{

			_coreState.Cleanup();
			Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.Startup);
		}
	}

	public CoreState.State GetCoreState()
	{
		return _coreState.GetState();
	}

	/// <summary>
	/// Performs the same teardown as RestartGame without loading a scene.
	/// </summary>
	public void CleanupGameSystems()
	{
		_coreState.Cleanup();
	}

	/// <summary>
	/// Wraps the caller's callback so that the stats bar and toast exist before it runs.
	/// </summary>
	public void StartupGameSystems(System.Action onStartupComplete)
	{
		_coreState.Startup(
			delegate()
			{
				SetupTopUI();
				onStartupComplete();
			}
			, this);
	}

	/// <summary>
	/// A missing key reads as -1 and is seeded with 1, so music defaults to on; the second read
	/// then returns the stored value.
	/// </summary>
	public bool GetMusicStatus()
	{
		if (PlayerPrefs.GetInt("BMG", -1) == -1)
		{
			PlayerPrefs.SetInt("BMG", 1);
		}
		return PlayerPrefs.GetInt("BMG") == 1;
	}
	
	public bool GetSFXStatus()
	{
		if (PlayerPrefs.GetInt("SFX", -1) == -1)
		{
			PlayerPrefs.SetInt("SFX", 1);
		}
		return PlayerPrefs.GetInt("SFX") == 1;
	}
	
	/// <summary>
	/// Persists the flag and applies it immediately to the music player singleton, which must
	/// already exist.
	/// </summary>
	public void SetMusicStatus(bool status)
	{
		PlayerPrefs.SetInt("BMG", status ? 1 : 0);
		MonoBehaviourSingleton<MusicPlayer>.Instance.SetBGMEnabled(status);
	}
	
	public void SetSFXStatus(bool status)
	{
		PlayerPrefs.SetInt("SFX", status ? 1 : 0);
		MonoBehaviourSingleton<AudioLib>.Instance.SetSFXEnabled(status);
	}
	
	
	public bool IsUserStatUISetup()
	{
		return _userStatUI != null;
	}

	/// <summary>
	/// Builds the UI on demand after logging an error, so late callers still get the component
	/// rather than a missing reference.
	/// </summary>
	public UserStatUI GetUserStatUI()
	{
		if (_userStatUI == null)
		{
			Debug.LogError("GetUserStatUI called but _userStatUI null, creating, this probably means user initialisation never finished... this is bad");
			SetupTopUI();
		}
		return _userStatUI;
	}
	


	/// <summary>
	/// Without storage permission, a remote request is downgraded to the bundled content. The
	/// callback receives the original result when loading fails. It receives a parsing error when
	/// parsing produces no data. Otherwise it receives the success result once user, quests and
	/// localisation are initialised.
	/// </summary>
	public void LoadCMS(GamefuelCMS.Source source, System.Action<GamefuelCMS.LoadDataResult> callback, bool loadInitial = false, VerifyLoadCancelled callbackCancelled = default(VerifyLoadCancelled))
	{
		if (source == GamefuelCMS.Source.Remote && !HasExternalStoragePermission)
		{
			source = GamefuelCMS.Source.LocalBundled;
		}
		
		CMSLoading cmsLoading = new CMSLoading(this);

		cmsLoading.LoadCMS(source, delegate(GamefuelCMS.LoadDataResult result)
		{	
			// Checked when the load returns; a cancelled load never reaches the callback.
			if (callbackCancelled != null && callbackCancelled())
			{
				return;
			}
			
			if (result.result == GamefuelCMS.Result.Success)
			{
				string json = result.data;
				StartCoroutine(ParseCmsCoroutine(json, delegate()
				{
					if (CMSData != null)
					{
						if (GamefuelCMS.VersionInfo != null)
						{
							UnicornClient.ContentVersion = GamefuelCMS.VersionInfo.contentVersion;
						}
						else
						{
							// Thrown inside the parse completion, so the caller's callback is not
							// invoked in this case.
							throw new System.Exception("No CMS Version found after loading CMS!");
						}

						User.SettingsProvider = CMSData;
						User.InitialiseUser();
						
						User.ChangeGamefuelVersion(GamefuelCMS.VersionInfo.contentVersion);
						User.ChangeGatewayVersion(UnicornClient.GatewayVersion);
						
						QuestController.Init();

						User.OnEnergyChange += LocalNotifier.OnEnergyChanged;
						

						// An initial load with permission initialises localisation asynchronously
						// and reports the CMS result whatever that success flag says. Otherwise
						// localisation is built synchronously from the CMS string data.
						if (loadInitial && HasExternalStoragePermission)
						{
							Localiser.InitWithLoad(this.gameObject, delegate(bool success) {
								
								if (callback != null)
								{
									callback(result);
								}
							},false);
						 
						}
						else
						{
							Localiser.Init(
									CMSData.GameStringData,
									CMSData.LocaleSettings);

							if (callback != null)
							{
								callback(result);
							}
						}
					}
					else
					{
						result.result = GamefuelCMS.Result.Fail_ParsingError;
						if (callback != null)
						{
							callback(result);
						}
					}
				}));
			}
			else
			{
				if (callback != null)
				{
					callback(result);
				}
			}

		});

	}
	
	
	/// <summary>
	/// Deserialises and builds CMSData on a worker thread; the captured locals are read only after
	/// WaitForComplete finishes, back in the coroutine. A parse exception is reported to
	/// Crashlytics and leaves result null. CMSData is then overwritten with null, and LoadCMS
	/// reports a parsing error.
	/// </summary>
	private IEnumerator ParseCmsCoroutine(string json, System.Action callback)
	{
		CMS.CMSData result = null;
		Dictionary<string, object> data = null;
		ThreadedAction parseAction = new ThreadedAction(delegate()
		{
			try
			{
				data = Json.Deserialize(json) as Dictionary<string, object>;
				result = new CMS.CMSData(data, true);
			}
			catch (Exception ex)
			{
				Fabric.Crashlytics.Crashlytics.RecordCustomException("cms_parse_error", ex.Message, ex.StackTrace);
			}
		});

		
		yield return StartCoroutine(parseAction.WaitForComplete());
		
		CMSData = result;
		callback();
	}

}
