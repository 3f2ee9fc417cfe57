/*
 * Runs the tracing minigame for one spell. The player drags along a precomputed curve, and the
 * controller tracks how far along it the nearest reached point lies. From that it drives the
 * line's reveal and tint and plays sounds. At the end it shows the spell name and calls back.
 * Input only arrives after Init, which builds the curve arrays, subscribes to gesture events and
 * starts the muted tracing loop. Each mistake widens the hit tolerance. Reaching the configured
 * mistake limit, or letting the give-up timer run out while not tracing, makes the spell fill
 * itself in automatically.
 */
using System;
using System.Collections;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;
using TMPro;
using Localisation;

public class SpellCastController : MonoBehaviour
{
    /// <summary>
    /// Timings in seconds for the Try Again label: fade in, hold, then fade out.
    /// </summary>
    private const float _tryAgainFadeInTime = 0.5f;
    private const float _tryAgainShowDuration = 1.5f;
    private const float _tryAgainFadeOutTime = 0.5f;
    [SerializeField] 
    GameObject StartPromptParticles;
    [SerializeField]
    SpellLine SpellLine;
    [SerializeField]
    TextMeshPro SpellCompleteText;
    [SerializeField] 
    GameObject TrailParticleEffectGameObject;
    [SerializeField] 
    TextMeshPro TryAgainLabel;
    /// <summary>
    /// Only filled on devices that are not low-end; every use is behind an _isLowEndDevice check,
    /// because on low-end devices the trail object is destroyed.
    /// </summary>
    ParticleSystem[] _childParticles;

    /// <summary>
    /// Each mistake widens both tolerances by half their base. Once the count reaches the
    /// configured limit, press, release and drag handlers all return early.
    /// </summary>
    int _mistakes;
    /// <summary>
    /// Base world-space distance a drag may be from the nearest curve point; with 2 mistakes the
    /// tolerance becomes 1.5 * (1 + 1) = 3.
    /// </summary>
    float _distanceThreshold = 1.5f;
    
    /// <summary>
    /// Raw 0..1 arc-length progress set by drags; _smoothedSpellProgress eases toward it each
    /// frame, and _spellProgressInt is the index of the curve point last reached.
    /// </summary>
    float _spellProgressFraction;
    float _smoothedSpellProgress;
    int _spellProgressInt;
    bool _castingInProgress;
    Vector2[] _curve;
    /// <summary>
    /// Fraction of total curve length from the first point to each point, running from 0 at index 0
    /// to 1 at the last.
    /// </summary>
    float[] _cumulativeCurveFraction;
    bool _spellCompleting;
    Action _spellCompleted;
    string _spellDisplayName;
    
    AudioClip _spellCastSound;
    AudioClip _transitionToMinigameSound;
    AudioClip _spellTracingOffPathSound;
    
    AudioSource _spellTracingSound;
    bool _isLowEndDevice = false;
    
    /// <summary>
    /// Seconds left before the spell completes itself. Every accepted press and every release
    /// outside the completion sequence resets it to the configured wait, and it only counts down
    /// while not tracing.
    /// </summary>
    float _timeToGiveUp = 0;
    bool _showingTryAgain = false;
    
