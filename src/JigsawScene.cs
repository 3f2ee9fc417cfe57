/*
 * Runs the jigsaw minigame scene. Init picks a scene definition, either from the cheat override id
 * in standalone mode or from session state. It then spawns the minigame UI and loads the
 * definition's asset bundle; when the bundle arrives, it builds JigsawTextures, calls base.Init,
 * generates the puzzle and gives the UI its callbacks. Play begins through a countdown, or, for
 * players who have not viewed the "reparo" tutorial, through a tutorial popup whose continue
 * callback calls StartGame. StartGame subscribes gestures and starts a timer coroutine that adds
 * up unpaused time until JigsawComplete clears _isInPlay and turns that time into a rank and
 * reward.
 */
using System;
using System.Collections;
using Rennelor;
using Unicorn;
using UnityEngine;
using Localisation;
using Tutorial;

public class JigsawScene : SceneController
{
	[SerializeField] private JigsawGenerator PuzzleGenerator;

	private MinigameUI _minigameUI;
	private CMS.JigsawSceneDefinition _jigsawSceneDefinition;
	private CMS.JigsawSceneSettings _jigsawSceneSettings;
	/// <summary>
	/// Seconds of unpaused play. Init resets it to 0, the UI shows it truncated to whole seconds,
	/// and JigsawComplete converts it to milliseconds.
	/// </summary>
	private float _elapsedTime;
	/// <summary>
	/// Loop condition for StartTimer: StartGame sets it true and JigsawComplete sets it false.
	/// </summary>
	private bool _isInPlay;
	private bool _paused;
	private JigsawSceneOptions _jigsawOptions;
	private AudioClip _jigsawCompleteClip;

    protected override void Awake ()
    {
        base.Awake();
    }

	private void OnDestroy()
	{
		// Clears the back-button flag that Init sets, but only if it is still set.
		if (MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCanExitFromTutorial()){
			MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetCanExitFromTutorial(false);
		}

		// Undoes the gesture subscription made in StartGame; Unity's null check also covers a
		// destroyed generator.
		if (PuzzleGenerator != null)
		{
			PuzzleGenerator.UnsubscribeFromGestureEvents();
		}
	}

	protected override void Init()
	{
		MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetCanExitFromTutorial(true);
		_jigsawOptions = SessionState.Instance.GameOptions.JigsawSceneOptions;

		MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().SetActive(false);

		_elapsedTime = 0;

		// The countdown is the default start; players who have not viewed the "reparo" tutorial
		// get SkipCountdown, which shows the tutorial first.
		Action startCallback = StartCountdown;

		if (!MonoBehaviourSingleton<MainController>.Instance.User.IsTutorialSequenceViewed("reparo"))
		{
			startCallback = SkipCountdown;
		}

		// In standalone mode an unknown override id makes Init return before any UI, bundle load
		// or base.Init, so the scene never starts; a known id also sets the session spell to
		// "reparo".
		if (_standaloneMode)
        {
            if (!MonoBehaviourSingleton<MainController>.Instance.CMSData.JigsawSceneDefinitionData.ContainsKey(MonoBehaviourSingleton<Cheats>.Instance.JigsawSceneOverrideId))
            {
                return;
            }
            
            _jigsawSceneDefinition = MonoBehaviourSingleton<MainController>.Instance.CMSData.JigsawSceneDefinitionData[MonoBehaviourSingleton<Cheats>.Instance.JigsawSceneOverrideId];
			SessionState.Instance.MinigameSpell = MonoBehaviourSingleton<MainController>.Instance.CMSData.SpellsData["reparo"];
        }
        else
        {
            _jigsawSceneDefinition = SessionState.Instance.JigsawSceneDefinition;
        }

		// The UI sits 1.5 units along Vector3.back from this object, e.g. a scene at z=0 puts the
		// UI at z=-1.5.
		GameObject minigameUIPrefab = Instantiate(Resources.Load("UI/Minigames/UI_1920x1080")) as GameObject;
		minigameUIPrefab.transform.position = transform.position + 1.5f * Vector3.back;
		_minigameUI = minigameUIPrefab.GetComponent<MinigameUI>();

		_jigsawSceneSettings = MonoBehaviourSingleton<MainController>.Instance.CMSData.JigsawSceneSettings;

		// Everything that needs the textures, including base.Init, runs inside this load callback
		// rather than straight after the call.
		AssetBundleManager.LoadFromCacheOrDownload(_jigsawSceneDefinition.GetAssetBundleUri(), _jigsawSceneDefinition.GetAssetBundleCacheVersion(),
			(url, assetBundle) =>
			{
				int numberOfMasks = _jigsawSceneDefinition.JigsawMask.MaskPieces.Length;

				JigsawTextures jigsawTextures = new JigsawTextures
				{
					Source = assetBundle.LoadAsset("base") as Texture2D,
					Masks = new Texture2D[numberOfMasks],
					OverlapMasks = new Texture2D[numberOfMasks]
				};

				// Asset names are 1-based and array slots 0-based: with 3 mask pieces,
				// "mask1".."mask3" fill Masks[0..2] and "overlap1".."overlap3" fill
				// OverlapMasks[0..2].
				for (int i = 1; i <= numberOfMasks; i++)
				{
					jigsawTextures.Masks[i - 1] = assetBundle.LoadAsset("mask" + i) as Texture2D;
					jigsawTextures.OverlapMasks[i - 1] = assetBundle.LoadAsset("overlap" + i) as Texture2D;
				}

                base.Init();
                
				GeneratePuzzle(jigsawTextures);

				// The initial time is 0 here because _elapsedTime was reset above.
				_minigameUI.Init((int)_elapsedTime, startCallback, MoveToNextScene, Pause, Unpause, ExitScene, Localiser.Localise("minigame_jigsaw_go"), false);
			}, null, true, true);
	}

