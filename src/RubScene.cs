/*
 * Runs a touch-driven minigame in which the player rubs a substance layer drawn over an item
 * layer, either wiping the substance away (Off) or building it up (On), until enough of its alpha
 * has changed. Setup loads both textures from an asset bundle, then builds a downsampled alpha
 * mask for the substance material, a brush downsampled by the same factor, optional follow-finger
 * and blast particles, a silent looping rub sound and the minigame UI. Once StartGame runs,
 * gesture events reach OnTouch, which raycasts onto the substance quad, stamps the brush into the
 * mask, fills gaps between touches and drives particles and sound. Mask edits are uploaded once
 * per frame at frame end, where progress is shown and checked; FinishGame then drops input, swaps
 * in the finished mask and reports a time-based reward.
 */
using System.Collections;
using UnityEngine;
using SceneManager = Unicorn.SceneManager;
using Localiser = Localisation.Localiser;
using Rennelor;
using CMS;
using Unicorn;
using Tutorial;

/// <summary>
/// This controls the 'Rub' (scourgify) mini-game. Rubbing a substance to reveal an item underneath.
/// </summary>
public class RubScene : SceneController
{
    /// <summary>
    /// For the On rub type, the starting mask alpha wherever the substance is at least this opaque;
    /// mask pixels that start below it are never changed by rubbing.
    /// </summary>
    const float _rubOnBaseAlpha = 0.1f;
    const int _blastParticlePoolSize = 10;
    /// <summary>
    /// Screen distance, compared squared, that a touch must move between two processed touches for
    /// ToggleFingerMovementFX to treat the finger as moving.
    /// </summary>
    const float _startMovingDistance = 1.5f;
    /// <summary>
    /// Also the length of the rub-sound fade in StopRubAudioOverTime.
    /// </summary>
    const float FXStopMovementDuration = 0.5f; // This is how long it takes for ALL FX to stop moving if a finger is still touching.
    /// <summary>
    /// Measured in world units between raycast hit points and compared squared in
    /// SpawnBlastParticlesOverDistance.
    /// </summary>
    const float _distanceUntilSpawnNewBlastParticles = 0.8f; // The distance a finger rubs before new particles are spawned.

    [SerializeField] private Renderer substanceLayerRenderer;
    [SerializeField] private Renderer itemLayerRenderer;

    /// <summary>
    /// GetRubbingSound maps each value to a looping sound resource, with Dry also used as the
    /// fallback.
    /// </summary>
    public enum RubSfxType
    {
        Dry,
        Icy,
        Squeaky,
        Viscous,
        Wet
    }
    
    private CMS.RubSceneDefinition _rubSceneDefinition;

    /// <summary>
    /// Percentage of the substance's total alpha that must be rubbed before FinishGame runs; read
    /// from CMS settings in CompleteInit.
    /// </summary>
    private int _percentRubbedToComplete = 0;
    private float _minAlphaDrainPerSec;
    private float _maxAlphaDrainPerSec;
    private float _alphaDrainRate = 0f;
    
    private Material _substanceLayerMaterial;
    private Texture2D _substanceTexture;
    private Texture2D _itemTexture;
    /// <summary>
    /// Downsampled mask set on the substance material as _AlphaTex; rubbing edits its alpha. The
    /// second mask is swapped in by FinishGame to show the finished state.
    /// </summary>
    private Texture2D _alphaMaskToModify;
    private Texture2D _gameCompleteAlphaMask;

    private Texture2D _paintbrushTexture;
    /// <summary>
    /// Brush pixels cached once, in GetPixels row order, so ApplyClickToAlphaMask can index them as
    /// x + width * y without reading the texture on every touch.
    /// </summary>
    private Color[] _paintbrushPixelColours;

    private Camera _guiCamera;
    private Color _colourToChangeTo;

    /// <summary>
    /// Sum of each mask pixel's target alpha, built at setup; the rubbed total below climbs towards
    /// it, and their ratio drives both the UI percentage and the finish check.
    /// </summary>
    private float _totalAlphaInSubstanceTexture = 0f;
    private float _currentAlphaRubbed = 0f;

    private MinigameUI _minigameUI;

    private bool _isInPlay = false;
    private float _elapsedTimeSeconds = 0f;

    private Transform _magicParticleTransform;
    private Transform _substanceParticleTransform;
    private Transform _blastParticleTransform;

    private ParticleSystem[] _magicParticleSystems;
    private ParticleSystem[] _substanceParticleSystems;
    private ParticleSystem[] _blastParticleSystems;

    private bool _rubbingInProgress = false;
    /// <summary>
    /// True while the latest processed touch hit the substance quad; with _rubbingInProgress it
    /// keeps the blast coroutine running and interrupts the audio fade.
    /// </summary>
    private bool _raycastSuccessful = false;

    private AudioSource _rubLoopAudioSource = null;

    private bool _paused = false;

