/*
 * Runs the support ticket scene: it fades in a background, hands submit and back handlers to
 * ParatureUI, and on submit files the ticket through a fresh ParatureConnector. A 120-second
 * real-time timer aborts the filing if it is still running. Failures travel up through two
 * CoroutineEx layers and are sorted in FileTicketWrapper into timeout, no-connection and generic
 * error prompts. Success shows the ticket id and returns to the previous scene.
 */
using System.Collections;
using Assets.Parature;
using Fabric.Crashlytics;
using Localisation;
using Rennelor;
using Unicorn;
using UnityEngine;

public class ParatureUIScene : SceneController {

    readonly static float kTimeoutSeconds = 120.0f;

    private ParatureUI _paratureUI;
    private AbstractBackground _abstractBackground;

    protected override void Init() {
        base.Init();
        _abstractBackground = MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground(5.0f);
        _abstractBackground.FadeInAbstractBackground(0.1f, null, 1.0f);

        _paratureUI = gameObject.GetComponent<ParatureUI>();
        // Submit starts a new filing each time it fires.
        _paratureUI.Init(() => { StartCoroutine(FileTicketWrapper()); }, OnParatureUISceneBack);

        MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnParatureUISceneBack);


    }

    /// <summary>
    /// Reading routine.Value inside the try rethrows whatever FileTicket captured, so the catch
    /// clauses see the connector's original exception. The specific catches must come before
    /// System.Exception, which would otherwise take every exception.
    /// </summary>
    private IEnumerator FileTicketWrapper() {
        ParatureConnector connector = new ParatureConnector(this);

        // The timer runs beside the filing and calls AbortFileTicket on this connector once
        // kTimeoutSeconds have passed.
        StartCoroutine(FileTicketTimer(connector));

        var routine = CoroutineEx<object>.StartCoroutine<object>(FileTicket(connector), this);
        yield return routine.coroutine;
        try {
            Debug.Log(routine.Value);
            MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("parature_submit_success_title"), Localiser.Localise("parature_submit_success_msg", new string[] { ParatureConnector.LastTicketId }), Localiser.Localise("button_ok"), null, null, null, null, true, null, null, null, 1.0f, "UI/GenericPopup/UI_1920x1080");
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Confirm);
            Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.GetPreviousScene());
        } catch (ParatureConnector.AbortedException e) {
            Crashlytics.SetKeyValue("parature_timeout", e.StackTrace);
            MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localiser.Localise("parature_submit_error"), Localiser.Localise("parature_submit_error_msg_timeout"), Localiser.Localise("button_ok"), null, null, null, null, true, null, null, null, 1.0f, "UI/GenericPopup/UI_1920x1080");
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
        } catch (ParatureConnector.NoConnectionException) {
            MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localiser.Localise("parature_submit_error"), Localiser.Localise("parature_submit_error_msg_no_connection"), Localiser.Localise("button_ok"), null, null, null, null, true, null, null, null, 1.0f, "UI/GenericPopup/UI_1920x1080");
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
        } catch (System.Exception e) {
            // Errors raised by the connector and any other exception are recorded under different
            // keys.
            var exKey = e is ParatureConnector.ParatureException ? "parature_error" : "parature_unknown_exception";
            Crashlytics.RecordCustomException(exKey, e.Message, e.StackTrace);
            MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localiser.Localise("parature_submit_error"), Localiser.Localise("parature_submit_error_msg_generic"), Localiser.Localise("button_ok"), null, null, null, null, true, null, null, null, 1.0f, "UI/GenericPopup/UI_1920x1080");
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
        }
    }

    private IEnumerator FileTicketTimer(ParatureConnector connector) {
        yield return new WaitForSecondsRealtime(kTimeoutSeconds);
        connector.AbortFileTicket();
    }

    /// <summary>
    /// The finally hides the spinner on both success and failure. On failure, the rethrown
    /// exception then skips the fade-out, so the fade-out runs only on success.
    /// </summary>
    private IEnumerator FileTicket(ParatureConnector connector) {
        MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Confirm);
        MonoBehaviourSingleton<MainController>.Instance.PopupController.ShowSpinner();
        var routine = CoroutineEx<object>.StartCoroutine<object>(connector.FileTicket(_paratureUI.Email, _paratureUI.IssueType, _paratureUI.Description), this);
        yield return routine.coroutine;
        try {
            Debug.Log(routine.Value);
        } finally {
            MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
        }
        _abstractBackground.FadeOutAbstractBackground(0.1f, null, 1.0f);
    }

    /// <summary>
    /// Serves both the on-screen back button and the Android back button.
    /// </summary>
    private void OnParatureUISceneBack() {
        MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
        _abstractBackground.FadeOutAbstractBackground(0.1f, null, 1.0f);
        Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.GetPreviousScene());
    }
}
