/*
 * A clickable partner card. It shows the portrait and hints through the base class, the name label
 * and a live cooldown countdown. While the partner is cooling down, the button is hidden and the
 * portrait is tinted and desaturated; the countdown updates once per second of real time. A click
 * reports the card's Index to the callback.
 */
using System;
using Localisation;
using Rennelor;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    internal class HiddenObjectSceneSetupPartnerSelection : HiddenObjectSceneSetupPartner
    {
        #region Prefab
        [SerializeField]
        private tk2dUIItem Button;

        [SerializeField]
        private tk2dBaseSprite ButtonBackground;

        [SerializeField]
        private TMPro.TextMeshPro ButtonLabel;

        [SerializeField]
        private tk2dBaseSprite ButtonHighlightPrimary;

        [SerializeField]
        private tk2dBaseSprite ButtonHighlightSecondary;

        [SerializeField]
        private TMPro.TextMeshPro CooldownLabel;

        [SerializeField]
        private TMPro.TextMeshPro CooldownValue;
        #endregion

        private Action<int> _callback;
        private DateTime _cooldown;

        public int Index { get; private set; }

        void Awake()
        {
            Button.OnClick += OnClick;
        }

        /// <summary>
        /// Real time of the last cooldown refresh; Update compares only its whole seconds.
        /// </summary>
        float time;

        public void Init(int index, string portrait, string portraitFacebook, string name, int hints, bool enabled, DateTime cooldown, Action<int> callback)
        {
            Index = index;
            _callback = callback;
            _cooldown = cooldown;

            time = Time.realtimeSinceStartup;

            InitBase(hints, portrait, portraitFacebook);

            SetCooldown();

            SetEnabled(enabled);

            Localiser.ReassignMeshMaterial(ButtonLabel);
            if (name != null)
            {
                ButtonLabel.text = name.ToUpper();
            }
            else
            {
                ButtonLabel.text = Localiser.Localise("button_select");
            }
        }

        void Update()
        {
            BaseUpdate();

            // Refreshes when the whole-second part of real time changes. From 4.9 to 5.1 it
            // refreshes; from 5.1 to 5.8 it does not.
            if ((int)time != (int)Time.realtimeSinceStartup)
            {
                time = Time.realtimeSinceStartup;
                SetCooldown();
            }
        }

        /// <summary>
        /// A partner is ready once its cooldown time is at or before now. While it is not, the
        /// countdown shows the remaining hours, minutes and seconds, so 1 h 2 min 5 s reads
        /// 01:02:05.
        /// </summary>
        void SetCooldown()
        {
            if (_cooldown <= DateTime.UtcNow)
            {
                CooldownLabel.gameObject.SetActive(false);
                CooldownValue.gameObject.SetActive(false);
                Button.gameObject.SetActive(true);
                Portrait.color = new Color(1, 1, 1, 1);
                PortraitFacebook.material.SetFloat("_Saturation", 1);
            }
            else
            {
                CooldownLabel.gameObject.SetActive(true);
                CooldownValue.gameObject.SetActive(true);
                Button.gameObject.SetActive(false);
                Portrait.color = new Color(0, 1, 1, 1);
                PortraitFacebook.material.SetFloat("_Saturation", 0);
                var timeLeft = _cooldown - DateTime.UtcNow;
                CooldownValue.text = string.Format("{0:00}:{1:00}:{2:00}", timeLeft.Hours, timeLeft.Minutes, timeLeft.Seconds);
            }
        }

        private void OnClick()
        {
            if (_callback != null)
            {
                _callback(Index);
                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
            }
        }

        /// <summary>
        /// enabled makes the button clickable, and disabled shows the background sprite. The chosen
        /// card uses the disabled state.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            Button.enabled = enabled;
            ButtonBackground.gameObject.SetActive(!enabled);
        }

        /// <summary>
        /// A null name leaves the current label unchanged.
        /// </summary>
        public void ChangeNameText(string name)
        {
            if (name != null)
            {
                Localiser.ReassignMeshMaterial(ButtonLabel);
                ButtonLabel.text = name.ToUpper();
            }
        }
    }
}