    private bool _isTutorial = false;
    private System.Action _onSpellComplete = null;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Init this instance.
    /// </summary>
    protected override void Init()
    {
        // Chooses the scene definition: in standalone mode from the cheat override id or a fixed
        // fallback id, also setting the session spell; otherwise from the session state.
        MainController.Instance.GetUserStatUI().SetActive(false);
        
        if (_standaloneMode) // Debug only.
        {
            if (MainController.Instance.CMSData.RubSceneDefinitionData.ContainsKey(Cheats.Instance.RubSceneOverrideId))
            {
                _rubSceneDefinition = MainController.Instance.CMSData.RubSceneDefinitionData[Cheats.Instance.RubSceneOverrideId];
            }
            else
            {
                Debug.LogError("Override ID: " + Cheats.Instance.RubSceneOverrideId +" does not exist on the CMS. Using hippogriff01_act1_scourgify_nest instead.");
                _rubSceneDefinition = MainController.Instance.CMSData.RubSceneDefinitionData["hippogriff01_act1_scourgify_nest"];
            }
            SessionState.Instance.MinigameSpell = MainController.Instance.CMSData.SpellsData["scourgify"];
        }
        else
        {
            _rubSceneDefinition = SessionState.Instance.RubSceneDefinition;
        }

        // The bundle loads asynchronously, so the rest of setup, including base.Init, waits in
        // CompleteInit until both textures exist.
        AssetBundleManager.LoadFromCacheOrDownload(_rubSceneDefinition.GetAssetBundleUri(), _rubSceneDefinition.GetAssetBundleCacheVersion(), (string url, AssetBundle assetBundle) =>
        {
            _itemTexture = assetBundle.LoadAsset("item") as Texture2D;
            _substanceTexture = assetBundle.LoadAsset("substance") as Texture2D;
            
            CompleteInit();
        });
    }

    private void CompleteInit()
    {
        // Base initialisation runs only here, after the bundle callback, not in Init.
        base.Init();

        // Handle the tutorial if required. We want this to be setup before the minigame is setup.
        CMS.Tutorial currentTutorial = TutorialUtils.GetCurrentTutorial(
            MainController.Instance.CMSData.TutorialData,
            SceneManager.SceneName.Rub,
            MainController.Instance.User,
            MainController.Instance.CaseManager.GetCurrentCase());
        if (currentTutorial != null)
        {
            GameObject tutorialController =
                Instantiate(Resources.Load("Controllers/" + currentTutorial.ControllerPrefab)) as GameObject;
            ScourgifyTutorialController scourgifyController = tutorialController.GetComponent<ScourgifyTutorialController>();
            scourgifyController.Init(currentTutorial);
            scourgifyController.SetupCustomCallbacks(this);
        }

        // A higher swipe opacity means a slower drain: SwipeOpacityPercentage 25 gives 0.75, while
        // 100 gives 0 and the minimum rate.
        float alphaDrainPercent = 1.0f - ((float)_rubSceneDefinition.SwipeOpacityPercentage / 100.0f);

        _percentRubbedToComplete = MainController.Instance.CMSData.RubSceneSettings.percentageToUncover;
        _minAlphaDrainPerSec = MainController.Instance.CMSData.RubSceneSettings.minAlphaDrainPerSecond;
        _maxAlphaDrainPerSec = MainController.Instance.CMSData.RubSceneSettings.maxAlphaDrainPerSecond;
        // Linear blend between the CMS limits, e.g. min 1, max 5 and 0.75 give 1 + 4 * 0.75 = 4.
        _alphaDrainRate = _minAlphaDrainPerSec + (((_maxAlphaDrainPerSec - _minAlphaDrainPerSec) * alphaDrainPercent));

        // Order matters: the alpha mask step needs the substance material set here, and it sets
        // _pixelReductionFactor, which SetupPaintbrushTexture then uses.
        ApplyTexturesAndResizeQuads();

        ApplyAlphaMaskAndCalculateAlphaInTexture();

        SpawnParticleSystems();

        SetupPaintbrushTexture();

        SetupSoundEffect();

        _guiCamera = GUICamera.Instance.GetCamera();

        GameObject minigameUIGameObject = Instantiate(Resources.Load("UI/Minigames/UI_1920x1080")) as GameObject;
        _minigameUI = minigameUIGameObject.GetComponent<MinigameUI>();
        // The UI is handed the countdown, next-scene, pause, unpause and exit callbacks; input
        // only starts once StartGame is called.
        _minigameUI.Init(0, StartCountdown, MoveToNextScene, Pause, Unpause, ExitScene, Localiser.Localise("minigame_rub_go"), true);
    }

    // The tutorial prefab in this scene calls this to hook up custom things.
    public void SetupTutorial(System.Action onSpellComplete)
    {
        // Makes StartCountdown run the stored callback in place of the countdown.
        _isTutorial = true;
        _onSpellComplete = onSpellComplete;
    }

