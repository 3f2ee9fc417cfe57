/*
 * Runs a rotating-ring puzzle minigame. CodexScene loads a sprite collection from an asset bundle,
 * then builds a CodexModel of three rings with six segments each and a CodexView that lays out the
 * image discs and tweens the rings. Swipes from the input controller are queued and applied one at
 * a time, and only while no rotation tween is running. Each finished rotation pulls the next
 * queued swipe. The puzzle is solved when every ring's rotationValue is 0, and the elapsed time
 * then decides the rank and reward. The clock runs only while _gameInPlay is set, and pausing
 * clears that flag.
 */
using Rennelor;
using System.Collections;
using System.Collections.Generic;
using Tutorial;
using CMS;
using Unicorn;
using Localisation;
using UnityEngine;
using SceneManager = Unicorn.SceneManager;

public class CodexScene : SceneController
{
    private CodexDefinition _codexDefinition;

    private CodexInputController _codexInputController;
    private CodexModel _codexModel;
    private CodexView _codexView;   
    private Queue<CodexSwipeDefinition> _swipeQueue;

    private bool _isComplete = false;

    private float _elapsedTime = 0f;
    private bool _gameInPlay = false;
    private bool _gameInPlayWhenPaused = false;

    private MinigameUI _minigameUI;

    private tk2dSpriteCollectionData _spriteData;

    private AudioClip _initialSpinSound;
    private AudioClip _rightToWrongSound;
    private AudioClip _wrongToRightSound;
    private AudioClip _wrongToWrongSound;

    const int NoRings = 3;
    const int NoSegments = 6;


    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Init()
    {
        // In standalone mode the definition comes from the cheat override id. If that id is not in
        // the CMS data, Init returns before loading anything, so CompleteInit and base.Init never
        // run.
        if(_standaloneMode == true)
        {
            if(MonoBehaviourSingleton<MainController>.Instance.CMSData.CodexDefinitionData.ContainsKey(MonoBehaviourSingleton<Cheats>.Instance.CodexSceneOverrideId))
            { 
                _codexDefinition = MonoBehaviourSingleton<MainController>.Instance.CMSData.CodexDefinitionData[MonoBehaviourSingleton<Cheats>.Instance.CodexSceneOverrideId];
                SessionState.Instance.MinigameSpell = MonoBehaviourSingleton<MainController>.Instance.CMSData.SpellsData["obliviate"];
            }
            else
            {
                return;
            }
        }
        else
        {
            _codexDefinition = SessionState.Instance.CodexDefinition;
        }

        // CompleteInit, and with it base.Init, runs only from this callback, after the bundle's
        // first asset has been instantiated. The sound clips below are loaded right after the
        // request starts, whether or not the callback has fired.
        AssetBundleManager.LoadFromCacheOrDownload(_codexDefinition.GetAssetBundleUri(), _codexDefinition.GetAssetBundleCacheVersion(),
            (url, assetBundle) =>
            {
                // Only the first asset in the bundle is used, and its GameObject is expected to
                // carry a tk2dSpriteCollectionData.
                _spriteData = (Instantiate(assetBundle.LoadAllAssets()[0]) as GameObject).GetComponent<tk2dSpriteCollectionData>();
                CompleteInit();
            });

        _initialSpinSound               = Resources.Load("sfx_projectunicorn_codex_initial_spin")               as AudioClip;
        _rightToWrongSound              = Resources.Load("sfx_projectunicorn_codex_right_to_wrong_position")    as AudioClip;
        _wrongToRightSound              = Resources.Load("sfx_projectunicorn_codex_wrong_to_right_position")    as AudioClip;
        _wrongToWrongSound              = Resources.Load("sfx_projectunicorn_codex_wrong_to_wrong_position")    as AudioClip;
    }

