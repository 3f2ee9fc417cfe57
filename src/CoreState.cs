/*
 * Drives the game's startup as a chain of states, each step advancing _state and then resuming
 * StartupNextStep, usually two frames later through StartupNextAfterDelay or from an asynchronous
 * callback once config, asset bundle paths, user data, CMS data and bundle downloads finish.
 * Startup stores the completion callback and root MonoBehaviour that later steps and coroutines
 * depend on, so it must run before any step. A successful CMS load also brings up the Adjust,
 * Swrve and Crashlytics services and registers OnPause, which sends Swrve focus events. Cleanup
 * rewinds a finished chain to user data loading and drops the pause registration.
 */
using Rennelor;
using Rennelor.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CMS;
using Localisation;
using Rennelor.Tools.Net;
using Rennelor.Tools.Gamefuel;
using Unicorn;
using Unicorn.Net;
using Unicorn.Store;
using com.adjust.sdk;

public class CoreState
{
	/// <summary>
	/// Steps run in declaration order: StartupNextStep advances with +1 and ++, and Cleanup
	/// compares with &gt;=, so reordering or inserting members changes which steps run and what
	/// Cleanup rewinds.
	/// </summary>
	public enum State
	{
        FacebookManagerInit,
		LoadConfig,
        InitAssetBundlePaths,
		InitAnalyticsController,
		DataServicesSetup,
		LoadCMS,
		ValidateCMS,
        AsyncBundleCache,
		DownloadNewEventsFromServer,
        AgeCheck,
		Initialised,
		Completed
	}

    /// <summary>
    /// PlayerPrefs key that is present while a parallel bundle download is in flight; if it
    /// survives a crash, the next launch downloads sequentially instead.
    /// </summary>
    private const string CONCURRENT_DOWNLOAD_ATTEMPTED = "core_state_concurrent_download_attempted";

	private State _state;

	private Action _onStartupComplete;
    private MonoBehaviour _rootBehaviour;

	private bool _pauseRegistered;

    /// <summary>
    /// Assigned in StartExternalServices; OnPause reads its RegisteredPause so focus events are not
    /// sent while an in-app message holds the game paused.
    /// </summary>
    private SwrveMessageListener _swrveMessageListener;

    /// <summary>
    /// Compared in StartExternalServices, where an energy change from the old value to the new one
    /// is reported only when the new value is greater, e.g. 3 then 5 reports a change, 5 then 5
    /// does not.
    /// </summary>
    public static int sUserInitOldEnergy = 0;
    public static int sUserInitEnergy = 0;
	
	public State GetState()
	{
		return _state;
	}
	
	/// <summary>
	/// Rewinding to DataServicesSetup means the next Startup reloads user data, CMS and bundles but
	/// skips the first four steps; a chain stopped before Initialised keeps its current state.
	/// </summary>
	public void Cleanup()
	{
		if (_state >= State.Initialised)
		{
			// Rewind back to the beginning of gameplay-specific initialization
			_state = State.DataServicesSetup;
		}

		if (_pauseRegistered)
		{
			MainController.Instance.DeregisterForApplicationPause(OnPause);
			_pauseRegistered = false;
		}
	}
	
	/// <summary>
	/// Starts or resumes the chain at whatever _state holds, which is the first member for a new
	/// instance or DataServicesSetup after Cleanup.
	/// </summary>
	public void Startup(Action onStartupComplete, MonoBehaviour rootBehaviour)
	{
		Profiler.maxNumberOfSamplesPerFrame = 2097152;
        _onStartupComplete = onStartupComplete;
        _rootBehaviour = rootBehaviour;
		StartupNextStep();
	}
	