    private void ApplyTexturesAndResizeQuads()
    {
        // Quads are scaled so one texture pixel maps to one screen pixel, e.g. a 1024-pixel-wide
        // texture at 100 pixels per meter becomes 10.24 units wide.
        float pixPerUnit = tk2dCamera.Instance.CameraSettings.orthographicPixelsPerMeter;

        // Renderer.material gives this renderer its own material instance, so setting the alpha
        // texture affects only this quad.
        _substanceLayerMaterial = substanceLayerRenderer.material;
        _substanceLayerMaterial.mainTexture = _substanceTexture;
        substanceLayerRenderer.transform.localScale = new Vector3(_substanceTexture.width / pixPerUnit, _substanceTexture.height / pixPerUnit, 1.0f);

        Material itemLayerMaterial = itemLayerRenderer.material;
        itemLayerMaterial.mainTexture = _itemTexture;
        itemLayerRenderer.transform.localScale = new Vector3(_itemTexture.width / pixPerUnit, _itemTexture.height / pixPerUnit, 1.0f);
    }

    private int _pixelReductionFactor = 8;

    private void ApplyAlphaMaskAndCalculateAlphaInTexture()
    {
        // Mask and brush sizes are both divided by this factor with integer division, e.g. a
        // 1024x768 substance with factor 8 gives a 128x96 mask.
        _pixelReductionFactor = _rubSceneDefinition.PixelReductionFactor;
        
        _colourToChangeTo = Color.white;
        _colourToChangeTo.a = 0;

        _totalAlphaInSubstanceTexture = 0f;
        
        _alphaMaskToModify = new Texture2D(_substanceTexture.width / _pixelReductionFactor, _substanceTexture.height / _pixelReductionFactor, TextureFormat.RGBA32, false);
        _gameCompleteAlphaMask = new Texture2D(_substanceTexture.width / _pixelReductionFactor, _substanceTexture.height / _pixelReductionFactor, TextureFormat.RGBA32, false);
        
        Color pixelColour;
        for (int y = 0; y < _alphaMaskToModify.height; ++y)
        {
            for (int x = 0; x < _alphaMaskToModify.width; ++x)
            {
                // Samples the full-size substance at normalised coordinates, so each mask pixel
                // takes a bilinear blend of its area.
                pixelColour = _substanceTexture.GetPixelBilinear((float)x / (float)_alphaMaskToModify.width, (float)y / (float)_alphaMaskToModify.height);

                // Off: the mask starts as black with the substance's own alpha, the substance
                // alpha is the amount to rub away, and the finished mask is fully clear.
                if (_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.Off)
                {
                    if (pixelColour.a > 0f)
                    {
                        _colourToChangeTo = Color.black;
                        _colourToChangeTo.a = pixelColour.a;
                    }
                    else
                    {
                        _colourToChangeTo = Color.clear;
                    }

                    // Setup the alpha mask for when the substance has been cleared off.
                    _gameCompleteAlphaMask.SetPixel(x, y, Color.clear);
                }
                else if (_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.On)
                {
                    // On: a pixel with substance alpha 0.05 keeps mask alpha 0.05 and adds nothing
                    // to the total; one with alpha 0.5 starts at 0.1 and adds 0.9. The finished
                    // mask keeps the substance colour with that adjusted alpha.
                    _colourToChangeTo = Color.black;

                    if (pixelColour.a < _rubOnBaseAlpha)
                    {
                        _colourToChangeTo.a = pixelColour.a;
                        pixelColour.a = 0f;
                    }
                    else
                    {
                        _colourToChangeTo.a = _rubOnBaseAlpha;
                        pixelColour.a = 1f - _colourToChangeTo.a;
                    }

                    // Setup the alpha mask for when the substance has been added.
                    _gameCompleteAlphaMask.SetPixel(x, y, pixelColour);
                }

                // For any other rub type, the colour is still the transparent white set before the
                // loop.
                _alphaMaskToModify.SetPixel(x, y, _colourToChangeTo);

                _totalAlphaInSubstanceTexture += pixelColour.a;
            }
        }

        // Apply uploads the CPU-side pixel edits to the GPU; without it the material would not
        // show them.
        _alphaMaskToModify.Apply();
        _gameCompleteAlphaMask.Apply();

        _substanceLayerMaterial.SetTexture("_AlphaTex", _alphaMaskToModify);
    }

    /// <summary>
    /// Each effect is optional; an empty name leaves its array null, which every Play and Stop
    /// helper checks before acting.
    /// </summary>
    private void SpawnParticleSystems()
    {
        if (!string.IsNullOrEmpty(_rubSceneDefinition.MagicFollowFingerFXName))
        {
            GameObject magicParticlesGameObject =
                Instantiate(Resources.Load(_rubSceneDefinition.MagicFollowFingerFXName)) as GameObject;
            _magicParticleTransform = magicParticlesGameObject.transform;
            _magicParticleSystems = magicParticlesGameObject.GetComponentsInChildren<ParticleSystem>(true);

            StopMagicParticles();
        }

        if (!string.IsNullOrEmpty(_rubSceneDefinition.SubstanceFollowFingerFXName))
        {
            GameObject substanceParticlesGameObject =
                Instantiate(Resources.Load(_rubSceneDefinition.SubstanceFollowFingerFXName)) as GameObject;
            _substanceParticleTransform = substanceParticlesGameObject.transform;
            _substanceParticleSystems = substanceParticlesGameObject.GetComponentsInChildren<ParticleSystem>(true);

            StopSubstanceParticles();
        }

        if (!string.IsNullOrEmpty(_rubSceneDefinition.SubstanceBlastFXName))
        {
            GameObject blastParticlesGameObject =
                Instantiate(Resources.Load(_rubSceneDefinition.SubstanceBlastFXName)) as GameObject;
            _blastParticleTransform = blastParticlesGameObject.transform;
            _blastParticleSystems = blastParticlesGameObject.GetComponentsInChildren<ParticleSystem>(true);

            StopBlastParticles();
        }
    }

