/*
 * Shows a popup with a clue's name, image and optional header over a fading backdrop, and runs a
 * supplied callback when the player taps continue. Init sets up each showing. It creates the
 * backdrop once and parents it here, resets the image to the sprite captured in Awake before
 * fitting the new one, and starts a 0.2 second delay that sets the flag the continue button
 * checks. The click handler is registered once and reads the callback field when clicked, so a
 * later Init changes which callback runs. A click hides both the popup and its backdrop before
 * calling back.
 */
using UnityEngine;
using System.Collections;
using Rennelor.Tools.Extensions;
using CMS;
using Localisation;
using Rennelor;

internal class CluePopupUI : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshPro ItemName;
    [SerializeField] private TMPro.TextMeshPro Header;
    [SerializeField] private tk2dUIItem ContinueButton;
    [SerializeField] private tk2dBaseSprite ClueImage;

    private tk2dSpriteCollectionData _initialSpriteCollection;
    private AbstractBackground _abstractBackground;
    private int _initialSpriteId;
    private System.Action _onComplete;
    private bool _continueButtonActive = false;
    private bool _continueHandlerAdded = false;

    private void Awake()
    {
        // Records the prefab's own sprite so Init can restore it before each new clue image is
        // fitted.
        _initialSpriteCollection = ClueImage.Collection;
        _initialSpriteId = ClueImage.spriteId;
    }

    private void OnDisable()
    {
        // Resets the scale so a popup disabled during the frame ScaleHack keeps it shrunk does not
        // come back at 1% size.
        transform.localScale = Vector3.one;
    }

    public void Init(string name, string spriteID, tk2dSpriteCollectionData clueCollectionData, System.Action onComplete, string header = null, float? spriteScale = null)
    {
        this._onComplete = onComplete;

        // The backdrop is made on the first call only, at a z two greater than the popup, and kept
        // as a child for reuse.
        if (_abstractBackground == null)
        {
            _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2f);
            _abstractBackground.transform.parent = transform;
        }
        gameObject.SetActive(true);
        // Must come after SetActive(true), since Unity cannot start a coroutine on an inactive
        // object.
        StartCoroutine(ScaleHack());

        _abstractBackground.gameObject.SetActive(true);

        _abstractBackground.FadeInAbstractBackground(0.25f, null, 0.5f);
        Localiser.ReassignMeshMaterial(ItemName);
        ItemName.text = name;
        // Restores the Awake sprite first, so each fit starts from the same sprite rather than the
        // previous clue's.
        ClueImage.SetSprite(_initialSpriteCollection, _initialSpriteId);
        ClueImage.SetSpriteAndScaleToFit(clueCollectionData, spriteID, Extensions.SpriteFitType.Fit);

        if (spriteScale != null)
        {
            // Applied after the fit, so a spriteScale of 2 doubles the fitted scale.
            ClueImage.scale *= (float)spriteScale;
        }

        // A null or empty header leaves the previous header text in place.
        if (!string.IsNullOrEmpty(header))
        {
            Header.text = header;
        }

        // The handler is added on the first Init only and reused by later popups.
        if (!_continueHandlerAdded)
        {
            _continueHandlerAdded = true;
            ContinueButton.OnClick +=
                () =>
            {
                // Clicks do nothing until DelayActivationOfButton has set this flag.
                if (_continueButtonActive)
                {
                    MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
                    _abstractBackground.gameObject.SetActive(false);
                    gameObject.SetActive(false);
                    OnComplete();
                }
            };
        }

        StartCoroutine(DelayActivationOfButton(0.2f));
    }

    private IEnumerator DelayActivationOfButton(float delayTime)
    {
        yield return new WaitForSeconds(delayTime);
        _continueButtonActive = true;
    }

    IEnumerator ScaleHack()
    {
        var oldScale = gameObject.transform.localScale;
        // Shrinks to 1% for exactly one frame, then restores the scale saved on entry.
        gameObject.transform.localScale *= 0.01f;
        yield return null;
        gameObject.transform.localScale = oldScale;
    }

    private void OnComplete()
    {
        if (_onComplete != null)
        {
            _onComplete();
        }
    }
}