	/// <summary>
	/// Most cases set _state to the following step before starting their work, so the callback that
	/// later calls StartupNextAfterDelay runs the next case; the server sync and age check cases
	/// instead advance only once their work completes.
	/// </summary>
	private void StartupNextStep()
	{
		switch (_state)
		{
		case State.FacebookManagerInit:

            _state = State.FacebookManagerInit + 1;

		    FacebookManager.Instance.Init();
            StartupNextAfterDelay();
		    break;

		case State.LoadConfig:

            _state = State.LoadConfig + 1;

            // Config.Init completes asynchronously; HTTP logging is started inside the callback
            // because only then is PerformHttpLogging known.
            Config.Init(delegate()
            {                
                if (Config.PerformHttpLogging)
                {
                    HttpUtils.Instance.StartLogging();
                    HttpUtils.Instance.Logger.Write("* PROTOCOL VERSION: " + MainController.Instance.UnicornClient.GatewayVersion.ToString() + "\n");
                    HttpUtils.Instance.Logger.Write("* SESSION ID: " + MainController.Instance.User.SessionId + "\n\n");
                }
                StartupNextAfterDelay();
            }, MainController.Instance);
            
			break;

        case State.InitAssetBundlePaths:

            _state = State.InitAssetBundlePaths + 1;

            AssetBundlePaths.Init(delegate
            {
                StartupNextAfterDelay();
            }, MainController.Instance);

            break;

		case State.InitAnalyticsController:

            _state = State.InitAnalyticsController + 1;

		    MainController.Instance.AnalyticsController.Init();
            StartupNextAfterDelay();
		    break;
			
		case State.DataServicesSetup:

            _state = State.DataServicesSetup + 1;

		    // Attach to the UnicornClient from MainController
			var client = MainController.Instance.UnicornClient;
			
			// Load in the User data.
			var user = MainController.Instance.User;

			if (Config.UseDataServices)
			{
				client.ServerUrl = Config.DataServicesURL;
	
			}
			
			// When the server reports a gateway build newer than this client's, the update prompt
			// is shown and the chain stops here, since StartupNextAfterDelay is never called on
			// that branch.
			user.Load(delegate()
			{
				// Check for mandatory update
				if (user.GatewayBuildNumber > client.GatewayVersion.Build)
				{
					CMSLoadingUtils.ShowAppUpdateRequired();
				}
				else
				{
					StartupNextAfterDelay();
				}
			});
			break;

        case State.LoadCMS:

            _state = State.LoadCMS + 1;

            MainController.Instance.AnalyticsController.Boot("cms_load_start");

            // Remote CMS data is tried only when data services are on and external storage
            // permission is granted; otherwise bundled data is used. HandleCmsLoadResult, not this
            // case, continues the chain.
            GamefuelCMS.Source source = Config.UseDataServices && MainController.Instance.HasExternalStoragePermission ? GamefuelCMS.Source.Remote : GamefuelCMS.Source.LocalBundled;

            MainController.Instance.LoadCMS(source, HandleCmsLoadResult, true, null);
            
            break;

        // Reached only after a successful CMS load, because _state was already advanced past
        // LoadCMS when the load began.
        case State.ValidateCMS:

            _state = State.ValidateCMS + 1;

            MainController.Instance.AnalyticsController.Boot("cms_load_complete");

            var bundlesToCache = DetermineBundlesToCache();

            if (bundlesToCache.Count > 0)
            {
                // low memory devices - download the bundles sequentially to try to avoid out of memory crashes
                // android 'old device' threshold from https://developer.android.com/source/compatibility-definition.html#ram_density_buckets
                if (Application.platform == RuntimePlatform.Android && SystemInfo.systemMemorySize < 1025 ||

                    // crashed previously while attempting to download these bundles concurrently
                    PlayerPrefs.GetInt(CONCURRENT_DOWNLOAD_ATTEMPTED, 0) > 0)
                {
                    // The sequential path neither sets nor clears the concurrent-download flag, so
                    // once it has been left set every later launch keeps downloading one bundle at
                    // a time.
                    AssetBundleManager.PreloadGroupAndCacheSequentially(bundlesToCache, StartupNextAfterDelay, true);
                }
                else
                {
                    // mark a flag in playerprefs to record a 'concurrent download attempt', in case we crash/OOM
                    PlayerPrefs.SetInt(CONCURRENT_DOWNLOAD_ATTEMPTED, 1);
                    // Saving before the download starts puts the flag on disk even if the process
                    // dies mid-download.
                    PlayerPrefs.Save();

                    // default - download in parallel
                    AssetBundleManager.PreloadGroupAndCache(bundlesToCache, delegate()
                    {
                        // Clearing the key only on completion is what lets a crash leave it set
                        // for the next launch.
                        PlayerPrefs.DeleteKey(CONCURRENT_DOWNLOAD_ATTEMPTED);
                        PlayerPrefs.Save();
                        StartupNextAfterDelay();
                    }, true);
                }
            }
            else
            {
                // With nothing to cache the chain continues straight away, after the usual
                // two-frame delay.
                StartupNextAfterDelay();
            }
            break;

        // Starts a background sequential download of the second case's bundles with no completion
        // callback and moves on in the same frame, so startup does not wait for these bundles.
        case State.AsyncBundleCache:

            _state = State.AsyncBundleCache + 1;

            var bundlesToAsyncCache = DetermineBundlesToAsyncCache();

            if (bundlesToAsyncCache.Count > 0)
            {
                AssetBundleManager.PreloadGroupAndCacheSequentially(bundlesToAsyncCache, null, false);
            }
            StartupNextStep();
            break;

        case State.DownloadNewEventsFromServer:
		    // _state is not advanced before the request; both the success and the error callbacks
		    // increment it, so a sync failure still lets startup continue.
		    MainController.Instance.User.SynchroniseFromServer(delegate(User.SynchronisationResult result)
		    {
                _state++;
                StartupNextAfterDelay();
		    }, 
		    delegate(ErrorResult result)
		    {
                _state++;
                StartupNextAfterDelay();
		    });
			break;

        case State.AgeCheck:

            // Captures this for the nested callbacks below.
            var moState = this;

            // Any stored value counts as passed; the key is written with 1 once the age check UI
            // completes, so the check keeps appearing on each launch until it has been completed
            // once.
            if (PlayerPrefs.HasKey("AgeCheck") == true)
            {
                _state = State.AgeCheck + 1;
                StartupNextStep();
                break;
            }
            // The prefab comes from Resources; the background is placed at the UI's z plus 4, and
            // the UI is activated only when the background fade-in finishes.
            GameObject _profileGO = GameObject.Instantiate(Resources.Load("UI/AgeCheck/UI_1920x1080")) as GameObject;
            Debug.Log("instantiated");
            _profileGO.transform.position = Vector3.forward * -5;

            var ageCheckUI = _profileGO.GetComponent<AgeCheckUI>();
            AbstractBackground abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(ageCheckUI.transform.position.z + 4.0f);
            // On completion the state advances and the background fades out; only in the fade-out
            // callback does the chain continue and both objects get destroyed.
            ageCheckUI.Init(delegate()
            {
                PlayerPrefs.SetInt("AgeCheck", 1);
                moState._state = (moState._state + 1);
                abstractBackground.FadeOutAbstractBackground(0.5f, delegate() {
                    moState.StartupNextAfterDelay();
                    if (abstractBackground.gameObject != null)
                    {
                        GameObject.Destroy(abstractBackground.gameObject);
                    }
                    if (_profileGO != null)
                    {
                        GameObject.Destroy(_profileGO);
                    }
                }, 1.0f);
            });
            
            abstractBackground.FadeInAbstractBackground(0.5f, delegate { _profileGO.SetActive(true); }, 1.0f);
            
            break;

		case State.Initialised:

            _state = State.Initialised + 1;

            // The "start" analytic is sent only after every earlier step has completed.
            MainController.Instance.AnalyticsController.SendAnalytic("start");

			StartupNextAfterDelay();
			break;

		case State.Completed:

            if (_onStartupComplete != null)
                _onStartupComplete();

            MainController.Instance.AnalyticsController.Set();

            // Nulling the callback after use means a later pass through Completed cannot call it a
            // second time.
            _onStartupComplete = null;
			break;

		default:// Unhandled state!
			Debug.LogError("Unhandled startup state " + _state.ToString());
            break;
		}

  
	}

   