    /// <summary>
    /// Magic and blast effects are also cleared, removing live particles at once;
    /// StopSubstanceParticles only stops emission, so existing substance particles finish their
    /// lifetime.
    /// </summary>
    private void StopMagicParticles()
    {
        if (_magicParticleSystems == null) return;

        for (int i = 0; i < _magicParticleSystems.Length; ++i)
        {
            _magicParticleSystems[i].Stop();
            _magicParticleSystems[i].Clear();
        }
    }

    private void StopSubstanceParticles()
    {
        if (_substanceParticleSystems == null) return;

        for (int i = 0; i < _substanceParticleSystems.Length; ++i)
        {
            _substanceParticleSystems[i].Stop();
        }
    }

    private void StopBlastParticles()
    {
        if (_blastParticleSystems == null) return;

        for (int i = 0; i < _blastParticleSystems.Length; ++i)
        {
            _blastParticleSystems[i].Stop();
            _blastParticleSystems[i].Clear();
        }
    }

    private void PlayMagicParticles()
    {
        if (_magicParticleSystems == null) return;

        for (int i = 0; i < _magicParticleSystems.Length; ++i)
        {
            _magicParticleSystems[i].Play();
        }
    }

    private void PlaySubstanceParticles()
    {
        if (_substanceParticleSystems == null) return;

        for (int i = 0; i < _substanceParticleSystems.Length; ++i)
        {
            _substanceParticleSystems[i].Play();
        }
    }

    private void PlayBlastParticles()
    {
        if (_blastParticleSystems == null) return;

        for (int i = 0; i < _blastParticleSystems.Length; ++i)
        {
            _blastParticleSystems[i].Play();
        }
    }

    /// <summary>
    /// Downsamples the brush by the mask's factor so a stamp covers the same share of the substance
    /// as at full size, e.g. a 256-pixel brush with factor 8 becomes 32 pixels.
    /// </summary>
    private void SetupPaintbrushTexture()
    {
        Texture2D paintbrushTextureFromResources = Resources.Load(_rubSceneDefinition.PaintbrushTextureName) as Texture2D;
        paintbrushTextureFromResources.filterMode = FilterMode.Bilinear;
        
        _paintbrushTexture = new Texture2D(paintbrushTextureFromResources.width / _pixelReductionFactor, paintbrushTextureFromResources.height / _pixelReductionFactor, TextureFormat.RGBA32, false);

        for (int y = 0; y < _paintbrushTexture.height; ++y)
        {
            for (int x = 0; x < _paintbrushTexture.width; ++x)
            {
                _paintbrushTexture.SetPixel(x, y, paintbrushTextureFromResources.GetPixelBilinear((float)x / (float)_paintbrushTexture.width, (float)y / (float)_paintbrushTexture.height));
            }
        }
            
        _paintbrushTexture.Apply();

        _paintbrushPixelColours = _paintbrushTexture.GetPixels();
    }

    private void SetupSoundEffect()
    {
        string rubbingSoundName = GetRubbingSound();

        if (rubbingSoundName != string.Empty)
        {
            AudioClip loopingClip = Resources.Load(rubbingSoundName) as AudioClip;

            if (loopingClip != null)
            {
                // The loop starts playing at volume 0, so later code only changes volume to make
                // it heard.
                _rubLoopAudioSource = AudioLib.Instance.PlayLoopingSFX(loopingClip);
                _rubLoopAudioSource.volume = 0f;
                _rubLoopAudioSource.Play();
            }
            else
            {
                Debug.LogError(rubbingSoundName + " hasn't loaded from Resources!  Check it's a valid sound!");
            }
        }
    }

    /// <summary>
    /// A null definition or an unlisted type falls back to the dry sound.
    /// </summary>
    private string GetRubbingSound()
    {
        if (_rubSceneDefinition != null)
        {
            switch (_rubSceneDefinition.SubstanceRubSoundFXType)
            {
                case RubSfxType.Dry:
                    return "sfx_projectunicorn_rubbing_dry_substance_loop";
                case RubSfxType.Icy:
                    return "sfx_projectunicorn_rubbing_icy_surface_loop";
                case RubSfxType.Squeaky:
                    return "sfx_projectunicorn_rubbing_squeaky_surface_loop";
                case RubSfxType.Viscous:
                    return "sfx_projectunicorn_rubbing_viscous_surface_loop";
                case RubSfxType.Wet:
                    return "sfx_projectunicorn_rubbing_wet_surface_loop";
                default:
                    return "sfx_projectunicorn_rubbing_dry_substance_loop";
            }
        }

        return "sfx_projectunicorn_rubbing_dry_substance_loop";
    }