    void Awake()
    {
        // Low-end devices lose the trail effect entirely; otherwise it is kept hidden with its
        // particle systems stopped until the first press.
        if (MiscSettingsUtils.IsLowEndDevice(MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings))
        {
            _isLowEndDevice = true;
            Destroy(TrailParticleEffectGameObject);
        }
        else
        {
            TrailParticleEffectGameObject.SetActive(false);
            _childParticles = TrailParticleEffectGameObject.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < _childParticles.Length; i++)
                _childParticles[i].Stop();
        }
    }

    void Start()
    {
        SpellCompleteText.gameObject.SetActive(false);
        StartPromptParticles.SetActive(true);
        TryAgainLabel.color = TryAgainLabel.color.WithA(0f);
        _mistakes = 0;
    }

    void RegisterMouseInput ( )
    {
        IT_Gesture.onMouse1DownE += OnMouseDown;
        IT_Gesture.onTouchDownPosE += OnMouseDown;
        IT_Gesture.onMouse1UpE += OnMouseUp;
        IT_Gesture.onTouchUpPosE += OnMouseUp;
        IT_Gesture.onDraggingE += OnDrag;
    }

    void OnDestroy ( )
    {
        IT_Gesture.onMouse1DownE -= OnMouseDown;
        IT_Gesture.onTouchDownPosE -= OnMouseDown;
        IT_Gesture.onMouse1UpE -= OnMouseUp;
        IT_Gesture.onTouchUpPosE -= OnMouseUp;
        IT_Gesture.onDraggingE -= OnDrag;
    }

    void Update()
    {
        if (_castingInProgress && !_spellCompleting)
        {
            // Eases 30% of the remaining gap per frame, so from 0.2 toward 0.5 it moves to 0.29;
            // the reveal never jumps, but its speed depends on frame rate.
            _smoothedSpellProgress = Mathf.Lerp(_smoothedSpellProgress, _spellProgressFraction, 0.3f);
            SpellLine.SetSpellCompleteFraction(_smoothedSpellProgress);
        }

        // Counts down only once a press or release has set the timer and the player is not
        // tracing.
        if (!_castingInProgress && !_spellCompleting && _timeToGiveUp > 0f)
        {
            _timeToGiveUp -= Time.deltaTime;
            if (_timeToGiveUp < 0f)
            {
                // At 999 the input handlers' mistake-limit checks return early, unless the
                // configured limit is higher, so input stops while auto-completion runs.
                _mistakes = 999;
                StartCoroutine(AutoCompleteSpell());
            }
        }
    }
    
    public void Init(Vector3[] curvePositions, string spellDisplayName, Action spellCompleted)
    {
        _spellCompleted = spellCompleted;
        _spellDisplayName = spellDisplayName;
        // Places the start prompt on the first curve point, offset by Vector3.back.
        StartPromptParticles.transform.position = curvePositions[0] + Vector3.back;

        // Positions are stored as Vector2, so z is dropped and all distances are measured in the
        // x-y plane.
        _curve = new Vector2[curvePositions.Length];
        _cumulativeCurveFraction = new float[curvePositions.Length];
        
        // Example: points (0,0), (3,0), (3,4) give running totals 0, 3 and 7, which the next loop
        // turns into fractions 0, 3/7 and 1.
        float totalDist = 0f;

        for (int i = 0; i < curvePositions.Length; i++)
        {
            _curve[i] = curvePositions[i];
            
            if (i > 0)
            {
                totalDist += Vector2.Distance(_curve[i-1], _curve[i]);
            }
            _cumulativeCurveFraction[i] = totalDist;
        }

        // Needs a curve of nonzero length; if every point coincides, 0/0 yields NaN fractions.
        for (int i = 0; i < _cumulativeCurveFraction.Length; i++)
        {
            _cumulativeCurveFraction[i] = _cumulativeCurveFraction[i] / totalDist;
        }

        _castingInProgress = false;
        // Subscribing here, after the curve arrays exist, means no handler runs without a curve;
        // OnDestroy removes the same five handlers.
        RegisterMouseInput ( );

        _spellCastSound = Resources.Load("sfx_projectunicorn_casting_spell") as AudioClip;
        _spellTracingOffPathSound = Resources.Load("sfx_projectunicorn_spell_tracing_off_path") as AudioClip;
        _transitionToMinigameSound = Resources.Load("sfx_projectunicorn_spell_transition_to_minigame") as AudioClip;
        
        AudioClip spellTracingSoundClip = Resources.Load("sfx_projectunicorn_tracing_spell_loop") as AudioClip;
        // The loop is started and then immediately stopped and silenced; OnMouseDown restarts it
        // only when a press lands near the curve's start.
        _spellTracingSound = MonoBehaviourSingleton<AudioLib>.Instance.PlayLoopingSFX(spellTracingSoundClip);
        MuteTracingSound();
    }

    void SetParticleTrailPosition(Vector2 ScreenPosition)
    {
        if (!_isLowEndDevice)
        {
            // Converts the screen point through the GUI camera, then pushes it one unit along +z.
            TrailParticleEffectGameObject.transform.position =
                MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenToWorldPoint(ScreenPosition) + Vector3.forward;
        }
    }
    
    private void OnMouseDown( Vector2 touchPosition )
    {
        // Once mistakes reach the limit, presses are ignored, leaving any auto-completion in
        // control.
        if (_mistakes >= MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceMistakes)
            return;
        
        // Any accepted press restarts the give-up countdown, whether or not it hits the start.
        _timeToGiveUp = MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceWait;

        if (!_castingInProgress)
        {
            if (!_isLowEndDevice)
            {
                TrailParticleEffectGameObject.SetActive(true);
                for (int i = 0; i < _childParticles.Length; i++)
                    _childParticles[i].Play();
                    
                SetParticleTrailPosition(touchPosition);
            }

            
            Vector2 thisCoord =  MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenToWorldPoint(touchPosition);
            // Starting needs a press near the first point, with a tolerance 1.5 times the drag
            // tolerance: 2.25 with no mistakes and 3.375 after one.
            if (Vector2.Distance(thisCoord, _curve[ 0 ]) < _distanceThreshold * 1.5f * (1 + (_mistakes * .5f)))
            {
                _castingInProgress = true;
                SpellLine.SetIsRetracting(false);
                StartPromptParticles.SetActive(false);
                
                _spellTracingSound.Play();
                _spellTracingSound.volume = 1f;
            }
        }
    }

    void MuteTracingSound()
    {
        _spellTracingSound.Stop();
        _spellTracingSound.volume = 0f;
    }
    
    private void OnMouseUp( Vector2 upPosition )
    {
        if (_mistakes >= MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceMistakes)
            return;
        
        if (!_isLowEndDevice)
        {
            for (int i = 0; i < _childParticles.Length; i++)
                _childParticles[i].Stop();
        }

        // A release during the completion sequence changes nothing. Otherwise it cancels the
        // trace, and it only counts a mistake if a drag had already advanced progress; a tap that
        // never advanced costs nothing.
        if (!_spellCompleting)
        {
            _timeToGiveUp = MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceWait;
            _castingInProgress = false;
            SpellLine.SetIsRetracting(true);
            StartPromptParticles.SetActive(true);

            if (_spellProgressFraction > 0f)
            {
                MadeAMistake();
            }
            
            
            _spellProgressFraction = 0f;
            _smoothedSpellProgress = 0f;
            _spellProgressInt = 0;
            MuteTracingSound();
        }
    }

    /// <summary>
    /// The flag keeps repeated mistakes from starting overlapping fades.
    /// </summary>
    void ShowAndHideTryAgain()
    {
        if (_showingTryAgain == false)
            StartCoroutine(ShowAndHideTryAgainCoroutine());
    }
    
    /// <summary>
    /// Alpha rises linearly to about 1 over 0.5 s, holds for 1.5 s, then falls to about 0 over 0.5
    /// s.
    /// </summary>
    IEnumerator ShowAndHideTryAgainCoroutine()
    {
        _showingTryAgain = true;
        float timer = 0f;
        while (timer < _tryAgainFadeInTime)
        {
            timer += Time.deltaTime;
            TryAgainLabel.color = TryAgainLabel.color.WithA(timer / _tryAgainFadeInTime);
            yield return null;
        }
        yield return new WaitForSeconds(_tryAgainShowDuration);
        timer = _tryAgainFadeOutTime;
        while (timer > 0f)
        {
            timer -= Time.deltaTime;
            TryAgainLabel.color = TryAgainLabel.color.WithA(timer / _tryAgainFadeOutTime);
            yield return null;
        }

        _showingTryAgain = false;
    }
    
    private void OnDrag(DragInfo dragInfo)  
    {
        if (_spellCompleting)
            return;
        
        if (_mistakes >= MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceMistakes)
            return;
        
        SetParticleTrailPosition(dragInfo.pos);
        
        float distance;

        float closestDist = 10000;
        int   closestIndex = 0;
        
        float secondDist = 10000;
        int secondIndex = 0;
        
        if ( _castingInProgress )
        {
            // Searches only the ten points from the last reached index onward, so progress can
            // neither slip backward nor jump to a distant part of the curve that passes near the
            // finger.
            for (int i = _spellProgressInt; i < Mathf.Min(_spellProgressInt + 10, _curve.Length); i++)
            {
                Vector2 thisCoord = MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenToWorldPoint(dragInfo.pos);
                
                distance = Vector2.Distance(thisCoord, _curve[i]);
                // Only a new best pushes the old best into the second slot, so second ends up as
                // the best seen before the winner. That is not always the second-nearest point,
                // and it stays at 10000 and index 0 if the first point checked wins.
                if (distance < closestDist)
                {
                    secondDist = closestDist;
                    secondIndex = closestIndex;
                    closestDist = distance;
                    closestIndex = i;
                }
            }

            // Drag tolerance grows by 50% of the base per mistake: 1.5, then 2.25, then 3.
            if (closestDist < _distanceThreshold * (1 + (_mistakes * .5f)))
            { 
                // Progress changes only when the nearest point changes, so staying near one point
                // leaves the fraction as it is.
                if (_spellProgressInt != closestIndex)
                {
                    _spellProgressInt = closestIndex;
                    
                    float progressFrac = _cumulativeCurveFraction[closestIndex];
                    float secondCacheProgressFrac = _cumulativeCurveFraction[secondIndex];
                    // Example: a closest distance of 0.2 and a second of 0.6 give lerpVal 0.25,
                    // placing progress a quarter of the way from the closest point's fraction
                    // toward the other's.
                    float lerpVal = closestDist / (closestDist + secondDist);

                    _spellProgressFraction = Mathf.Lerp(progressFrac, secondCacheProgressFrac, lerpVal);

                    // Reaching either of the last two points counts as finishing. SpellCompleted
                    // sets _spellCompleting before its first yield, so later drags return at the
                    // top and this starts only once.
                    if (_spellProgressInt >= _curve.Length - 2)
                    {
                        StartCoroutine(SpellCompleted());
                    }
                }
            }
            else
            {
                // Straying outside tolerance aborts the trace like a release, but also plays the
                // off-path sound, counts a mistake even with no progress, and leaves the give-up
                // timer unchanged.
                _castingInProgress = false;
                SpellLine.SetIsRetracting(true);
                StartPromptParticles.SetActive(true);
                MadeAMistake();
                MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_spellTracingOffPathSound);
                MuteTracingSound();
                _spellProgressFraction = 0f;
                _smoothedSpellProgress = 0f;
                _spellProgressInt = 0;
            
            }
        }
    }

    void MadeAMistake()
    {
        // Each mistake either shows Try Again or, on reaching the limit, starts auto-completion.
        _mistakes++;
        
        if (_mistakes >= MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceMistakes)
            StartCoroutine(AutoCompleteSpell());
        else
            ShowAndHideTryAgain();
    }

    IEnumerator AutoCompleteSpell()
    {
        // After a 2 s pause, progress climbs by 1/SpellTraceAutoSpeed per second, so a setting of
        // 4 fills the line from 0 in 4 s. Setting _castingInProgress lets Update push the smoothed
        // value to the line.
        yield return new WaitForSeconds(2f);
        _castingInProgress = true;
        SpellLine.SetIsRetracting(false);
        StartPromptParticles.SetActive(false);
        while (_spellProgressFraction < 1f)
        {
            _spellProgressFraction += Time.deltaTime / MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.SpellTraceAutoSpeed;
            yield return null;
        }
        StartCoroutine(SpellCompleted());
    }
    
    IEnumerator SpellCompleted()
    {
        
        if (!_isLowEndDevice)
        {
            for (int i = 0; i < _childParticles.Length; i++)
                _childParticles[i].Stop();
        }
        
        // Set before any yield, so Update, OnDrag and OnMouseUp stop changing progress
        // immediately.
        _spellCompleting = true;
        SpellLine.PlayCompleteSequence();
        MuteTracingSound();

        
        MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_spellCastSound);

        Localiser.ReassignMeshMaterial(SpellCompleteText);
        SpellCompleteText.text = _spellDisplayName;
        SpellCompleteText.gameObject.SetActive(true);
        // The name pops to 1.3x with an overshoot ease, then grows to 2.4x while its alpha fades
        // to 0.1 over 0.4 s.
        LeanTween.scale(SpellCompleteText.gameObject, 1.3f * Vector3.one, 0.6f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
        {
            LeanTween.scale(SpellCompleteText.gameObject, 2.4f * Vector3.one, 0.6f);
            LeanTween.value(SpellCompleteText.gameObject, SpellCompleteText.color.a, 0.1f, 0.4f)
                .setOnUpdate((float value) => { SpellCompleteText.color = SpellCompleteText.color.WithA(value); });
        });
        
        
        MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_transitionToMinigameSound);
        // The callback fires 2 s after the sequence starts, regardless of the tweens' own timing.
        yield return new WaitForSeconds(2f);
        _spellCompleted();
    }
}
