/*
 * Displays one reward in the progress popup. Init shows only the icon for the reward's type and
 * writes the amount with the locale's digit grouping. SetAlpha fades both icons and the text
 * together, and the effect-point properties give the icons' world positions.
 */
using System;

using UnityEngine;
using Rennelor;
using Localisation;
using Unicorn.UI;
using Rennelor.Tools.Extensions;

namespace Unicorn.Scenes.CaseHub
{
    public class ProgressPopupUiReward : MonoBehaviour
    {
        [SerializeField] private tk2dBaseSprite XpIcon;
        [SerializeField] private tk2dBaseSprite SoftCurrencyIcon;
        [SerializeField] private TMPro.TextMeshPro QuantityText;

        private BoundsMeasurer _boundsMeasurer;
        private ProgressPopupUi.Reward.Type _type;

        public ProgressPopupUi.Reward.Type Type { get { return _type; } }
        public Vector3 XPEffectPoint { get { return XpIcon.transform.position; } }
        public Vector3 SoftCurrencyEffectPoint { get { return SoftCurrencyIcon.transform.position; } }

        public void Init(ProgressPopupUi.Reward reward)
        {
            XpIcon.gameObject.SetActive(false);
            SoftCurrencyIcon.gameObject.SetActive(false);

            _type = reward._type;
            GetIcon(_type).gameObject.SetActive(true);

            // N0 groups digits and drops decimals, so 12500 becomes 12,500 in an English culture.
            QuantityText.text = reward._amount.ToString("N0", Locale.Culture);
            // Rebuilds the text mesh at once rather than waiting for the next update.
            QuantityText.ForceMeshUpdate();
        }

        public void SetAlpha(float alpha)
        {
            // Both icons are faded, including the hidden one, so either type can be shown without
            // a separate alpha setting.
            XpIcon.color = XpIcon.color.WithA(alpha);
            SoftCurrencyIcon.color = SoftCurrencyIcon.color.WithA(alpha);
            QuantityText.color = QuantityText.color.WithA(alpha);
        }

        /// <summary>
        /// Reads the stored _type, which Init sets just before calling; Uninitialised or any other
        /// unlisted value throws.
        /// </summary>
        private tk2dBaseSprite GetIcon(ProgressPopupUi.Reward.Type type)
        {
            switch (_type)
            {
                case ProgressPopupUi.Reward.Type.Xp:
                    return XpIcon;
                case ProgressPopupUi.Reward.Type.SoftCurrency:
                    return SoftCurrencyIcon;
                default:
                    throw new Exception("Unhandled reward type: " + _type);
            }
        }
    }
}