    /// <summary>
    /// In the tutorial path StartGame is not called here, so input and the timer wait until
    /// something else calls it.
    /// </summary>
    private void StartCountdown()
    {
        // This is a tutorial, so bypass the whole UI & countdown thing, and just kick off the spell.
        if (_isTutorial)
        {
            _minigameUI.FadeOutBackground(3.8f); // 3.8 allows for 0.2s blur (sent to shader) and 3.6s blur duration.
            _onSpellComplete();
            _onSpellComplete = null; // We don't want to keep hold of the callback.
        }
        else
        {
            _minigameUI.ShowCountdownText();
            _minigameUI.PlayCountdownAnimation(StartGame);
        }
    }

    public void StartGame()
    {
        // Lets the UI react to the application pausing while the game is in play.
        MainController.Instance.RegisterForApplicationPause(_minigameUI.OnAppPause);

        SubscribeToGestureEvents();

        _isInPlay = true;
        StartCoroutine(StartTimer());
    }

    private IEnumerator StartTimer()
    {
        _elapsedTimeSeconds = 0f;

        while (_isInPlay)
        {
            // Each step waits for frame end, and the loop ends on the next step after FinishGame
            // clears _isInPlay.
            yield return new WaitForEndOfFrame();

            if (!IsPaused())
            {
                _elapsedTimeSeconds += Time.deltaTime;
                // The UI shows whole seconds; 12.7 seconds displays as 12.
                _minigameUI.SetTimeValue((int)_elapsedTimeSeconds);
            }
        }
    }

    private bool IsPaused()
    {
        return _paused;
    }

    private void SubscribeToGestureEvents()
    {
        // Mouse and touch events feed the same handlers; if both fire in one frame, OnTouch's
        // per-frame gate lets only the first through.
        IT_Gesture.onMouse1DownE += OnFirstTouch;
        IT_Gesture.onMouse1E += OnTouch;
        IT_Gesture.onMouse1UpE += OnStopTouch;

        IT_Gesture.onTouchDownPosE += OnFirstTouch;
        IT_Gesture.onTouchPosE += OnTouch;
        IT_Gesture.onTouchUpPosE += OnStopTouch;
    }

    private void UnsubscribeFromGestureEvents()
    {
        IT_Gesture.onMouse1DownE -= OnFirstTouch;
        IT_Gesture.onMouse1E -= OnTouch;
        IT_Gesture.onMouse1UpE -= OnStopTouch;

        IT_Gesture.onTouchDownPosE -= OnFirstTouch;
        IT_Gesture.onTouchPosE -= OnTouch;
        IT_Gesture.onTouchUpPosE -= OnStopTouch;
    }

    private void OnFirstTouch(Vector2 touchPosition)
    {
        // Don't allow any interaction while the game is paused.
        if (_paused) return;
        
        _firstClickMade = true;
        // Starting from another finger still on screen means the first interpolation joins both
        // fingers; with one finger or a mouse it has zero length.
        _previousTouchPosition = GetOtherFingerTap(touchPosition);

        OnTouch(touchPosition);
        // Set after OnTouch so the blast coroutine started next sees the raycast result of this
        // touch.
        _rubbingInProgress = true;

        StartCoroutine(SpawnBlastParticlesOverDistance());
    }

    /// <summary>
    /// Returns the first touch at a different position, or the given position when there is none,
    /// including for mouse input where Input.touches is empty.
    /// </summary>
    private Vector2 GetOtherFingerTap(Vector2 currentTouchPosition)
    {
        for (int i = 0; i < Input.touches.Length; ++i)
        {
            if (Input.touches[i].position != currentTouchPosition)
            {
                return Input.touches[i].position;
            }
        }
        return currentTouchPosition;
    }

    private Vector2 _previousTouchPosition;
    private bool _firstClickMade = false;

    private RaycastHit _hit;
    private Ray _screenToPointRay;
    private int _alphaMaskStartPointX, _alphaMaskStartPointY;
    private bool _touchRegisteredForFrame = false;

    private void OnTouch(Vector2 touchPosition)
    {
        // Don't allow any interaction while the game is paused.
        if (_paused || _touchRegisteredForFrame) return;

        // Only one touch is processed per frame; the coroutine clears the flag at frame end.
        _touchRegisteredForFrame = true;
        StartCoroutine(RegisterTouchAtEndOfFrame());

        _screenToPointRay = _guiCamera.ScreenPointToRay(touchPosition);
        if (Physics.Raycast(_screenToPointRay, out _hit, 60f))
        {
            _alphaMaskStartPointX = 0;
            _alphaMaskStartPointY = 0;

            ApplyClickToAlphaMask(_hit.textureCoord);

            if (_magicParticleTransform != null)
            {
                // Follow effects sit at the hit point pushed along negative z, the magic effect by
                // 1 unit and the substance effect by 0.5.
                _magicParticleTransform.position = _hit.point + Vector3.back;
            }

            if (_substanceParticleTransform != null)
            {
                _substanceParticleTransform.position = _hit.point + Vector3.back * 0.5f;
            }

            // Interpolate drawn line between discrete user touches.
            if (!_firstClickMade)
            {
                _previousTouchPosition = touchPosition;
                _firstClickMade = true;
            }
            // Runs before _previousTouchPosition is overwritten at the end of this method, so the
            // previous touch is still the line's far end.
            InterpolateLine(touchPosition, _previousTouchPosition);

            // Runs before _raycastSuccessful is set, so it can tell the first hit after a miss and
            // restart the effects.
            ToggleFingerMovementFX(touchPosition);

            _raycastSuccessful = true;
        }
        else if (_raycastSuccessful)
        {
            // Only the first miss after a hit stops the follow effects and starts the audio fade;
            // later misses do nothing until a hit resets the flag.
            StopMagicParticles();
            StopSubstanceParticles();
            _raycastSuccessful = false;
            
            StartCoroutine(StopRubAudioOverTime());
        }

        _previousTouchPosition = touchPosition;
    }

