/*
 * Shows a popup over a background that fades in, with a title, a message, a single confirm button,
 * and a spinner or error icon. Init must run first. It creates the background, builds the visible
 * text copies, hooks the confirm click, and starts with the button hidden and the spinner showing.
 * Callers then reveal the button and swap icons as the work goes on. On confirm, the callback runs
 * at once. Unless SetDestroyOnConfirm(false) was called, the background also fades out, and it and
 * the popup are destroyed when the fade ends.
 */
using System;
using Rennelor;
using TMPro;
using UnityEngine;

public class DownloadingPopup : MonoBehaviour
{
    /// <summary>
    /// Seconds used for both the background fade-in and its fade-out.
    /// </summary>
    const float _fadeTime = 0.8f;

    [SerializeField] TextMeshPro Title;
    [SerializeField] TextMeshPro Message;
    [SerializeField] tk2dUIItem SingleConfirm;
    [SerializeField] TextMeshPro SingleConfirmLabel;
    [SerializeField] GameObject RefreshIcon;
    [SerializeField] GameObject SpinnerIcon;
    [SerializeField] GameObject Spinner;
    [SerializeField] GameObject ErrorIcon;

    AbstractBackground _abstractBackground;

    System.Action _onConfirm;

    bool _destroyOnConfirm;

    /// <summary>
    /// Visible clones of the serialized text templates; the templates stay hidden, and each Set
    /// call replaces its clone with a new one.
    /// </summary>
    TextMeshPro _copyMessage;
    TextMeshPro _copyTitle;
    TextMeshPro _copySingleConfirmLabel;

    public void Init(string title, string message, string confirmLabel, System.Action OnConfirm)
    {
        InstantiateBG();

        SetTitle(title);
        SetMessage(message);
        SetSingleConfirmLabel(confirmLabel);

        _onConfirm = OnConfirm;

        SingleConfirm.OnClick += OnConfirmButtonPressed;
        // The button stays hidden until SetSingleConfirmButtonActive(true) is called;
        // SetIcon(false, true) shows the spinner icon with its spinner running.
        SingleConfirm.gameObject.SetActive(false);
        SetIcon(false, true);

        _destroyOnConfirm = true;
    }

    void InstantiateBG()
    {
        _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(0.0f);

        // Keeps the background's own x and y, and offsets its z by 3 units from the popup's z.
        _abstractBackground.transform.position = new Vector3(_abstractBackground.transform.position.x, _abstractBackground.transform.position.y,
            gameObject.transform.position.z + 3.0f);

        _abstractBackground.FadeInAbstractBackground(_fadeTime, null, 1.0f);
    }

    /// <summary>
    /// Destroys the previous title clone, then clones the hidden template under the same parent at
    /// the same local position, reassigns its material through the localiser and sets the text, so
    /// repeated calls leave one visible copy.
    /// </summary>
    public void SetTitle(string text)
    {
        Title.gameObject.SetActive(false);

        if (_copyTitle != null)
        {
            Destroy(_copyTitle.gameObject);
        }

        Title.gameObject.SetActive(false);

        // Instantiate copies the template's inactive state, so the clone has to be switched on
        // explicitly.
        _copyTitle = Instantiate(Title);
        _copyTitle.gameObject.SetActive(true);
        _copyTitle.transform.SetParent(Title.transform.parent);
        _copyTitle.transform.localPosition = Title.transform.localPosition;

        Localisation.Localiser.ReassignMeshMaterial(_copyTitle);
        _copyTitle.text = text;
    }

    /// <summary>
    /// Same clone-and-replace steps as SetTitle, applied to the message template.
    /// </summary>
    public void SetMessage(string messageText)
    {
        Message.gameObject.SetActive(false);

        if (_copyMessage != null)
        {
            Destroy(_copyMessage.gameObject);
        }

        Message.gameObject.SetActive(false);

        _copyMessage = Instantiate(Message);
        _copyMessage.gameObject.SetActive(true);
        _copyMessage.transform.SetParent(Message.transform.parent);
        _copyMessage.transform.localPosition = Message.transform.localPosition;

        Localisation.Localiser.ReassignMeshMaterial(_copyMessage);
        _copyMessage.text = messageText;
    }

    /// <summary>
    /// With false, confirming only invokes the callback and the popup and background stay on
    /// screen.
    /// </summary>
    public void SetDestroyOnConfirm(bool value)
    {
        _destroyOnConfirm = value;
    }

    /// <summary>
    /// Same clone-and-replace steps as SetTitle, applied to the confirm button's label.
    /// </summary>
    public void SetSingleConfirmLabel(string text)
    {
        SingleConfirmLabel.gameObject.SetActive(false);

        if (_copySingleConfirmLabel != null)
        {
            Destroy(_copySingleConfirmLabel.gameObject);
        }

        SingleConfirmLabel.gameObject.SetActive(false);

        _copySingleConfirmLabel = Instantiate(SingleConfirmLabel);
        _copySingleConfirmLabel.gameObject.SetActive(true);
        _copySingleConfirmLabel.transform.SetParent(SingleConfirmLabel.transform.parent);
        _copySingleConfirmLabel.transform.localPosition = SingleConfirmLabel.transform.localPosition;

        Localisation.Localiser.ReassignMeshMaterial(_copySingleConfirmLabel);
        _copySingleConfirmLabel.text = text;
    }

    /// <summary>
    /// The refresh icon is set separately from the button, and the default hides it, e.g.
    /// SetSingleConfirmButtonActive(true) shows the button with no refresh icon.
    /// </summary>
    public void SetSingleConfirmButtonActive(bool isActive, bool isRefreshActive = false)
    {
        SingleConfirm.gameObject.SetActive(isActive);
        RefreshIcon.SetActive(isRefreshActive);
    }

    /// <summary>
    /// Error takes precedence: SetIcon(true, true) shows only the error icon, and SetIcon(false,
    /// false) shows the spinner icon without its spinner.
    /// </summary>
    public void SetIcon(bool error, bool spinner)
    {
        SpinnerIcon.SetActive(!error);
        Spinner.SetActive(error ? false : spinner);
        ErrorIcon.SetActive(error);
    }

    /// <summary>
    /// The callback is invoked right after the fade-out starts, not when it ends, so it runs while
    /// the popup is still visible.
    /// </summary>
    void OnConfirmButtonPressed()
    {
        if (_destroyOnConfirm)
        {
            _abstractBackground.FadeOutAbstractBackground(_fadeTime,
            delegate
            {
                // Both destroys happen in the fade-out's completion callback, after the fade time
                // has passed.
                Destroy(_abstractBackground.gameObject);

                Destroy(gameObject);

            }, 0.0f);

        }

        if (_onConfirm != null)
        {
            _onConfirm.Invoke();
        }
    }
}
