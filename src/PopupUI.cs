/*
 * A reusable dialog whose layout is picked by whichever Init overload runs last: a confirm/cancel
 * question, a purchase offer with a formatted price and a hard or soft currency icon, a
 * single-button message, or a sprite with an optional identifier label. Each overload switches the
 * children it needs on and the others off, because one prefab serves every layout. Button clicks
 * reach callers only through the OnConfirm and OnCancel events, whose handlers are attached only
 * while the popup is enabled.
 */
using Localisation;
using UnityEngine;
using System;

public class PopupUI : MonoBehaviour
{
    [SerializeField]
    private TMPro.TextMeshPro Title;

    [SerializeField]
    private TMPro.TextMeshPro Message;

    // Sprite that is displayed in place of text, instead of a message
    [SerializeField]
    private tk2dSprite ContextualImage;

    [SerializeField]
    private tk2dSprite Background;

    [SerializeField]
    private tk2dUIItem Confirm;

    [SerializeField]
    private TMPro.TextMeshPro ConfirmLabel;

    [SerializeField]
    private TMPro.TextMeshPro BuyLabel;

    [SerializeField]
    private TMPro.TextMeshPro BuyValueLabel;

    [SerializeField]
    private GameObject BuyLabelsGO;

    [SerializeField]
    private Transform CurrencyIconTransform;

    [SerializeField]
    private GameObject HCIconGO;


    [SerializeField]
    private GameObject SCIconGO;

    [SerializeField]
    private tk2dUIItem Cancel;

    [SerializeField]
    private TMPro.TextMeshPro CancelLabel;

    [SerializeField]
    private tk2dUIItem SingleConfirm;

    [SerializeField]
    private TMPro.TextMeshPro SingleConfirmLabel;

    [SerializeField]
    private Transform IdentifierContainer;

    [SerializeField]
    private tk2dSprite IdentifierBackground;

    [SerializeField]
    private TMPro.TextMeshPro IdentifierLabel;

    [SerializeField]
    private AbstractButtonGlowFX ConfirmButtonFX;

    [SerializeField]
    private AbstractButtonGlowFX CancelButtonFX;

    /// <summary>
    /// Set only by the purchase Init, from CurrencyIconTransform's world position at that moment;
    /// otherwise it keeps the default zero vector.
    /// </summary>
    private Vector3 _currencyIconPosition;

    public Vector3 CurrencyIconPosition { get { return _currencyIconPosition; } }

    public enum CurrencyTypes
    {
        Hard,
        Soft
    };

    /// <summary>
    /// Both Confirm and SingleConfirm raise OnConfirm, so subscribers cannot tell which button was
    /// pressed.
    /// </summary>
    public event Action OnConfirm;
    public event Action OnCancel;

    private void OnEnable()
    {
        // Each subscription here is matched by a removal in OnDisable, so hiding and showing the
        // popup does not stack handlers. SingleConfirm is optional, while Confirm and Cancel must
        // be assigned.
        Confirm.OnClick += OnConfirmClick;
        Cancel.OnClick += OnCancelClick;
        if (SingleConfirm != null)
        {
            SingleConfirm.OnClick += OnConfirmClick;
        }
    }

    private void OnDisable()
    {
        Confirm.OnClick -= OnConfirmClick;
        Cancel.OnClick -= OnCancelClick;
        if (SingleConfirm != null)
        {
            SingleConfirm.OnClick -= OnConfirmClick;
        }
    }