    private IEnumerator RegisterTouchAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();

        _touchRegisteredForFrame = false;
    }

    private int _alphaMaskPixelX, _alphaMaskPixelY;
    private int _colourArrayIndex;
    private Color[] _alphaMaskPixelColours;
    private float _calculatedAlphaAdjustment;
    private bool _alphaMaskChanged = false;
    /// <summary>
    /// Stamps the brush once, centred on the hit's texture coordinate, editing one brush-sized
    /// block of the mask and crediting the rubbed alpha.
    /// </summary>
    private void ApplyClickToAlphaMask(Vector2 texCoordinates)
    {
        // Clamped so the block stays inside the mask, e.g. mask width 128, brush 32 and u 0.1 give
        // floor(12.8 - 16) = -4, clamped to 0.
        _alphaMaskStartPointX = Mathf.Clamp(Mathf.FloorToInt((texCoordinates.x * _alphaMaskToModify.width) - ((float)_paintbrushTexture.width * 0.5f)), 0, _alphaMaskToModify.width - _paintbrushTexture.width);
        _alphaMaskStartPointY = Mathf.Clamp(Mathf.FloorToInt((texCoordinates.y * _alphaMaskToModify.height) - ((float)_paintbrushTexture.width * 0.5f)), 0, _alphaMaskToModify.height - _paintbrushTexture.height);

        // Reads the whole block once; edits go into this array and are written back in one
        // SetPixels call.
        _alphaMaskPixelColours = _alphaMaskToModify.GetPixels(_alphaMaskStartPointX, _alphaMaskStartPointY, _paintbrushTexture.width, _paintbrushTexture.height);

        for (int y = 0; y < _paintbrushTexture.height; ++y)
        {
            for (int x = 0; x < _paintbrushTexture.width; ++x)
            {
                _alphaMaskPixelX = _alphaMaskStartPointX + x;
                _alphaMaskPixelY = _alphaMaskStartPointY + y;
                _colourArrayIndex = x + (_paintbrushTexture.width * y);

                // Brush pixels with alpha 0.2 or less are ignored, so the brush edge doesn't rub.
                if (_alphaMaskPixelX >= 0
                    && _alphaMaskPixelX < _alphaMaskToModify.width
                    && _alphaMaskPixelY >= 0
                    && _alphaMaskPixelY < _alphaMaskToModify.height
                    && _paintbrushPixelColours[_colourArrayIndex].a > 0.2f)
                {
                    // Off pixels change only while they still have alpha; On pixels only between
                    // the base alpha and fully opaque.
                    if ((_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.Off && _alphaMaskPixelColours[_colourArrayIndex].a > 0f)
                        || (_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.On && _alphaMaskPixelColours[_colourArrayIndex].a >= _rubOnBaseAlpha && _alphaMaskPixelColours[_colourArrayIndex].a < 1f))
                    {
                        // With brush alpha 1 and drain rate 4, a pixel changes by at most 0.12 per
                        // stamp.
                        _calculatedAlphaAdjustment = _paintbrushPixelColours[_colourArrayIndex].a * _alphaDrainRate * 0.03f;

                        // Credits at most the adjustment and never more than the pixel's current
                        // mask alpha, e.g. 0.12 on a pixel at 0.5, or 0.05 on a pixel at 0.05.
                        _currentAlphaRubbed = Mathf.MoveTowards(_currentAlphaRubbed, _currentAlphaRubbed + _alphaMaskPixelColours[_colourArrayIndex].a, _calculatedAlphaAdjustment);
                        
                        if (_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.Off)
                        {
                            _alphaMaskPixelColours[_colourArrayIndex].a = Mathf.MoveTowards(_alphaMaskPixelColours[_colourArrayIndex].a, 0f, _calculatedAlphaAdjustment);
                        }
                        else if (_rubSceneDefinition.RubType == RubSceneDefinition.RubTypes.On)
                        {
                            _alphaMaskPixelColours[_colourArrayIndex].a = Mathf.MoveTowards(_alphaMaskPixelColours[_colourArrayIndex].a, 1f, _calculatedAlphaAdjustment);
                        }
                    }
                }
            }
        }

        _alphaMaskToModify.SetPixels(_alphaMaskStartPointX, _alphaMaskStartPointY, _paintbrushTexture.width, _paintbrushTexture.height, _alphaMaskPixelColours);

        // Many stamps in one frame share a single upload, progress update and finish check.
        if (!_alphaMaskChanged)
        {
            StartCoroutine(ApplyChangesToAlphaMaskOnFrameEnd());
            _alphaMaskChanged = true;
        }
    }

    private IEnumerator ApplyChangesToAlphaMaskOnFrameEnd()
    {
        yield return new WaitForEndOfFrame();

        _alphaMaskToModify.Apply();
        _alphaMaskChanged = false;

        // Progress is shown against the target, not the whole: total 1000 and 80 percent give a
        // denominator of 1000 - 200 = 800, so 400 rubbed shows 50 and 800 or more shows 100.
        _minigameUI.SetPercentageDone(Mathf.Min(Mathf.FloorToInt((_currentAlphaRubbed / (_totalAlphaInSubstanceTexture - (_totalAlphaInSubstanceTexture * ((100f - ((float)_percentRubbedToComplete)) / 100f)))) * 100.0f), 100));

        CheckForGameOver();
    }

    private int _percentageDone;
    private bool _done;
    private void CheckForGameOver()
    {
        // Uses the whole total: 800 of 1000 is 80 percent, which finishes a game needing 80.
        _percentageDone = Mathf.FloorToInt((_currentAlphaRubbed / (_totalAlphaInSubstanceTexture)) * 100.0f);
        _done = _percentageDone >= _percentRubbedToComplete;
        if (_done) FinishGame();
    }

    private Vector2 _currentTouchPosition;
    private Vector2 _drawingDirection;
    private Vector2 _drawingDirectionNormalised;
    private float _drawingDirectionSqrMagnitude;
    private float _lineStopSqrDistance;
    /// <summary>
    /// Walks back from the current touch towards the previous one in steps of the brush width,
    /// stamping wherever the ray hits, until less than one width remains; with 100 apart and width
    /// 32, stamps fall at 68, 36 and 4 from the previous touch.
    /// </summary>
    private void InterpolateLine(Vector2 startTouchPosition, Vector2 prevTouchPosition)
    {
        _currentTouchPosition = startTouchPosition;
        _drawingDirection = _currentTouchPosition - prevTouchPosition;
        _drawingDirectionNormalised = _drawingDirection.normalized;
        _drawingDirectionSqrMagnitude = _drawingDirection.sqrMagnitude;
        _lineStopSqrDistance = _paintbrushTexture.width * _paintbrushTexture.width;
        
        while (_drawingDirectionSqrMagnitude > _lineStopSqrDistance)
        {
            _currentTouchPosition -= _drawingDirectionNormalised * (float)_paintbrushTexture.width;

            _screenToPointRay = _guiCamera.ScreenPointToRay(_currentTouchPosition);
            if (Physics.Raycast(_screenToPointRay, out _hit, 60f))
            {
                ApplyClickToAlphaMask(_hit.textureCoord);
            }

            _drawingDirection = _currentTouchPosition - prevTouchPosition;
            _drawingDirectionSqrMagnitude = _drawingDirection.sqrMagnitude;
        }
    }

    private float _touchMovementTimer = 0f;

    /// <summary>
    /// Moving past the threshold restarts stopped effects and sets full volume; standing still
    /// fades the sound over FXStopMovementDuration and then stops the effects.
    /// </summary>
    private void ToggleFingerMovementFX(Vector2 touchPosition)
    {
        if ((touchPosition - _previousTouchPosition).sqrMagnitude >= _startMovingDistance * _startMovingDistance)
        {
            if (_touchMovementTimer > 0f)
            {
                _touchMovementTimer = 0f;
                PlayMagicParticles();
                PlaySubstanceParticles();
            }
            else if (!_raycastSuccessful)
            {
                PlayMagicParticles();
                PlaySubstanceParticles();
            }
            
            if (_rubLoopAudioSource.volume < 1f)
            {
                _rubLoopAudioSource.volume = 1f;
            }
        }
        else if (_touchMovementTimer < FXStopMovementDuration)
        {
            _touchMovementTimer += Time.deltaTime;
            // After 0.25 seconds of standing still the volume is 1 - 0.25 / 0.5 = 0.5.
            _rubLoopAudioSource.volume = 1f - (_touchMovementTimer / FXStopMovementDuration);
            
            if (_touchMovementTimer >= FXStopMovementDuration)
            {
                _rubLoopAudioSource.volume = 0f;
                StopMagicParticles();
                StopSubstanceParticles();
            }
        }
    }

    private void FinishGame()
    {
        // Clearing these flags ends the timer and blast coroutines and lets the audio fade run to
        // silence.
        _isInPlay = false;
        _rubbingInProgress = false;
        _raycastSuccessful = false;
        UnsubscribeFromGestureEvents();

        StopMagicParticles();
        StopSubstanceParticles();
        StopBlastParticles();
        StartCoroutine(StopRubAudioOverTime());

        _minigameUI.HidePauseButton();

        if (_substanceLayerMaterial != null)
        {
            // Shows the finished state regardless of how much was actually rubbed.
            _substanceLayerMaterial.SetTexture("_AlphaTex", _gameCompleteAlphaMask);
        }
        else
        {
            Debug.LogError("_substanceLayerMaterial is null!", this);
        }

        int energyReward = MainController.Instance.CMSData.EnergySettings.DefaultMinigameEnergy;
        string rankString = Localiser.Localise("default_minigame_rank");
        if (!_standaloneMode)
        {
            CaseManager caseManager = MainController.Instance.CaseManager;
            Case progressingCase = caseManager.GetCurrentCase();
            CaseElement progressingCaseElement = caseManager.ActiveCaseElement;
            // For example, 12.5 seconds becomes 12500.
            int completeTimeMs = (int)(_elapsedTimeSeconds * 1000);
            // The rank depends on elapsed seconds; without one, the default energy and localised
            // rank remain.
            MinigamesRank finalRank = progressingCaseElement.CaseAction.MinigameDefinition.GetRank(_elapsedTimeSeconds);

            if (finalRank != null)
            {
                energyReward = finalRank.ScoreReward;
                rankString = finalRank.RankName;
            }
            
            MainController.Instance.User.CompleteMinigame(progressingCase, progressingCaseElement, completeTimeMs, energyReward);
        }

        // An empty or null rank name falls back to the default localised rank.
        if (!string.IsNullOrEmpty(rankString))
        {
            _minigameUI.PlayEndGameAnimations(energyReward, rankString.ToUpper());
        }
        else
        {
            Debug.LogError("rankString is null!", this);
            _minigameUI.PlayEndGameAnimations(energyReward, Localiser.Localise("default_minigame_rank").ToUpper());
        }
    }

    /// <summary>
    /// Fades from the current volume to 0 over FXStopMovementDuration, stopping early and leaving
    /// the volume as it is once rubbing resumes with a hit.
    /// </summary>
    private IEnumerator StopRubAudioOverTime()
    {
        float timer = 0f;
        float originalVolume = _rubLoopAudioSource.volume;
        while (timer < FXStopMovementDuration && (!_rubbingInProgress || !_raycastSuccessful))
        {
            timer += Time.deltaTime;
            _rubLoopAudioSource.volume = Mathf.Lerp(originalVolume, 0f, timer / FXStopMovementDuration);
            yield return null;
        }
    }

    private void MoveToNextScene()
    {
        // In standalone mode there is no case to advance, so nothing happens.
        if (!_standaloneMode)
        {
            MainController.Instance.CaseManager.ProgressCaseElement();
        }
    }

    private void Pause()
    {
        // Pause and Unpause act only during play; unsubscribing means no input reaches the
        // handlers until Unpause subscribes again.
        if (_isInPlay)
        {
            StopBlastParticles();
            StopMagicParticles();
            StopSubstanceParticles();
            _rubLoopAudioSource.volume = 0;

            UnsubscribeFromGestureEvents();
            _paused = true;
        }
    }

    private void Unpause()
    {
        if (_isInPlay)
        {
            SubscribeToGestureEvents();
            _paused = false;
        }
    }

    void OnDestroy()
    {
        // Stops gesture events calling into a destroyed scene; removing a handler that was never
        // added does nothing in C#.
        UnsubscribeFromGestureEvents();
    }

    private void ExitScene()
    {
        SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
    }

    private void OnStopTouch(Vector2 touchPosition)
    {
        StopMagicParticles();
        StopSubstanceParticles();

        _rubbingInProgress = false;
        _raycastSuccessful = false;
        // If another finger is still down, the next touch interpolates from it rather than from
        // the lifted finger.
        _previousTouchPosition = GetOtherFingerTap(touchPosition);

        StartCoroutine(StopRubAudioOverTime());
    }

    private Vector3 _prevBlastPosition;

    /// <summary>
    /// Plays the single blast effect at the first hit, then moves and replays it whenever the hit
    /// point has travelled far enough, until the finger lifts or the ray misses; each new touch
    /// starts a fresh run.
    /// </summary>
    private IEnumerator SpawnBlastParticlesOverDistance()
    {
        if (_blastParticleTransform == null)
        {
            yield break;
        }

        if (_raycastSuccessful)
        {
            PlayBlastParticlesAtPoint(_hit.point);
            _prevBlastPosition = _hit.point;
        }
        else
        {
            _prevBlastPosition = Vector3.zero;
        }
        
        while (_rubbingInProgress && _raycastSuccessful)
        {
            if (_raycastSuccessful && Vector3.SqrMagnitude(_hit.point - _prevBlastPosition) >= _distanceUntilSpawnNewBlastParticles * _distanceUntilSpawnNewBlastParticles)
            {
                // Pushed 0.1 units along negative z, the same value as _rubOnBaseAlpha.
                PlayBlastParticlesAtPoint(_hit.point + Vector3.back * _rubOnBaseAlpha);
                _prevBlastPosition = _hit.point;
            }

            yield return null;
        }
    }

    private void PlayBlastParticlesAtPoint(Vector3 position)
    {
        // There is one blast effect, so each call moves it and restarts it at the new point.
        _blastParticleTransform.position = position;
        PlayBlastParticles();
    }
}