    private void CompleteInit()
    {
        // base.Init runs here rather than in Init, so the base controller initialises only once
        // the sprite collection exists.
        base.Init();

        MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().SetActive(false);

        _codexModel = new CodexModel(NoRings, NoSegments);

        var view = GameObject.Instantiate(Resources.Load("UI/Codex/UI_1920x1080")) as GameObject;
        view.transform.position += 1.5f * Vector3.forward;
        _codexView = view.GetComponent<CodexView>();

        _codexView.Init(_codexModel, _spriteData, _codexDefinition.ImageIds);

        _codexInputController = GetComponent<CodexInputController>();
        // The ring and segment counts are taken from the model, so the ring indices the controller
        // reports line up with _codexModel's rings.
        _codexInputController.Init(new Vector2(0f, 0f), 1.3f, 3.96f, _codexModel.GetRings().Length, _codexModel.GetNumberOfSegments(), StartSwipe, EndSwipe, SwipeRegistered);

        _swipeQueue = new Queue<CodexSwipeDefinition>();

        var minigameUIPrefab = GameObject.Instantiate(Resources.Load("UI/Minigames/UI_1920x1080")) as GameObject;
        minigameUIPrefab.transform.position = transform.position + Vector3.forward * 1.5f;
        _minigameUI = minigameUIPrefab.GetComponent<MinigameUI>();
        // _elapsedTime is still 0 here, so the timer starts at 0. The callbacks wire the
        // countdown, next-scene, pause, unpause and exit actions into this scene.
        _minigameUI.Init((int)_elapsedTime, StartCountdown, MoveToNextScene, Pause, UnPause, ExitScene, Localiser.Localise("minigame_codex_go"), false);
    }

    private void StartCountdown()
    {
        // On the first visit the first codex tutorial element is shown, and the countdown only
        // starts once the popup is continued. That callback also marks the sequence as viewed and
        // removes itself. Both paths end in StartGame after the countdown animation.
        if (MonoBehaviourSingleton<MainController>.Instance.User.IsTutorialSequenceViewed("codex") == false)
        {
            MonoBehaviourSingleton<TutorialView>.Instance.ShowTutorialElement(MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["codex"].TutorialElements[0]);
            MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(() => {
                MonoBehaviourSingleton<MainController>.Instance.User.TutorialSequenceViewed("codex");
                MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();
                _minigameUI.ShowCountdownText();
                _minigameUI.PlayCountdownAnimation(StartGame);
            });

            User user = MonoBehaviourSingleton<MainController>.Instance.User;
            user.SendSwrveTutorialEvent(MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["codex"], MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["codex"].TutorialElements[0]);
        }
        else
        {
            _minigameUI.ShowCountdownText();
            _minigameUI.PlayCountdownAnimation(StartGame);
        }        
    }

    private void Update()
    {
        // Time advances only while play is active and the puzzle is unsolved. The UI shows whole
        // seconds by truncation, so 7.9 s displays as 7.
        if(_gameInPlay == true && _isComplete == false)
        {
            _elapsedTime += Time.deltaTime;           
            _minigameUI.SetTimeValue((int)_elapsedTime);
        }
    }

    private void StartGame()
    {
        StartCoroutine(PlayStartSequence());      
    }

    /// <summary>
    /// Input and timing stay off for 1.3 s while the view spins the rings in. That matches the base
    /// tween length, but each ring's tween can run up to 0.2 s longer.
    /// </summary>
    private IEnumerator PlayStartSequence()
    {
        AudioLib.Instance.PlayOneShotSFX(_initialSpinSound, 1f, 0);
        _codexView.PlayStartSequence();

        yield return new WaitForSeconds(1.3f);
        _gameInPlay = true;
        _codexInputController.Activate();
        // Registration for application pause happens only once play has begun.
        MainController.Instance.RegisterForApplicationPause(_minigameUI.OnAppPause);
    }

    private void MoveToNextScene()
    {
        if(_standaloneMode == false)
        MainController.Instance.CaseManager.ProgressCaseElement();
    }

    /// <summary>
    /// Pause remembers whether play was running, so UnPause restores it only in that case. A pause
    /// during the countdown therefore leaves _gameInPlay false until PlayStartSequence sets it.
    /// </summary>
    private void Pause()
    {
        _gameInPlayWhenPaused = _gameInPlay;
        _gameInPlay = false;
    }

    private void UnPause()
    {
        if (_gameInPlayWhenPaused == true)
        { 
            _gameInPlay = true;
        }
    }

