/*
 * Runs the on-screen frame of a minigame: timer, countdown, progress bar, pause flow and
 * end-of-game results. Init builds everything up front: the spell intro, two abstract backgrounds,
 * the results popup and an inactive pause popup. The game then starts from the spell's completion
 * callback, or at once when the session spell id is "no_spell". The caller drives the countdown,
 * timer, percentage and end sequence through the public methods. Pause and Unpause share the
 * _paused flag and the stored music index, and the Android back button moves from Pause during
 * play to the continue callback on the results screen.
 */
using UnityEngine;
using System.Collections;
using System;
using Rennelor;
using Rennelor.Tools.Extensions;
using CMS;

public class MinigameUI : MonoBehaviour
{
    [SerializeField]
    private TMPro.TextMeshPro timeValue;
    [SerializeField]
    private GameObject timeValueHolder;
    [SerializeField]
    private GameObject infinitySymbol;
    [SerializeField]
    private GameObject countdownHolder;
    [SerializeField]
    private Animator countdownAnimator;
    [SerializeField]
    private AudioClip countdownAudioClip;
    [SerializeField]
    private float countdownAudioDelay;
    [SerializeField]
    private TMPro.TextMeshPro CountdownGoText;
    [SerializeField]
    private GameObject objectiveCompleteHolder;
    [SerializeField]
    private TMPro.TextMeshPro gameCompleteText;
    [SerializeField]
    private GameObject percentageHolder;
    [SerializeField]
    private TMPro.TextMeshPro percentageCompleteValue;
    [SerializeField]
    private tk2dUIProgressBar percentageBar;
    [SerializeField]
    private tk2dUIItem pauseButton;

    private PausePopupUI _pausePopupUI;
    private GameObject _scorePopupGameObject;
    private MinigameResultsUI _minigameResultsUI;
    private GameObject _spellGameObject;
    /// <summary>
    /// The intro background is moved in z and faded by the countdown and game-complete methods; the
    /// game-duration background is faded in once in Init and not touched again here.
    /// </summary>
    private AbstractBackground _introAbstractBackground;
    private AbstractBackground _gameDurationAbstractBackground;

    private const float kZPausePopup = -13.0f;
       
    private Action _pauseCallback;
    private Action _unpauseCallback;
    private Action _exitSceneCallback;
    private Action _continueCallback;
    private bool _canPause = true;
    private AudioClip _unPauseSound;
    private AudioClip _pauseSound;
    private bool _paused = false;
    /// <summary>
    /// -1 means no music is held paused; Pause stores the index returned by PauseActiveMusic and
    /// Unpause hands it back and resets it.
    /// </summary>
    private int _pausedMusicIndex = -1;

    public void Init(int startTime, Action startCallback, Action continueCallback, Action pauseCallback, Action unpauseCallback, Action exitSceneCallback, string countdownText, bool showProgressBar = false)
    {
        infinitySymbol.SetActive(false);
        // SetTimeValue may switch to the infinity symbol, so the symbol is hidden before the new
        // time is applied.
        SetTimeValue(startTime);

        if(showProgressBar)
        {
            SetPercentageDone(0);
            ShowPercentageBar();
        }
        else
        {
            HidePercentageBar();
        }

        SetCountdownText(countdownText);
        countdownAnimator.Stop();

        //add background and start the game when background is revealed
        float spellZPos = 0;
        // With a spell, startCallback and the minigame music run only from the spell's completion
        // delegate, which also destroys the spell object. The check further down is the exact
        // opposite of this one, so only one of the two paths starts the game.
        if (SessionState.Instance.MinigameSpell.Id != "no_spell")
        {
            _spellGameObject = Instantiate(Resources.Load("UI/SpellUI/UI_1920x1080")) as GameObject;
            _spellGameObject.transform.parent = this.transform;
            _spellGameObject.transform.localPosition = Vector3.back * 3.0f;
            Spell spellComponent = _spellGameObject.GetComponent<Spell>();
            // The spell sits at local z -3 under this object; adding 3 back to its world z places
            // the intro background relative to the spell. Without a spell, spellZPos stays 0 and
            // the intro background goes to world z 0.
            spellZPos = _spellGameObject.transform.position.z + 3.0f;

            spellComponent.Init(delegate
            {
                startCallback();
                GameObject.Destroy(_spellGameObject);
                PlayMiniGameMusic();
            }, SessionState.Instance.MinigameSpell);
        }

        _unPauseSound = Resources.Load("sfx_projectunicorn_resuming_paused_game") as AudioClip;
        _pauseSound = Resources.Load("sfx_projectunicorn_invoking_pause_menu") as AudioClip;


        // background that covers the screen
        _introAbstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(spellZPos);
        _introAbstractBackground.FadeInAbstractBackground(0.5f, null, 1.0f);

        // background that covers the screen
        _gameDurationAbstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 3.0f);
        _gameDurationAbstractBackground.FadeInAbstractBackground(0.5f, null, 1.0f);