    /// <summary>
    /// Two-button question layout. CancelLabel, BuyLabelsGO, CancelButtonFX, SingleConfirm,
    /// IdentifierContainer and Background are skipped when unassigned, and ContextualImage is left
    /// as it was.
    /// </summary>
    public void Init(string title, string message, string confirmLabel, string cancelLabel, bool showBackground = false)
    {
        Localiser.ReassignMeshMaterial(Title);
        Localiser.ReassignMeshMaterial(Message);
        Localiser.ReassignMeshMaterial(ConfirmLabel);
        Localiser.ReassignMeshMaterial(CancelLabel);

        Title.text = title;
        Message.text = message;
        Message.gameObject.SetActive(true);

        ConfirmLabel.text = confirmLabel;

        if (CancelLabel != null)
        {
            CancelLabel.text = cancelLabel;
        }

        Confirm.gameObject.SetActive(true);
        ConfirmLabel.gameObject.SetActive(true);
        if (BuyLabelsGO != null)
        {
            BuyLabelsGO.SetActive(false);
        }

        Cancel.gameObject.SetActive(true);
        if (CancelButtonFX != null)
        {
            CancelButtonFX.SetFXEnabled(false);
        }

        if (SingleConfirm != null)
        {
            SingleConfirm.gameObject.SetActive(false);
        }

        if (IdentifierContainer != null)
        {
            IdentifierContainer.gameObject.SetActive(false);
        }

        if (Background != null)
        {
            Background.gameObject.SetActive(showBackground);
        }
    }

    /// <summary>
    /// Purchase layout: the confirm button shows the buy label and price instead of ConfirmLabel.
    /// Background, IdentifierContainer, both currency icons and CurrencyIconTransform are used
    /// without null checks, so they must be assigned.
    /// </summary>
    public void Init(string title, string message, string buyLabel, int buyCost, bool hardCurrency, string cancelLabel, bool showBackground, bool disableCancel = false)
    {
        Localiser.ReassignMeshMaterial(Title);
        Localiser.ReassignMeshMaterial(Message);
        Localiser.ReassignMeshMaterial(BuyLabel);
        Localiser.ReassignMeshMaterial(CancelLabel);

        Title.text = title;
        Message.text = message;
        Message.gameObject.SetActive(true);

        BuyLabel.text = buyLabel;
        // "N0" gives group separators and no decimals in Locale.Culture; for example, 1500 becomes
        // "1,500" under an English culture.
        BuyValueLabel.text = buyCost.ToString("N0", Locale.Culture);
        CancelLabel.text = cancelLabel;

        Background.gameObject.SetActive(showBackground);
        Confirm.gameObject.SetActive(true);
        ConfirmLabel.gameObject.SetActive(false);
        if (BuyLabelsGO != null)
        {
            BuyLabelsGO.SetActive(true);
        }

        // Set the correct currency symbol
        if (hardCurrency)
        {
            HCIconGO.SetActive(true);
            SCIconGO.SetActive(false);
        }
        else
        {
            HCIconGO.SetActive(false);
            SCIconGO.SetActive(true);
        }

        Cancel.gameObject.SetActive(true);
        if (CancelButtonFX != null)
        {
            CancelButtonFX.SetFXEnabled(false);
        }

        if (SingleConfirm != null)
        {
            SingleConfirm.gameObject.SetActive(false);
        }

        IdentifierContainer.gameObject.SetActive(false);
        _currencyIconPosition = CurrencyIconTransform.position;

        // A disabled cancel button is drawn in half-grey at half alpha and loses its BoxCollider,
        // so it takes no clicks. None of the Init overloads here restore these settings, so a
        // reused popup keeps them.
        if(disableCancel)
        {
            CancelLabel.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            Cancel.GetComponentInChildren<tk2dBaseSprite>().color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            Cancel.gameObject.GetComponent<BoxCollider>().enabled = false;
        }
    }

    /// <summary>
    /// Single-button message layout; SingleConfirm and IdentifierContainer are used without null
    /// checks here.
    /// </summary>
    public void Init(string title, string message, string confirmLabel)
    {
        Localiser.ReassignMeshMaterial(Title);
        Localiser.ReassignMeshMaterial(Message);
        Localiser.ReassignMeshMaterial(SingleConfirmLabel);

        Title.text = title;
        Message.text = message;
        Message.gameObject.SetActive(true);
        SingleConfirmLabel.text = confirmLabel;

        Confirm.gameObject.SetActive(false);
        if (BuyLabelsGO != null)
        {
            BuyLabelsGO.SetActive(false);
        }

        Cancel.gameObject.SetActive(false);
        if (CancelButtonFX != null)
        {
            CancelButtonFX.SetFXEnabled(false);
        }

        SingleConfirm.gameObject.SetActive(true);
        IdentifierContainer.gameObject.SetActive(false);
    }