	private void GeneratePuzzle(JigsawTextures jigsawTextures)
	{
		// Passes JigsawComplete and JigsawAnimationComplete for the generator to call back.
		PuzzleGenerator.Init(_jigsawSceneDefinition, _jigsawSceneSettings, _jigsawOptions.JigsawOrientationOption, jigsawTextures, JigsawComplete, JigsawAnimationComplete);
	}

    private void StartCountdown()
    {
		_minigameUI.ShowCountdownText();
		// StartGame runs when the countdown animation reports completion.
		_minigameUI.PlayCountdownAnimation(StartGame);
    }

	/// <summary>
	/// Reached from the countdown or the tutorial popup's continue button; first-time players also
	/// get the tutorial marked viewed here before gestures and the timer start.
	/// </summary>
	private void StartGame()
	{
		// listen for background cancel
		MonoBehaviourSingleton<MainController>.Instance.RegisterForApplicationPause(_minigameUI.OnAppPause);

		if (!MonoBehaviourSingleton<MainController>.Instance.User.IsTutorialSequenceViewed("reparo"))
		{
			_minigameUI.FadeOutBackground(0.5f);
			MonoBehaviourSingleton<MainController>.Instance.User.TutorialSequenceViewed("reparo");
			MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();
		}

		PuzzleGenerator.SubscribeToGestureEvents();
		_isInPlay = true;
		StartCoroutine(StartTimer());
	}

	/// <summary>
	/// Each pass waits for the end of the frame and adds deltaTime only when not paused; three
	/// unpaused 0.5 s frames give 1.5 s, which is shown as 1.
	/// </summary>
	private IEnumerator StartTimer()
	{
		while (_isInPlay)
		{
			yield return new WaitForEndOfFrame();

			if (!IsPaused())
			{
				_elapsedTime += Time.deltaTime;
				_minigameUI.SetTimeValue((int)_elapsedTime);
			}
		}
	}

	private bool IsPaused()
	{
		return _paused;
	}

	/// <summary>
	/// If the tutorial is unviewed, shows its first element, makes StartGame the continue callback
	/// and sends the tutorial event; otherwise starts at once.
	/// </summary>
	void SkipCountdown()
	{
		if (!MonoBehaviourSingleton<MainController>.Instance.User.IsTutorialSequenceViewed("reparo"))
		{
			MonoBehaviourSingleton<TutorialView>.Instance.ShowTutorialElement(MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["reparo"].TutorialElements[0], false);
			MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(StartGame);

			Unicorn.User user = MonoBehaviourSingleton<MainController>.Instance.User;
			user.SendSwrveTutorialEvent(MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["reparo"], MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["reparo"].TutorialElements[0]);
		}
		else
		{
			StartGame();
		}
	}

	/// <summary>
	/// Stops the timer loop and starts from the default reward and rank name. Outside standalone
	/// mode, the active case element's minigame definition ranks the elapsed seconds, and a null
	/// rank keeps the defaults.
	/// </summary>
	private void JigsawComplete()
	{
		_isInPlay = false;
		_minigameUI.HidePauseButton();

		int energyAmounnt = MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.DefaultMinigameEnergy;
		string RankName = Localiser.Localise("default_minigame_rank");
		
		if (!_standaloneMode)
		{
			CaseManager caseManager = MonoBehaviourSingleton<MainController>.Instance.CaseManager;
			CMS.Case currentCase = caseManager.GetCurrentCase();
			CMS.CaseElement caseElement = caseManager.ActiveCaseElement;
			// Truncated, e.g. 42.7 s gives 42700 ms.
			int timeInMs = (int)(_elapsedTime * 1000.0f);
			CMS.MinigamesRank rank = caseElement.CaseAction.MinigameDefinition.GetRank(_elapsedTime);

			if (rank != null)
			{
				energyAmounnt = rank.ScoreReward;
				RankName = rank.RankName;
			}

			MonoBehaviourSingleton<MainController>.Instance.User.CompleteMinigame(currentCase, caseElement, timeInMs, energyAmounnt);
		}

		_minigameUI.PlayEndGameAnimations(energyAmounnt, RankName.ToUpper());
	}

	private void JigsawAnimationComplete()
	{
		_minigameUI.gameObject.SetActive(true);
	}

	private void MoveToNextScene()
	{
		// In standalone mode continuing does nothing here.
		if (!_standaloneMode) // next puzzle element
		{
			MonoBehaviourSingleton<MainController>.Instance.CaseManager.ProgressCaseElement();
		}
	}

	private void Pause()
	{
		// Repeated calls do nothing; the generator is told only when the state changes.
		if (!_paused)
		{
			_paused = true;
			PuzzleGenerator.SetIsPaused(_paused);
		}
	}

	private void Unpause()
	{
		if (_paused)
		{
			_paused = false;
			PuzzleGenerator.SetIsPaused(_paused);
		}
	}

	/// <summary>
	/// Clears the back-button flag and drops gesture handlers before loading the case hub.
	/// </summary>
	private void ExitScene(){
		MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetCanExitFromTutorial(false);
		PuzzleGenerator.UnsubscribeFromGestureEvents();
		SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
	}
}