        // Each Init call subscribes Pause again; the _paused guard in Pause keeps any extra
        // invocation from reopening the menu.
        pauseButton.OnClick += Pause;
        _pauseCallback = pauseCallback;
        _unpauseCallback = unpauseCallback;
        _exitSceneCallback = exitSceneCallback;

        // The results popup is created and given the continue callback now, so ShowScorePopupUI
        // later only has to start its animation.
        _scorePopupGameObject = Instantiate(Resources.Load("UI/Minigames_Results/UI_1920x1080")) as GameObject;
        _scorePopupGameObject.transform.position = transform.position + Vector3.back * 3.0f;
        _minigameResultsUI = _scorePopupGameObject.GetComponent<MinigameResultsUI>();
        _minigameResultsUI.Init(continueCallback);
        _continueCallback = continueCallback;

        // The pause popup gets BackToCaseFileSelected as its exit action and stays inactive until
        // Pause turns it on.
        GameObject _pausePopupGameObject = Instantiate(Resources.Load("UI/PauseMenu/UI_1920x1080")) as GameObject;
        _pausePopupGameObject.name = "PausePopup";
        _pausePopupGameObject.transform.SetPositionZ(kZPausePopup);
        _pausePopupUI = _pausePopupGameObject.GetComponent<PausePopupUI>();
        _pausePopupUI.Init(BackToCaseFileSelected, false);
        _pausePopupGameObject.SetActive(false);

        // During play the back button opens the pause menu; Unpause restores this binding and
        // ShowScorePopupUI replaces it.
        MainController.Instance.AndroidBackButton.SetBackButton(Pause);

