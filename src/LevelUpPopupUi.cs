/*
 * Shows the level-up popup: on enable it fills in the player's current level and the energy reward
 * per level. Init fades the popup in from zero alpha and plays the level-up sound, and the
 * continue button starts the fade-out. When the fade-out finishes, the caller's callback runs, the
 * popup is destroyed and the rate-app prompt may be offered.
 */
using Rennelor;
using Localisation;
using CMS;
using System;
using TMPro;
using Unicorn.UI;
using UnityEngine;

/// <summary>
/// Displays an animation when the player goes to a new player level
/// </summary>
public class LevelUpPopupUi : FadingPopup
{
    [SerializeField]
    private TextMeshPro LevelUpNumber;
    [SerializeField]
    private TextMeshPro TotalEnergyRewarded;

    [SerializeField]
    private tk2dUIItem ContinueButton;

    private Action _onContinuePressed;

    private const float _kBGAlphaTarget = 0.65f;

    private void OnEnable()
    {
        LevelUpNumber.text = MainController.Instance.User.GetLevel().ToString();
        // N0 with the locale's culture adds group separators and no decimals, e.g. 2500 becomes
        // "2,500" in English cultures.
        TotalEnergyRewarded.text = MainController.Instance.CMSData.EnergySettings.EnergyRewardedPerLevelUp.ToString("N0",
            Locale.Culture);
    }

    /// <summary>
    /// Initializes a LevelUp Popup
    /// </summary>
    /// <param name="onContinuePressed">Callback on continue pressed</param>
    public void Init(Action onContinuePressed)
    {
        _abstractBGTargetAlpha = _kBGAlphaTarget;
        SetDefaultAlphaRanges(FadingPopup.AlphaTarget.UseDefinedAlpha);

        this._onContinuePressed = onContinuePressed;
        ContinueButton.OnClick += OnContinuePressed;

        SetAlphaToZero();
        StartFadeIn();

        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.LevelUpSound);
    }

    private void OnContinuePressed()
    {
        StartFadeOut(OnFadeComplete);
    }

    private void OnFadeComplete()
    {
        if (_onContinuePressed != null)
        {
            _onContinuePressed();
        }

        // Unity's Destroy takes effect at the end of the frame, so the rate-app check below still
        // runs.
        Destroy(gameObject);

        RateAppSettings rateAppSettings = MainController.Instance.CMSData.RateAppSettings;
        int level = MainController.Instance.User.GetLevel();

        if (rateAppSettings != null)
        {
            // The prompt shows when the level equals TriggerLevel, or when both flags are set and
            // the level is at or past it. With TriggerLevel 5, level 5 always prompts, while level
            // 7 prompts only when both flags are true.
            if ((rateAppSettings.TriggerAfterLevelUp
                 && level >= rateAppSettings.TriggerLevel && rateAppSettings.TriggerForGreaterThanOrEqualLevel)
                || level == rateAppSettings.TriggerLevel)
            {
                MainController.Instance.RateAppController.ShowRatingsAppIfAppropriate();
            }
        }

       
    }
}
