/*
 * Runs the minigame results panel. Init builds a hidden background, wires the continue button and
 * hides the panel, so it must run before ShowScoreAnimation. ShowScoreAnimation fades the
 * background in, pops the panel in and counts the score up from zero with a looping sound. When
 * the count ends, PlayEnergyEarnTrail flies an energy trail to the stat bar and stops the loop.
 */
using UnityEngine;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using System;

public class MinigameResultsUI : MonoBehaviour
{
    [SerializeField] TMPro.TextMeshPro rankLabel;
    [SerializeField] TMPro.TextMeshPro scoreValue;
    [SerializeField] Transform EnergyRewardStartTransform;
    [SerializeField] tk2dUIItem continueButton;
    [SerializeField] Transform RewardTransform;

    AbstractBackground _abstractBackground = null;

    private AudioClip _resultAppearSound;
    private AudioClip _totallingClip;
    private AudioSource _scoreTotallingSoundLoop;

    private const float _ValueTweenDuration = 0.8f;
    private const float _ValueTweenStartDelay = 0.8f;

    public void Init(Action continueCallback)
    {
        // The background is placed at this panel's z plus 2.5.
        _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2.5f);
        _abstractBackground.gameObject.SetActive(false);

        // Adds a handler with +=, so each Init call adds one more handler.
        continueButton.OnClick += () =>
        {
            GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
            MainController.Instance.GetUserStatUI().ForceUpdateEnergy();
            continueCallback();
            _abstractBackground.FadeOutAbstractBackground(2.5f);
        };

        gameObject.SetActive(false);
    }

    public void ShowScoreAnimation(int totalScore, string rank)
    {
        scoreValue.text = "0";
        Localiser.ReassignMeshMaterial(rankLabel);
        rankLabel.text = rank;

        // Scores below 10, including negatives, move the reward 0.4 units right. The move adds to
        // the position, so repeated calls add up.
        if (totalScore < 10)
        {
            RewardTransform.position += Vector3.right * .4f;
        }

        // A missing clip is skipped silently, and so is a missing totalling clip later.
        _resultAppearSound = (AudioClip)Resources.Load("sfx_projectunicorn_results_screen_appearance");
        if (_resultAppearSound != null)
        {
            AudioLib.Instance.PlayOneShotSFX(_resultAppearSound, 1f);
        }

        _totallingClip = Resources.Load("sfx_projectunicorn_score_totalling_loop") as AudioClip;

        _abstractBackground.FadeInAbstractBackground(.5f, () =>
        {
            gameObject.SetActive(true);
            transform.localScale = .8f * Vector3.one;
            LeanTween.scale(gameObject, Vector3.one, .3f).setEase(LeanTweenType.easeOutBack);

            var tween = LeanTween.value(gameObject, 0f, totalScore, _ValueTweenDuration);
            tween.setDelay(_ValueTweenStartDelay);
            tween.setOnUpdate(value =>
            {
                // Called on every update; the null check inside starts the loop only once.
                StartLoopingScoreSoundIfNecessary();

                // The value is cast to int, then formatted as a grouped integer with no decimals
                // in the locale's culture.
                scoreValue.text = ((int)(value)).ToString("N0", Locale.Culture);
            });
            tween.onComplete = PlayEnergyEarnTrail;
        }, 1f);
    }

    private void PlayEnergyEarnTrail()
    {
        var userStatUI = MainController.Instance.GetUserStatUI();
        // Saves the depth so the trail callback can put the stat UI back.
        var previousUserStatZDepth = userStatUI.transform.position.z;

        // Puts the stat UI 3 units before the background's z while the trail plays.
        userStatUI.transform.position = userStatUI.transform.position.WithZ(_abstractBackground.transform.position.z - 3);
        userStatUI.SetActive(true);

        MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy, EnergyRewardStartTransform.position, userStatUI.EnergyEffectPoint, 1,
            () =>
            {
                userStatUI.transform.position = userStatUI.transform.position.WithZ(previousUserStatZDepth);
                userStatUI.SetActive(false);
            });

        // Invoke calls these by name string after 1 second, so the names must match methods on
        // userStatUI.
        userStatUI.Invoke("PlayEnergyBarGlow", 1f);
        userStatUI.Invoke("ForceUpdateEnergy", 1f);

        StopLoopingScoreSound();
    }

    private void StartLoopingScoreSoundIfNecessary()
    {
        if (_scoreTotallingSoundLoop == null && _totallingClip != null)
        {
            _scoreTotallingSoundLoop = AudioLib.Instance.PlayLoopingSFX(_totallingClip);
        }
    }

    /// <summary>
    /// The source stays referenced after stopping, so StartLoopingScoreSoundIfNecessary will not
    /// start it again.
    /// </summary>
    private void StopLoopingScoreSound()
    {
        if (_scoreTotallingSoundLoop != null)
        {
            _scoreTotallingSoundLoop.Stop();
            _scoreTotallingSoundLoop.volume = 0;
        }
    }
}