        //if we don't show the spell, just start the countdown automatically here.
        if (SessionState.Instance.MinigameSpell.Id == "no_spell")
        {
            startCallback();
            PlayMiniGameMusic();
        }
    }

    public void SetTimeValue(int seconds)
    {
        // Values under 600 are shown as minutes:seconds. For example, 125 gives TotalMinutes 2 and
        // Seconds 5, shown as "02:05", and the largest value, 599, gives "09:59". 600 or more
        // hides the text and shows the infinity symbol, and this method never reactivates the text
        // afterwards.
        if(seconds < 600)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            timeValue.text = string.Format("{0:00}:{1:00}", (int)time.TotalMinutes, time.Seconds);
        }
        else
        {
            timeValue.gameObject.SetActive(false);
            infinitySymbol.SetActive(true);
        }
    }

    public void HideTimer()
    {
        timeValueHolder.SetActive(false);
    }

    public void ShowCountdownText()
    {
        countdownHolder.gameObject.SetActive(true);
    }

    public void PlayCountdownAnimation(Action onAnimationFinished)
    {
        // The intro background fade (3.8 s), the countdown sound (after countdownAudioDelay) and
        // the "CountdownAnim" state all start together; the callback waits only for the animation.
        FadeOutBackground(3.8f);

        if (countdownAudioClip != null)
            MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(countdownAudioClip, 1.0f, countdownAudioDelay);
        countdownAnimator.Play("CountdownAnim");
        StartCoroutine(ExecuteActionOnAnimationFinished(onAnimationFinished));
    }
    

    public void FadeOutBackground(float fadeTime = 3.8f)
    {
        //set the abstract background to be on the top so it hides all the text
        _introAbstractBackground.transform.position = new Vector3(_introAbstractBackground.transform.position.x, _introAbstractBackground.transform.position.y, transform.position.z + 0.5f);
        _introAbstractBackground.FadeOutAbstractBackground(fadeTime, null, 1.0f);
    }

    /// <summary>
    /// Polls layer 0 once per frame until normalizedTime reaches 1.0, which is one full pass of the
    /// current state, then runs the callback if it is not null.
    /// </summary>
    IEnumerator ExecuteActionOnAnimationFinished(Action onAnimationFinished)
    {
        while(countdownAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f)
        {
            yield return null;
        }

        if (onAnimationFinished != null)
            onAnimationFinished();
    }

    public void HideCountdownText()
    {
        countdownHolder.gameObject.SetActive(false);
    }

    void SetCountdownText(string newText)
    {
        Localisation.Localiser.ReassignMeshMaterial(CountdownGoText);
        CountdownGoText.text = newText;
    }

    public void PlayEndGameAnimations (int finalScore, string rank)
    {
        StartCoroutine(ShowGameEndPopup(finalScore, rank));
    }

    IEnumerator ShowGameEndPopup(int finalScore, string rank)
    {
        // Removing OnAppPause from MainController's pause handlers means that returning to the app
        // after the game ends no longer opens the pause menu. The objective text shows for 2.8 s
        // before the score popup replaces it.
        MainController.Instance.DeregisterForApplicationPause(OnAppPause);

        MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.SceneComplete, 0.5f, MusicPlayer.MusicType.BrowsingMenus);
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.MiniGameComplete);
        HideTimer();
        ShowObjectiveCompleteText();
        yield return new WaitForSeconds(2.8f);

        HideObjectiveCompleteText();
        ShowScorePopupUI(finalScore, rank);
    }

    public void ShowObjectiveCompleteText()
    {
        // The particle effect spawns 3 units toward negative z from the holder and is parented to
        // it, so it is hidden together with the holder.
        GameObject gameCompleteParticle = Instantiate(Resources.Load("ParticleFX/GameCompleteFX"), objectiveCompleteHolder.transform.position - Vector3.forward * 3.0f, Quaternion.identity) as GameObject;
        gameCompleteParticle.transform.parent = objectiveCompleteHolder.transform;
        objectiveCompleteHolder.SetActive(true);

        // The text grows to 1.1x over 0.6 s with an overshooting ease. It then grows to 2.4x over
        // 0.6 s while its alpha drops from 1 to 0 in 0.4 s, so it ends invisible at 2.4x scale.
        LeanTween.scale(gameCompleteText.gameObject, 1.1f * Vector3.one, 0.6f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
        {
            LeanTween.scale(gameCompleteText.gameObject, (2.4f * Vector3.one), 0.6f);
            LeanTween.value(gameCompleteText.gameObject, 1.0f, 0.0f, 0.4f).setOnUpdate((float value) =>
            {
                gameCompleteText.alpha = value;
            });
        });
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.FadeTransition);
    }

    public void HideObjectiveCompleteText()
    {
        objectiveCompleteHolder.SetActive(false);
    }

    public void FadeInGameCompleteElements(float duration)
    {
        // Moves the intro background to this object's z + 2 and fades it in, while the
        // game-complete text goes from fully transparent to opaque white over the same duration.
        // FadeOutGameCompleteElements reverses both.
        _introAbstractBackground.transform.position = new Vector3(_introAbstractBackground.transform.position.x, _introAbstractBackground.transform.position.y, transform.position.z + 2.0f);
        _introAbstractBackground.FadeInAbstractBackground(duration, null, 1.0f);
        

        //completed scenarios text
        Color startColor = gameCompleteText.color;
        // Only alpha changes here; startColor is read again afterwards so that the tween starts
        // from the transparent colour.
        gameCompleteText.color = new Color(startColor.r, gameCompleteText.color.g, gameCompleteText.color.b, 0);
        startColor = gameCompleteText.color;

        Color endColor = Color.white;
        LTDescr completeFade = LeanTween.value(gameObject, startColor, endColor, duration);
        completeFade.onUpdateColor += delegate (Color colour)
        {
            gameCompleteText.color = colour;
        };
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.FadeTransition);
    }

    public void FadeOutGameCompleteElements(float duration)
    {
        _introAbstractBackground.FadeOutAbstractBackground(duration, null, 1.0f);

        // Fade out Game complete text
        Color startColor = gameCompleteText.color;
        // The text keeps its RGB and only its alpha goes to 0; the tween is attached to this
        // object rather than to the text.
        Color endColor = new Color(startColor.r, startColor.g, startColor.b, 0);

        LTDescr completeFade = LeanTween.value(gameObject, startColor, endColor, duration);
        completeFade.onUpdateColor += delegate (Color colour)
        {
            gameCompleteText.color = colour;
        };
    }

    void Pause()
    {
        // The guard ensures that repeated clicks, back presses or app resumes open the menu once.
        // The popup receives Unpause as its resume action, and the music index is kept so that
        // Unpause can restart the same track.
        if (!_paused)
        {
            _pausePopupUI.gameObject.SetActive(true);
            _pausePopupUI.Pause(Unpause);
            _paused = true;
            if (_pauseCallback != null)
            {
                _pauseCallback();
            }
            _pausedMusicIndex = MusicPlayer.Instance.PauseActiveMusic();
            AudioLib.Instance.PlayOneShotSFX(_pauseSound, 1.0f);
        }
    }

    private void OnDestroy()
    {
        // Also removes OnAppPause when the screen is destroyed before the end sequence has run.
        MainController.Instance.DeregisterForApplicationPause(OnAppPause);
    }

    public void OnAppPause(bool pauseStatus)
    {
        // Acts only when pauseStatus is false. While the user's tutorial case is incomplete, the
        // back button's current action runs instead of Pause. Otherwise the menu opens, unless the
        // game is already paused or HidePauseButton has run.
        if(pauseStatus == false)
        {
            if (MainController.InstanceExists && MainController.Instance.User != null && !MainController.Instance.User.IsTutorialCaseComplete())
            {
                if (MainController.Instance.AndroidBackButton != null)
                {
                    MainController.Instance.AndroidBackButton.DoBackButtonAction();
                }
                else
                {
                    Debug.LogError("Tried to pause during the tutorial but no back button functionality was available to handle the situation");
                }
            }
            else if (_paused == false && _canPause == true)
            {
                Pause();
            }
        }
    }

    void Unpause()
    {
        // Undoes one Pause: it restores the music by the stored index, rebinds the back button to
        // Pause and resets the index to -1.
        if(_paused)
        {
            _paused = false;
            if (_unpauseCallback != null)
            {
                _unpauseCallback();
            }
            AudioLib.Instance.PlayOneShotSFX(_unPauseSound, 1.0f);
            MusicPlayer.Instance.UnPauseMusic(_pausedMusicIndex);
            MainController.Instance.AndroidBackButton.SetBackButton(Pause);
            _pausedMusicIndex = -1;
        }
    }

    public void HidePauseButton()
    {
        // Besides hiding the button, clearing _canPause stops OnAppPause from pausing; the back
        // button binding is not changed here.
        pauseButton.gameObject.SetActive(false);
        _canPause = false;
    }

    void BackToCaseFileSelected()
    {
        if (_exitSceneCallback != null)
        {
			_exitSceneCallback();
        }
    }

    public void SetPercentageDone(int percentage)
    {
        // For example, 45 gives "45%" and a bar value of 0.45; the float cast avoids integer
        // division, which would give 0.
        percentageCompleteValue.text = percentage.ToString() + "%";
        percentageBar.Value = (float)percentage / 100.0f;
    }

    public void HidePercentageBar()
    {
        percentageHolder.SetActive(false);
    }

    public void ShowPercentageBar()
    {
        percentageHolder.SetActive(true);
    }

    public void ShowScorePopupUI(int totalScore, string rank)
    {
        _minigameResultsUI.ShowScoreAnimation(totalScore, rank);
        // From here the back button runs the same continue callback that the results popup
        // received in Init.
        MainController.Instance.AndroidBackButton.SetBackButton(_continueCallback);
    }

    private void PlayMiniGameMusic()
    {
        // Music starts only while a case element is active: the element's minigame definition
        // music if it has one, otherwise the neutral minigame track. With no active element,
        // nothing new plays.
        if(MainController.Instance.CaseManager.IsCaseElementActive())
        {
            CaseElement currentCaseElement = MainController.Instance.CaseManager.ActiveCaseElement;
            if(currentCaseElement != null && currentCaseElement.CaseAction != null && currentCaseElement.CaseAction.MinigameDefinition != null)
            {
                MusicPlayer.Instance.PlayMusic(currentCaseElement.CaseAction.MinigameDefinition.Music, 0.5f);
            }
            else
            {
                MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.HOGMinigameNeutral, 0.5f);
            }
        }
    }
}