    private void ExitScene()
    {
        SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
    }

    private void SwipeRegistered(CodexSwipeDefinition codexSwipeDefinition)
    {
        AddSwipeToQueue(codexSwipeDefinition);
    }

    private void AddSwipeToQueue(CodexSwipeDefinition codexSwipeDefinition)
    {
        // A negative ringIndex from the input controller means the swipe hit no ring, so it is
        // dropped before queuing.
        if(codexSwipeDefinition.ringIndex < 0)
        {
            return;
        }
        _swipeQueue.Enqueue(codexSwipeDefinition);

        CheckForPlaySwipe();
    }

    /// <summary>
    /// Applies at most one queued swipe per call. It does nothing when the puzzle is solved or play
    /// is stopped, and waits while the view is tweening. OnRotateComplete calls it again to drain
    /// the queue, so swipes queued during a pause stay queued until the next swipe or completed
    /// rotation.
    /// </summary>
    private void CheckForPlaySwipe()
    {
        if (_isComplete == true || _gameInPlay == false)
            return;

        if (_codexView.GetIsTweening() == false)
        {
            if(_swipeQueue.Count > 0)
            {
                var swipeDefinition = _swipeQueue.Dequeue();

                // The rotation is read before and after the permutation so the sound can reflect
                // movement relative to the solved position 0.
                var oldRingRotationIdx = _codexModel.GetRings()[swipeDefinition.ringIndex].rotationValue;
                _codexModel.PermuteCodex(swipeDefinition.ringIndex, swipeDefinition.deltaAngle);
                var newRingRotationIdx = _codexModel.GetRings()[swipeDefinition.ringIndex].rotationValue;          

                // The view receives the new absolute segment index, not the delta, and turns the
                // ring to index times degrees-per-segment.
                _codexView.RotatePiece(swipeDefinition.ringIndex, newRingRotationIdx, OnRotateComplete);

                PlayRotationSound(oldRingRotationIdx, newRingRotationIdx);
            }
        }
    }


    /// <summary>
    /// Index 0 is the solved position, and a change from 0 is checked first. With six segments, 0→2
    /// plays right-to-wrong, 3→0 plays wrong-to-right, and 2→4 plays wrong-to-wrong. No sound plays
    /// if the index is unchanged.
    /// </summary>
    private void PlayRotationSound(int oldRingRotationIdx, int newRingRotationIdx)
    {
        if(newRingRotationIdx != oldRingRotationIdx)
        { 
            if(oldRingRotationIdx == 0)
            {
                AudioLib.Instance.PlayOneShotSFX(_rightToWrongSound, 1f, 0);
            }
            else if(newRingRotationIdx == 0)
            {
                AudioLib.Instance.PlayOneShotSFX(_wrongToRightSound, 1f, 0);
            }
            else
            {
                AudioLib.Instance.PlayOneShotSFX(_wrongToWrongSound, 1f, 0);
            }
        }
    }

    /// <summary>
    /// Highlights each ring that sits at 0, then either ends the game or pulls the next queued
    /// swipe.
    /// </summary>
    private void OnRotateComplete()
    {
        for(int i = 0; i < NoRings; i++)
        {
            _codexView.SetHighlightActive(i, _codexModel.GetRings()[i].rotationValue == 0);
        }
      
        if(_codexModel.IsCodexComplete() == true)
        {
            CompleteGame();
        }
        else
        { 
            CheckForPlaySwipe();
        }
    }

