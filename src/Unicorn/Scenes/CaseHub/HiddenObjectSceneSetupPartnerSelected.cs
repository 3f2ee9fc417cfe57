/*
 * Fills the panel for the chosen partner with portrait, hint count and a shortened uppercase name,
 * and finishes the web-portrait download from Update.
 */
using System;
using Localisation;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    internal class HiddenObjectSceneSetupPartnerSelected : HiddenObjectSceneSetupPartner
    {
        #region Prefab
        [SerializeField]
        private TMPro.TextMeshPro NameLabel;
        #endregion

        public void Init(string portrait, string portraitFacebook, string name, int hints)
        {
            InitBase(hints, portrait, portraitFacebook);

            var shorten = name;
            // Names longer than 12 characters keep their first 11 and gain three dots, so a
            // 15-character name becomes 14.
            if (name.Length > 12)
            {
                shorten = name.Substring(0, 11);
                shorten += "...";
            }

            Localiser.ReassignMeshMaterial(NameLabel);
            NameLabel.text = shorten.ToUpper();
        }

        public void Update()
        {
            BaseUpdate();
        }
    }
}
