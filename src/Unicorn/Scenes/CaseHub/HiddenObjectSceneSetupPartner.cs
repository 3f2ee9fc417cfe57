using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    internal class HiddenObjectSceneSetupPartner : MonoBehaviour
    {
        #region Prefab
        [SerializeField]
        public tk2dBaseSprite Portrait;

        [SerializeField]
        protected TMPro.TextMeshPro HintLabel;

        [SerializeField]
        protected tk2dBaseSprite[] HintCounts;

        [SerializeField]
        protected Renderer PortraitFacebook;
        #endregion

        private WWW _wwwPortraitFacebook;

        public void InitBase(int hints, string portrait, string portraitFacebook)
        {
            // A null sprite name hides the built-in portrait.
            Portrait.gameObject.SetActive(portrait != null);
            
            if (portrait != null)
            {
                Portrait.SetSprite(portrait);
            }

            HintLabel.text = "+" + hints;
            HintLabel.characterSpacing = -5f; // 0.1f was too small, using other textboxs as
                                               // a reference, think we need to have a -5 offset.
            for (int i = 0; i < HintCounts.Length; i++)
            {
                // Only the sprite at index hints - 1 is shown; 3 hints shows index 2. For 0 hints,
                // or a count above the array length, no sprite shows.
                HintCounts[i].gameObject.SetActive(i == hints - 1);
            }

            if (PortraitFacebook != null)
            {
                PortraitFacebook.gameObject.SetActive(false);
                if (portraitFacebook != null)
                {
                    _wwwPortraitFacebook = new WWW(portraitFacebook);
                }
            }
        }

        public void BaseUpdate()
        {
            // The result is checked once the request finishes and the request is then dropped, so
            // the swap happens at most once. A texture 8 pixels wide is ignored and the built-in
            // portrait stays.
            if (_wwwPortraitFacebook != null && _wwwPortraitFacebook.isDone)
            {
                var image = _wwwPortraitFacebook.texture;
                if (image.width != 8)
                {
                    PortraitFacebook.material.mainTexture = image;
                    PortraitFacebook.gameObject.SetActive(true);
                    Portrait.gameObject.SetActive(false);
                }
                _wwwPortraitFacebook = null;
            }
        }
    }
}