    /// <summary>
    /// Setting _isComplete stops the Update timer and makes CheckForPlaySwipe ignore any remaining
    /// queued swipes.
    /// </summary>
    private void CompleteGame()
    {
        _codexView.PlayCompleteAnimation();
        _isComplete = true;

        _minigameUI.HidePauseButton();

        // The default energy and rank name are kept in standalone mode, or when no rank matches
        // the elapsed time.
        var rankScoreReward = MonoBehaviourSingleton<MainController>.Instance.CMSData.EnergySettings.DefaultMinigameEnergy;
        var rankName = Localiser.Localise("default_minigame_rank");
        if (_standaloneMode == false)
        {
            var caseElement = MonoBehaviourSingleton<MainController>.Instance.CaseManager.ActiveCaseElement;

            var minigameRank = caseElement.CaseAction.MinigameDefinition.GetRank(_elapsedTime);
            if (minigameRank != null)
            {
                rankScoreReward = minigameRank.ScoreReward;
                rankName = minigameRank.RankName;
            }

            var activeCase = MonoBehaviourSingleton<MainController>.Instance.CaseManager.GetCurrentCase();

            // Seconds are converted to milliseconds by truncation, so 12.3456 s becomes 12345 ms.
            int timeTakenMs = (int)(_elapsedTime * 1000);
            MonoBehaviourSingleton<MainController>.Instance.User.CompleteMinigame(activeCase, caseElement, timeTakenMs, rankScoreReward);
        }

        _minigameUI.PlayEndGameAnimations(rankScoreReward, rankName.ToUpper());
    }

    private void StartSwipe()
    {
        if(_codexInputController.ringIndex > -1)
        { 
        }
    }

    private void EndSwipe()
    {
    }
}

/// <summary>
/// Pairs a ring's index with rotationValue, a count of segments from the solved position, where 0
/// means solved.
/// </summary>
public class CodexRing
{
    public int ringIndex;
    public int rotationValue;

    public CodexRing(int ringIndex, int rotationValue)
    {
        this.ringIndex = ringIndex;
        this.rotationValue = rotationValue;
    }
}

/// <summary>
/// Holds the puzzle state. The scene mutates it through PermuteCodex, and both the scene and the
/// view read ring rotations through GetRings.
/// </summary>
public class CodexModel
{
    private int _noRings;
    private int _noSegments;
    private CodexRing[] _rings;

    /// <summary>
    /// CREATE CODEX OBJECT
    /// </summary>
    public CodexModel(int noRings, int noSegments)
    {
        _noRings = noRings;
        _noSegments = noSegments;

        _rings = new CodexRing[noRings];
        for(int i = 0; i < noRings; i++)
        {
            // Random.Range with ints excludes the upper bound, so with six segments each ring
            // starts at 1 to 4. No ring starts solved.
            _rings[i] = new CodexRing(i, UnityEngine.Random.Range(1, noSegments - 1));
        }
    }

    /// <summary>
    /// Every ring is checked, and any non-zero rotationValue makes the result false.
    /// </summary>
    public bool IsCodexComplete()
    {
        bool isComplete = true;
        for (int i = 0; i < _noRings; i++)
        {
            if (_rings[i].rotationValue != 0)
            {
                isComplete = false;
            }
        }
        return isComplete;
    }

    public void PermuteCodex(int ringIndex, int deltaAngle)
    {
        // The delta is added to the segment index and wrapped with %. With six segments, 4 + 3 = 7
        // becomes 1.
        _rings[ringIndex].rotationValue = (_rings[ringIndex].rotationValue + deltaAngle) % _noSegments;
    }
    

    public CodexRing[] GetRings()
    {
        // Returns the live array rather than a copy, so callers see each permutation immediately.
        return _rings;
    }

    public int GetNumberOfSegments()
    {
        return _noSegments;
    }

    public float GetDegreesPerSegment()
    {
        // With six segments this is 360 / 6 = 60 degrees.
        return 360f / (float)_noSegments;
    }
}



/// <summary>
/// Builds the disc images around the rings and runs all ring, glow and highlight tweens. It reads
/// rotations from the shared CodexModel.
/// </summary>
public class CodexView : MonoBehaviour
{
    [SerializeField]
    private tk2dSprite[] RingSprites;
    [SerializeField]
    private tk2dSprite[] GlowSprites;
    [SerializeField]
    private GameObject CodexDiscPrefab;
    [SerializeField]
    private tk2dSprite CentralSprite;
    [SerializeField]
    private GameObject[] ImageHighlights;

    /// <summary>
    /// Set for the duration of a RotatePiece tween, and the scene uses it to gate its swipe queue.
    /// </summary>
    private bool _isTweening = false;

    private CodexModel _codexModel;

