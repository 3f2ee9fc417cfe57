/*
 * Shows a header-and-body popup with an Animator. If the popup is still visible, Show first fades
 * it out. The new text is applied only when the animator enters the faded-out state, which
 * StateTransitionHandler behaviours report through the handlers registered in Start.
 */
using Unicorn.Animation;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    internal class HiddenObjectSceneSetupPopup : MonoBehaviour
    {
        [SerializeField]
        private TMPro.TextMeshPro PopupHeader;

        [SerializeField]
        private TMPro.TextMeshPro PopupBody;

        [SerializeField]
        private tk2dBaseSprite Shadow;

        [SerializeField]
        private Animator Animator;

        private static readonly int kFadedOutId = Animator.StringToHash("HiddenObjectSceneSetupPopupFadedOut");
        private static readonly int kActiveId = Animator.StringToHash("Active");

        private string _cachedHeader;
        private string _cachedBody;
        /// <summary>
        /// True while the animator sits in the faded-out state; OnEnable resets it, which assumes
        /// the animator restarts faded out.
        /// </summary>
        private bool _isFadedOut = true;

        private void Start()
        {
            RegisterStateHandlers();
        }

        private void OnEnable()
        {
            _isFadedOut = true;
        }

        public void Show(string header, string body)
        {
            _cachedHeader = header;
            _cachedBody = body;
            // When already faded out, the text is applied and the popup fades in at once.
            // Otherwise the popup fades out, and HandleStateEnter applies the cached text when
            // that fade finishes.
            if (_isFadedOut)
            {
                ShowCachedData();
            }
            else
            {
                Animator.SetBool(kActiveId, false);
            }
        }

        public void Hide()
        {
            // Clearing the cache stops HandleStateEnter from showing the popup again after the
            // fade-out.
            _cachedHeader = _cachedBody = null;
            Animator.SetBool(kActiveId, false);
        }

        private void RegisterStateHandlers()
        {
            if (Animator != null)
            {
                var behaviours = Animator.GetBehaviours<StateTransitionHandler>();
                for (int i = 0; i != behaviours.Length; ++i)
                {
                    behaviours[i].RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
                    behaviours[i].RegisterHandler(StateTransitionHandler.Handler.Exit, HandleStateExit);
                }
            }
        }

        /// <summary>
        /// A null cached header means the popup was hidden, so it stays faded out.
        /// </summary>
        private void HandleStateEnter(int id)
        {
            if (id == kFadedOutId)
            {
                _isFadedOut = true;
                if (_cachedHeader != null)
                {
                    ShowCachedData();
                }
            }
        }

        private void HandleStateExit(int id)
        {
            if (id == kFadedOutId)
            {
                _isFadedOut = false;
            }
        }

        /// <summary>
        /// Text is set before Active turns true, so the popup fades in with the new content.
        /// </summary>
        private void ShowCachedData()
        {
            Localisation.Localiser.ReassignMeshMaterial(PopupHeader);
            Localisation.Localiser.ReassignMeshMaterial(PopupBody);

            PopupHeader.text = _cachedHeader;
            if (PopupBody != null)
            {
                PopupBody.text = _cachedBody;
            }

            Animator.SetBool(kActiveId, true);
        }
    }
}
