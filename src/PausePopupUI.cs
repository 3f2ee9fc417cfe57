/*
 * Pause popup with two screens: a pause screen offering resume or leave, and a confirmation screen
 * for leaving. Init comes first. It localises the texts, using tutorial wording while the tutorial
 * case is incomplete, stores the leave callbacks, wires the buttons and hides both screens. Pause
 * then shows the pause screen, stores the resume callback and fades in. Resume and confirm both
 * call that callback before fading out; confirm then runs one leave callback and deactivates the
 * object.
 */
using System;
using Localisation;
using Rennelor.Tools;
using Rennelor.Tools.Extensions;
using Unicorn.UI;
using UnityEngine;

public class PausePopupUI : FadingPopup
{
    [SerializeField]
    private tk2dUIItem resumeButton = null;
    [SerializeField]
    private tk2dUIItem backToCaseFilesButton = null;
    [SerializeField]
    private tk2dUIItem confirmButton = null;
    [SerializeField]
    private tk2dUIItem cancelButton = null;
    [SerializeField]
    private GameObject pauseScreen = null;
    [SerializeField]
    private GameObject confirmationScreen = null;

    [SerializeField]
    private TMPro.TextMeshPro confirmationText = null;
    [SerializeField]
    private TMPro.TextMeshPro headerText = null;
    [SerializeField]
    private TMPro.TextMeshPro backButtonText = null;

    private Action _onLeavingTutorialHOS;
    private Action _onLeavingHOS;
    private Action _exitPauseMode;

    public void Pause(Action exitPauseMode)
    {
        // The Android back button is routed to the same handler as the resume button, so back acts
        // as resume while paused.
        MainController.Instance.AndroidBackButton.SetBackButton(OnResume);
        _exitPauseMode = exitPauseMode;
        pauseScreen.SetActive(true);
        confirmationScreen.SetActive(false);
        StartFadeIn(null);
    }

    public void Init(Action onLeavingHOS, bool isHiddenObjectScene, Action onLeavingTutorialHOS = null)
    {
        Localiser.ReassignMeshMaterial(headerText);
        Localiser.ReassignMeshMaterial(backButtonText);
        Localiser.ReassignMeshMaterial(confirmationText);

        if (!MainController.Instance.User.IsTutorialCaseComplete())
        {
            headerText.text = Localiser.Localise("exit_tutorial_query_title");
            backButtonText.text = Localiser.Localise("exit_tutorial_button");
            confirmationText.text = Localiser.Localise("exit_tutorial_query_msg");
        }
        else
        {
            headerText.text = Localiser.Localise("hidden_object_hud_paused");
            backButtonText.text = Localiser.Localise("hidden_object_hud_back_case_files");
            // Outside the tutorial, the confirmation message depends on whether the caller reports
            // a hidden-object scene.
            confirmationText.text = Localiser.Localise(isHiddenObjectScene ? "hidden_object_hud_quit_confirmation" : "exit_to_case_files_query_msg");
        }

        SetDefaultAlphaRanges(AlphaTarget.UseDefinedAlpha);

        _onLeavingHOS = onLeavingHOS;
        _onLeavingTutorialHOS = onLeavingTutorialHOS;
        resumeButton.OnClick += OnResume;
        backToCaseFilesButton.OnClick += OnBackToCaseFilesButtonPressed;
        confirmButton.OnClick += OnExitConfirmationButtonPressed;
        // Cancel reuses OnResume, so leaving the confirmation screen resumes play rather than
        // returning to the pause screen.
        cancelButton.OnClick += OnResume;
        // Both screens start hidden; Pause and the back-to-case-files button decide which one
        // shows.
        pauseScreen.SetActive(false);
        confirmationScreen.SetActive(false);
    }

    void OnResume()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        // _exitPauseMode is set only by Pause, so this handler relies on Pause having run before
        // the click.
        _exitPauseMode();
        StartFadeOut(DeactivateGameObject);
    }

    void OnBackToCaseFilesButtonPressed()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        pauseScreen.SetActive(false);
        confirmationScreen.SetActive(true);
    }

    void OnExitConfirmationButtonPressed()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        _exitPauseMode();
        // The leave callback runs only once the fade-out has finished, via OnLeavingHOS.
        StartFadeOut(OnLeavingHOS);
    }

    void OnLeavingHOS()
    {
        // The tutorial callback takes priority; the regular one runs only when no tutorial
        // callback was given, and the object is deactivated either way.
        if (_onLeavingTutorialHOS != null)
        {
            _onLeavingTutorialHOS();
        }
        else if (_onLeavingHOS != null)
        {
            _onLeavingHOS();
        }
        DeactivateGameObject();
    }

    void DeactivateGameObject()
    {
        gameObject.SetActive(false);
    }
}