    /// <summary>
    /// Holds the current alpha of each ring's glow, so fade-ins and fade-outs start from wherever
    /// the last one stopped.
    /// </summary>
    private float[] _ringFadeValues;


    private AbstractBackground _abstractBackground;

    public void Init(CodexModel codexModel, tk2dSpriteCollectionData spriteCollectionData, string[] spriteIds)
    {
        _codexModel = codexModel;

        var rings = codexModel.GetRings();

        var discs = new CodexDisc[codexModel.GetNumberOfSegments()];
        // Both ids fall in 1 to 4. If they collide, green is bumped by one, up to 5, so the two
        // ids always differ.
        var redContextId = Random.Range(1, codexModel.GetNumberOfSegments() - 1);
        var greenContextId = Random.Range(1, codexModel.GetNumberOfSegments() - 1);
        if(greenContextId == redContextId)
        {
            greenContextId++;
        }

        for (int i = 0; i < codexModel.GetNumberOfSegments(); i++)
        {
            // Disc i sits at i * 60 + 180 degrees on a radius-2.5 circle, with sin giving x and
            // cos giving y. For example, disc 0 at 180° lands at (0, -2.5) with z rotation 0. Disc
            // 1 at 240° lands at about (-2.17, -1.25) with z rotation -60.
            var segmentAngle = i * codexModel.GetDegreesPerSegment();
            segmentAngle += 180f;

            var segmentRadius = 2.5f;
            var positionVector = new Vector3(segmentRadius * Mathf.Sin(segmentAngle * Mathf.Deg2Rad), segmentRadius * Mathf.Cos(Mathf.Deg2Rad * segmentAngle), 0);
            var quaternionRotation = Quaternion.Euler(0, 0, (-segmentAngle + 180) );

            var disc = GameObject.Instantiate(CodexDiscPrefab, positionVector, quaternionRotation) as GameObject;
            discs[i] = disc.GetComponent<CodexDisc>();
            discs[i].Init(spriteCollectionData, spriteIds, i, redContextId, greenContextId);
        }

        _ringFadeValues = new float[rings.Length];
        for(int r = 0; r < rings.Length; r ++)
        { 
            // Section r of every disc is reparented to ring sprite r, so turning one ring sprite
            // carries that slice of all discs. Each disc therefore needs at least as many
            // ImageSections as there are rings.
            for (int i = 0; i < codexModel.GetNumberOfSegments(); i++)
            {
                discs[i].ImageSections[r].transform.parent = RingSprites[r].transform;
                var position = discs[i].ImageSections[r].transform.localPosition;
                discs[i].ImageSections[r].transform.localPosition = new Vector3(position.x, position.y, -0.2f);            
            }
            _ringFadeValues[r] = 0;
            SetHighlightActive(r, false);
        }

        for (int i = 0; i < GlowSprites.Length; i++)
        {
            // Glow sprites start fully transparent.
            GlowSprites[i].color = new Color(1, 1, 1, 0);
        }

        // The central image always uses the first sprite id and is pushed to z = 4.
        CentralSprite.SetSprite(spriteCollectionData, spriteIds[0]);
        CentralSprite.GetComponent<MeshRenderer>().material.shader = Shader.Find("tk2d/BlendVertexColor");
        CentralSprite.transform.position = 4 * Vector3.forward;
        CentralSprite.scale = 0.8f * Vector3.one;      
    }

    private void PlayStartAnimation(tk2dSprite ringSprite, float startRotation, float offset, float time)
    {
        // The tween sets an absolute z angle from 0 to startRotation + offset. A ring at
        // rotationValue 3 goes 0→540°, ending visually at 180°, which is the same angle
        // RotatePiece would use for index 3.
        LeanTween.value(this.gameObject, 0, startRotation + offset, time).setOnUpdate(
            (float value) =>
            {
                ringSprite.transform.rotation = Quaternion.Euler(0, 0, value);
            }
            ).setEase(LeanTweenType.easeInOutQuad);
    }