    /// <summary>
    /// Builds a bundle URI to cache version map for bundles that must be ready before play
    /// continues: the first case's bundles while the tutorial case is incomplete, every map section
    /// bundle that is neither in streaming assets nor cached, and the font bundle when exactly one
    /// exists, is in streaming assets and is not yet cached. A URI met twice keeps the last version
    /// written. CaseSequence needs at least one entry even when the tutorial is complete, because
    /// element 0 is read first.
    /// </summary>
    private static Dictionary<string, int> DetermineBundlesToCache()
    {
        Dictionary<string, int> cacheList;

        Case firstCase = MainController.Instance.CMSData.CaseSettings.CaseSequence[0];

        if (!MainController.Instance.User.IsTutorialCaseComplete())
        {
            cacheList = CaseAssetDownload.GetAssetBundlesToCache(firstCase);
        }
        else
        {
            cacheList = new Dictionary<string, int>();
        }

        foreach (var section in MainController.Instance.CMSData.MapSectionsData.Values)
        {
            if (!section.IsBundleInStreamingAssets() && !section.IsBundleCached())
            {
                cacheList[section.GetAssetBundleUri()] = section.GetAssetBundleCacheVersion();
            }
        }

        var fontAssets = new List<AssetBundleDefinition>();
        Localiser.GetListFontAssets(fontAssets);

        if (fontAssets.Count == 1)
        {
            var fontDefinition = fontAssets[0];

            if (fontDefinition.IsBundleInStreamingAssets() && !fontDefinition.IsBundleCached())
            {
                cacheList[fontDefinition.GetAssetBundleUri()] = fontDefinition.GetAssetBundleCacheVersion();
            }
        }
        return cacheList;
    }

