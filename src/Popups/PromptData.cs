/*
 * Carries the settings for one popup in one of two forms. The first is a prefab address plus a
 * callback that runs on the instantiated PopupUI. The second is the full set of texts, button
 * labels, callbacks, optional sprite, alpha and address for a generic popup. Most values can be
 * set only through a constructor, while OnConfirm, the purchase fields, TargetAlpha and
 * PopupAddress stay writable afterwards.
 */
using System;

namespace Popups
{
    public class PromptData
    {
        /// <summary>
        /// Sets only the instantiate callback and the address, so texts and other callbacks stay
        /// null, Modal false and TargetAlpha 0.
        /// </summary>
        public PromptData(Action<PopupUI> onInstantiate, string popupAddress)
        {
            OnInstantiate = onInstantiate;
            PopupAddress = popupAddress;
        }

        /// <summary>
        /// The sprite, image title, alpha and address are optional; the address defaults to the
        /// generic popup prefab path and the alpha to fully opaque.
        /// </summary>
        public PromptData(string title, string text, string confirmLabel, string cancelLabel, Action onConfirm, Action onCancel,
                          Action onBackButton, bool modal, tk2dSpriteCollectionData spriteCollection = null, string spriteId = null,
                          string imageTitle = null, float targetAlpha = 1f, string popupAddress = "UI/GenericPopup/UI_1920x1080")
        {
            Title = title;
            Text = text;
            ConfirmLabel = confirmLabel;
            CancelLabel = cancelLabel;
            OnConfirm = onConfirm;
            OnCancel = onCancel;
            OnBackButton = onBackButton;
            Modal = modal;
            SpriteCollection = spriteCollection;
            SpriteId = spriteId;
            ImageTitle = imageTitle;
            TargetAlpha = targetAlpha;
            PopupAddress = popupAddress;
        }

        public string Title { get; private set; }
        public string Text { get; private set; }
        public string ConfirmLabel { get; private set; }
        public string CancelLabel { get; private set; }

        public Action OnConfirm { get; set; }
        public Action OnCancel { get; private set; }
        public Action OnBackButton { get; private set; }
        public Action<PopupUI> OnInstantiate { get; private set; }

        public bool Modal { get; private set; }

        public tk2dSpriteCollectionData SpriteCollection { get; private set; }
        public string SpriteId { get; private set; }

        public string ImageTitle { get; private set; }

        /// <summary>
        /// Neither constructor sets the purchase fields, so they read false, 0 and false until they
        /// are assigned.
        /// </summary>
        public bool IsPurchasePrompt { get; set; }

        public int PurchaseCost { get; set; }
        
        public bool HardCurrency { get; set; }

        public float TargetAlpha { get; set; }

        public string PopupAddress { get; set; }
    }
}