   public void PlayStartSequence()
    {
        var delay = 0f;
        for (int i = 0; i < _codexModel.GetRings().Length; i++)
        {
            // Even rings spin an extra positive turn and odd rings a negative one. A ring at value
            // 2 with index 1 goes to 120 − 360 = −240°, which is equivalent to 120°.
            if(i % 2 == 0)
            { 
                delay = 360;
            }
            else
            {
                delay = -360;
            }
            PlayStartAnimation(RingSprites[i], _codexModel.GetRings()[i].rotationValue * _codexModel.GetDegreesPerSegment(), delay, 1.3f + Random.value * 0.2f);
        }
    }

    public void RotatePiece(int index, int angleIdx, System.Action onComplete)
    {
        _isTweening = true;
        // Rotates to an absolute angle over 0.18 s. _isTweening is cleared before onComplete runs,
        // so the callback can immediately start the next rotation through CheckForPlaySwipe.
        LeanTween.rotateZ(RingSprites[index].gameObject, angleIdx * _codexModel.GetDegreesPerSegment(), 0.18f).setEase(LeanTweenType.easeOutBack).setOnComplete(
            () => {
                        _isTweening = false;
                        onComplete();
                    }
            );
    }

    public bool GetIsTweening()
    {
        return _isTweening;
    }

    public void SetHighlightActive(int ringIndex, bool isHighlighted)
    {
        ImageHighlights[ringIndex].SetActive(isHighlighted);
    }

    public void PlayGlowAnimation(int ringIndex)
    {
        FadeInGlowElementInGame(GlowSprites[ringIndex], ringIndex);
    }

    public void FadeInGlowElementInGame(tk2dSprite sprite, int index)
    {
        var fromValue = _ringFadeValues[index];
        // The duration scales with the remaining distance, so a fade-in from 0.4 alpha takes (1 −
        // 0.4) × 0.1 = 0.06 s.
        var time = (1f - fromValue) * 0.1f;
        LeanTween.value(sprite.gameObject, fromValue, 1f, time).setOnUpdate(
                        (float value) =>
                        {
                            _ringFadeValues[index] = value;
                            sprite.color = new Color(1f, 1f, 1f, value);
                        }
                        ).setEase(LeanTweenType.easeInOutQuad);
    }

    public void PlayFadeAnimation(int ringIndex)
    {
        FadeOutGlowElementInGame(GlowSprites[ringIndex], ringIndex);
    }

    public void FadeOutGlowElementInGame(tk2dSprite sprite, int index)
    {
        var fromValue = _ringFadeValues[index];
        // A fade-out from 0.4 alpha takes 0.4 × 0.1 = 0.04 s, and from 0 it takes no time.
        var time = fromValue * 0.1f;
        LeanTween.value(sprite.gameObject, fromValue, 0f, time).setOnUpdate(
                        (float value) =>
                        {
                            _ringFadeValues[index] = value;
                            sprite.color = new Color(1f, 1f, 1f, value);
                        }
                        ).setEase(LeanTweenType.easeInOutQuad);
    }

    public void PlayCompleteAnimation()
    {
        StartCoroutine(AddFinalGlow());
    }

    private IEnumerator AddFinalGlow()
    {
        // Fades in every glow except the last, going backwards from the second-to-last and 0.1 s
        // apart, then the last one after a further 0.3 s. With four glows the order is 2, 1, 0,
        // then 3.
        for (int i = 0; i < GlowSprites.Length - 1; i++)
        {
            FadeInGlowElement(GlowSprites[GlowSprites.Length - i - 2]);
            yield return new WaitForSeconds(0.1f);
        }
        yield return new WaitForSeconds(0.3f);
        FadeInGlowElement(GlowSprites[GlowSprites.Length - 1]);
    }

    private void FadeInGlowElement(tk2dSprite glowSprite)
    {
        // Always restarts from fully clear over 0.6 s and ignores _ringFadeValues.
        glowSprite.color = Color.clear;
        LeanTween.value(glowSprite.gameObject, 0, 1f, 0.6f).setOnUpdate(
            (float value) =>
            {
                glowSprite.color = new Color(1f, 1f, 1f, value);
            }
            ).setEase(LeanTweenType.easeInOutQuad);
    }
}