    public void Init(string title,
        tk2dSpriteCollectionData spriteCollectionData, 
        string spriteId, 
        string confirmLabel, 
        string identifierName = null)
    {
        Localiser.ReassignMeshMaterial(Title);
        Localiser.ReassignMeshMaterial(SingleConfirmLabel);

        Title.text = title;
        // A null spriteId leaves the current sprite in place; the int overload relies on this
        // after setting the sprite itself.
        if (spriteId != null)
        {
            ContextualImage.SetSprite(spriteCollectionData, spriteId);
        }
        SingleConfirmLabel.text = confirmLabel;

        
        if (identifierName != null)
        {
            Localiser.ReassignMeshMaterial(IdentifierLabel);
            IdentifierLabel.text = identifierName;
            IdentifierLabel.gameObject.SetActive(true);

            // With an identifier, the image is enlarged to 1.6x and centred on the identifier
            // background in x and y, keeping its own z. Without one, it returns to unit scale at a
            // fixed local offset.
            IdentifierContainer.gameObject.SetActive(true);

            ContextualImage.transform.localScale = 1.6f * Vector3.one;

            ContextualImage.transform.position = new Vector3(IdentifierBackground.transform.position.x,
                                                             IdentifierBackground.transform.position.y,
                                                             ContextualImage.transform.position.z);
        }
        else
        {
            IdentifierContainer.gameObject.SetActive(false);

            ContextualImage.transform.localScale = Vector3.one;
            ContextualImage.transform.localPosition = (0.378f * Vector3.up); //visually aligned
        }

        ContextualImage.gameObject.SetActive(true);
        // Message is hidden here; the text layouts show it again.
        Message.gameObject.SetActive(false);

        Confirm.gameObject.SetActive(false);
        if (BuyLabelsGO != null)
        {
            BuyLabelsGO.SetActive(false);
        }

        Cancel.gameObject.SetActive(false);
        if (CancelButtonFX != null)
        {
            CancelButtonFX.SetFXEnabled(false);
        }

        SingleConfirm.gameObject.SetActive(true);
    }

    public void Init(string title,
                     tk2dSpriteCollectionData spriteCollectionData,
                     int spriteId,
                     string confirmLabel,
                     string identifierName = null)
    {
        // Sets the sprite by numeric id, then reuses the string overload with a null id so the
        // layout logic runs without replacing the sprite.
        ContextualImage.SetSprite(spriteCollectionData, spriteId);

        Init(title, spriteCollectionData, null, confirmLabel, identifierName);
    }

    public void SetMessage(string text)
    {
        // Only text and material change; Message is not reactivated, so after the image layout the
        // new text stays hidden.
        Localiser.ReassignMeshMaterial(Message);
        Message.text = text;
    }

    /// <summary>
    /// Get the confirm button.
    /// </summary>
    /// <returns>The confirm button.</returns>
    public tk2dUIItem GetConfirmButton()
    {
        return Confirm;
    }

    /// <summary>
    /// Get the single confirm button.
    /// </summary>
    /// <returns>The single confirm button.</returns>
    public tk2dUIItem GetSingleConfirmButton()
    {
        return SingleConfirm;
    }

    private void OnConfirmClick()
    {
        if (OnConfirm != null)
        {
            OnConfirm();
        }
    }

    private void OnCancelClick()
    {
        if (OnCancel != null)
        {
            OnCancel();
        }
    }

    public void SetEnabled(bool enabled)
    {
        // Only the button components are toggled; the buttons stay visible and keep their colours.
        Confirm.enabled = enabled;
        Cancel.enabled = enabled;

        if (SingleConfirm != null)
        {
            SingleConfirm.enabled = enabled;
        }
    }
}