    /// <summary>
    /// Returns the second case's bundles while the tutorial case is incomplete and an empty map
    /// otherwise; CaseSequence must hold at least two entries because element 1 is always read.
    /// </summary>
    private static Dictionary<string, int> DetermineBundlesToAsyncCache()
    {
        var asyncCacheList = new Dictionary<string, int>();

        Case secondCase = MainController.Instance.CMSData.CaseSettings.CaseSequence[1];

        if (!MainController.Instance.User.IsTutorialCaseComplete())
        {
            asyncCacheList = CaseAssetDownload.GetAssetBundlesToCache(secondCase);
        }

        return asyncCacheList;
    }

    /// <summary>
    /// Runs StartupNextStep two frames later on the root behaviour, so it must not run before
    /// Startup has set _rootBehaviour.
    /// </summary>
    private void StartupNextAfterDelay()
    {
        _rootBehaviour.StartCoroutine(DoAfterDelayCoroutine(delegate ()
        {
            StartupNextStep();
        }));
    }

    private IEnumerator DoAfterDelayCoroutine(Action action)
    {
        // Wait a single frame before our processing begins
        yield return null;

        // Wait another frame so any UI that was shown by a previous screen does not resize until the next state has loaded its resources
        yield return null;

        if (action != null)
            action();
    }
	
	/// <summary>
	/// Called from HandleCmsLoadResult on each successful CMS load. Pause registration is guarded
	/// by _pauseRegistered so repeated loads register OnPause once, and _swrveMessageListener is
	/// assigned before that registration, so OnPause always finds it set.
	/// </summary>
	private void StartExternalServices()
	{
		// Initialise the Adjust SDK with the relevant config
        AdjustEnvironment adjustEnvironment = Config.AdjustSandbox 
            ? AdjustEnvironment.Sandbox 
            : AdjustEnvironment.Production;

        AdjustConfig adjustCfg = new AdjustConfig(Config.AdjustTokenAndroid, adjustEnvironment);
        Adjust.start(adjustCfg);

		// Setup the Swrve config
		SwrveComponent.Instance.Config.UserId = MainController.Instance.UnicornClient.UserId;
        SwrveComponent.Instance.Config.Language = Locale.LanguageCode;
		SwrveComponent.Instance.SDK.GlobalMessageListener = _swrveMessageListener = new SwrveMessageListener();
		SwrveComponent.Instance.SDK.GlobalCustomButtonListener = new SwrveButtonListener();
        // Disable the Swrve IAM framework as all In-Game messages will be displayed via the ConversationUI
        SwrveComponent.Instance.SDK.EnableShowMessages = false;
		SwrveComponent.Instance.Config.GCMPushNotificationTitle = Localiser.Localise("generic_swrve_push_notification_title");

		// Then initialise the underlying Swrve SDK proper - choose between sandbox and prod config
		if (Config.SwrveSandbox)
		{
			SwrveComponent.Instance.Init(Config.SwrveAppIdAndroidSandbox, Config.SwrveApiKeyAndroidSandbox);
        }
		else
		{
			SwrveComponent.Instance.Init(Config.SwrveAppIdAndroid, Config.SwrveApiKeyAndroid);
        }

		// register for pause events
		if (!_pauseRegistered)
		{
			MainController.Instance.RegisterForApplicationPause(OnPause);
			_pauseRegistered = true;
		}

		// Setup some global event type analytics we can send with all Swrve events
		User user = MainController.Instance.User;
		if (user != null)
		{
			// InstallDate is written as a round-trip ("o" format) timestamp only when empty, so
			// later launches keep the first value.
			if (string.IsNullOrEmpty(user.GetAnalyticsString("InstallDate")))
			{
				// On the assumption the Startup controller has already looked for install data by the time we get here, this must be a new install
				user.SetAnalyticsString("InstallDate", System.DateTime.Now.ToString("o"));
			}

			Dictionary<string, string> data = new Dictionary<string, string>();
			if (data != null)
			{
				// Fills data with the user's default properties before the launch event is logged
				// with them.
				user.SetDefaultSwrveData(ref data);
				if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
					SwrveComponent.Instance.SDK.NamedEvent("login.app_launch", data);
			}

			if (sUserInitEnergy > sUserInitOldEnergy)
			{
				user.EnergyChanged(sUserInitOldEnergy, sUserInitEnergy, "game_startup");
			}
		}

		AdjustEvent adjustEvent = new AdjustEvent("YOUR_ADJUST_EVENT_TOKEN");
		Adjust.trackEvent(adjustEvent);

        // report the user id as a custom field on crashlytics
        Fabric.Crashlytics.Crashlytics.SetUserIdentifier(MainController.Instance.UnicornClient.UserId);
	}
	
	/// <summary>
	/// On regaining focus this sends iam.app_focus; then, if a case is current and the energy
	/// purchase tutorial has been seen, it counts the current case elements whose analysis is
	/// available and sends iam.app_focus_single_consultation only when exactly one qualifies.
	/// </summary>
	private void OnPause(bool paused)
	{
		// Send an analytic when the game gains focus
        // dont fire up the iam if a message is already showing
		if (!paused && !_swrveMessageListener.RegisteredPause)
		{
			var eventExtraData = new Dictionary<string, string>();
			if (eventExtraData != null)
			{
				// Add any user analytic properties
				User user = MainController.Instance.User;

                if (user != null)
                {
                    user.SetDefaultSwrveData(ref eventExtraData);
                }

                if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null) 
                {
					SwrveComponent.Instance.SDK.NamedEvent("iam.app_focus", eventExtraData);
                    var currentCase = MainController.Instance.CaseManager.GetCurrentCase();
                    if (currentCase != null)
                    {
                        if (MainController.Instance.User.IsTutorialSequenceViewed("energy_purchase"))
                        {
                            HashSet<string> casesProgress = user.GetCaseProgress(currentCase.Id);

                            CaseElement[] elements = CaseManagerUtils.GetCurrentCaseElements(currentCase, casesProgress, false);
                            if (elements != null)
                            {
                                // E.g. elements A (available), B (not), C (available): count
                                // reaches 2 at C, analysisElement is cleared and the loop stops,
                                // so no single-consultation event is sent; with only A available,
                                // count ends at 1 and A's id is sent.
                                int count = 0;
                                CaseElement analysisElement = null;
                                foreach (CaseElement caseElement in elements)
                                {
                                    if (caseElement != null && user.IsAnalysisAvailable(currentCase, caseElement))
                                    {
                                        analysisElement = caseElement;
                                        if (++count > 1)
                                        {
                                            analysisElement = null;
                                            break;
                                        }
                                    }
                                }

                                if (count == 1 && analysisElement != null)
                                {
                                    // eventExtraData already went out with iam.app_focus, so this
                                    // second event carries the same properties plus analysis_id.
                                    eventExtraData.Add("analysis_id", analysisElement.Id);
                                    SwrveComponent.Instance.SDK.NamedEvent("iam.app_focus_single_consultation", eventExtraData);
                                }
                            }
                        }
                    }
                }
			}
             
		}
	}

    /// <summary>
    /// Success finishes service setup and continues the chain to ValidateCMS; a forced update stops
    /// the chain at the update prompt. Recoverable failures retry two frames later from Remote to
    /// LocalCached to LocalBundled, and a failure of bundled data throws because no source is left.
    /// </summary>
    private void HandleCmsLoadResult(GamefuelCMS.LoadDataResult result)
    {
        switch (result.result)
        {
            case GamefuelCMS.Result.Success:
                StartExternalServices();
                MainController.Instance.StoreManager.Init();
                MainController.Instance.HappyHourController.UpdateActiveHappyHour();
                StartupNextAfterDelay();
                break;

            case GamefuelCMS.Result.Fail_ForceUpdate:
                CMSLoadingUtils.ShowAppUpdateRequired();
                break;

            case GamefuelCMS.Result.Aborted_CachedVersionMatches:
            case GamefuelCMS.Result.Fail_UnknownErrorReturned:
            case GamefuelCMS.Result.Fail_NetworkError:
            case GamefuelCMS.Result.Fail_ParsingError:
                // fall back to the next data source on the following frame
                switch (result.source)
                {
                    case GamefuelCMS.Source.Remote:
                        _rootBehaviour.StartCoroutine(DoAfterDelayCoroutine(delegate ()
                        {
                            MainController.Instance.LoadCMS(GamefuelCMS.Source.LocalCached, HandleCmsLoadResult, true, null);
                        }));
                        break;

                    case GamefuelCMS.Source.LocalCached:
                        _rootBehaviour.StartCoroutine(DoAfterDelayCoroutine(delegate ()
                        {
                            MainController.Instance.LoadCMS(GamefuelCMS.Source.LocalBundled, HandleCmsLoadResult, true, null);
                        }));
                        break;

                    case GamefuelCMS.Source.LocalBundled:
                        throw new Exception("Failed to load bundled data! Game won't be able to progress!");

                    default:
                        throw new Exception("Unhandled CMS loading source: " + result.source);
                }
                break;

            default:
                throw new Exception("Unhandled CMS loading result: " + result.result);
        }
    }

    /// <summary>
    /// Tracks whether an in-app message paused the game; the flag makes repeated OnShow or
    /// OnShowing calls pause only once and OnDismiss resume only when a pause was recorded.
    /// </summary>
    private class SwrveMessageListener : Swrve.Messaging.ISwrveMessageListener
    {
        public bool RegisteredPause { get; private set; }

        public void OnShow(Swrve.Messaging.SwrveMessageFormat format)
        {
            // Pause gameplay here if necessary
            if (!RegisteredPause)
            {
                MainController.Instance.PopupController.ShowSpinner(); // so the IAM pop up screen can remove the spinner if desired
                MainController.Instance.CallOnApplicationPauseCallbacks(true);
                RegisteredPause = true;
            }
        }

        public void OnShowing(Swrve.Messaging.SwrveMessageFormat format)
        {
            // Pause gameplay here if necessary
            if (!RegisteredPause)
            {
                MainController.Instance.PopupController.ShowSpinner(); // so the system can check when this pop up is showing via other objects
                MainController.Instance.CallOnApplicationPauseCallbacks(true);
                RegisteredPause = true;
            }
        }

        public void OnDismiss(Swrve.Messaging.SwrveMessageFormat format)
        {
            // Resume gameplay here if necessary
            if (RegisteredPause)
            {
                MainController.Instance.PopupController.HideSpinner();
                MainController.Instance.CallOnApplicationPauseCallbacks(false);
                RegisteredPause = false;
            }
        }
    }
    private class SwrveButtonListener : Swrve.Messaging.ISwrveCustomButtonListener
    {
        public void OnAction(string customAction)
        {
            try
            {
                var uri = new Uri(customAction);
                if (uri.Scheme == "unicorn")
                {
                    // deeplink should be: unicorn://store/{section}
                    StoreManager.Sections startingSection;

                    switch (uri.Host)
                    {
                        case "store":
                            startingSection = StoreManager.Sections.Gems;
                            if (string.IsNullOrEmpty(uri.AbsolutePath) == false && uri.AbsolutePath.Length > 2)
                            {
                                startingSection = (StoreManager.Sections)Enum.Parse(typeof(StoreManager.Sections), uri.AbsolutePath.Substring(1).Trim(), true);
                            }
                            MainController.Instance.StoreManager.Open(startingSection, null, -10f, null, null, MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton());
                            break;
                        case "map":
                            SceneManager.LoadScene(SceneManager.SceneName.CaseSelect); 
                            break;
                    }
                }
                else
                    Application.OpenURL(customAction);
            }
            catch (Exception e)
            {
                Fabric.Crashlytics.Crashlytics.RecordCustomException("swrve_deeplink", customAction + "\n\r" + e.Message, e.StackTrace);
            }
        }
    }
}
