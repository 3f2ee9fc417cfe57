/*
 * Singleton view that renders tutorial elements in one of two forms. A message pairs a pointing
 * hand with a spotlight hole; a popup appears over a fully darkened screen. Start sets up the
 * spotlight mask from the GUI camera's native resolution, then instantiates and caches one popup
 * and one message UI, both hidden. Controllers show elements through ShowTutorialElement and
 * register a single continue callback. Pressing the popup's continue button hides the current
 * element and then invokes that callback. Input blocking is forwarded to the spotlight mask.
 */
using Rennelor;
using System;
using CMS;
using Localisation;
using Newtonsoft.Json.Linq;
using Scenes.CaseSelect;
using Unicorn;
using UnityEngine;


namespace Tutorial
{ 
    public class TutorialView : MonoBehaviourSingleton<TutorialView>
    {
        [SerializeField] private SpotlightMask SpotlightMask;

        private TutorialMessageUI _tutorialMessageUI;
        private TutorialPopupUI _tutorialPopupUI;
        /// <summary>
        /// Holds one callback only: registering replaces the previous one, and RemoveCallback
        /// clears it.
        /// </summary>
        private Action _onPopupContinue;

        private bool _wasShowingTutorialPopup;
        private bool _wasShowingTutorialMessage;

        private AbstractBackground _abstractBackground;


        private void Start()
        {
            SpotlightMask.Init(GUICamera.Instance.gameObject.GetComponent<tk2dCamera>());
            // Initial hole position in native pixels; each message element later sets its own.
            SpotlightMask.SetPositionScreenCoordinates(120f, 120f);
            SpotlightMask.transform.localPosition = Vector3.zero;

            // Load and cache the UI elements
            var popupGameObject = (GameObject)Instantiate(Resources.Load("UI/Tutorial_Popup/UI_1920x1080"));
            popupGameObject.transform.parent = transform;
            popupGameObject.transform.localPosition = 2f*Vector3.back;
            _tutorialPopupUI = popupGameObject.GetComponent<TutorialPopupUI>();
            // The continue button routes through OnPopupContinue, so the element is always hidden
            // before the controller's callback runs.
            _tutorialPopupUI.Init(OnPopupContinue);

            var messageGameObject = (GameObject)Instantiate(Resources.Load("UI/Tutorial_Message/UI_1920x1080"));
            messageGameObject.transform.parent = transform;
            messageGameObject.transform.localPosition = 2f*Vector3.back;
            _tutorialMessageUI = messageGameObject.GetComponent<TutorialMessageUI>();

            _tutorialPopupUI.gameObject.SetActive(false);
            _tutorialMessageUI.gameObject.SetActive(false);
        }


        private void CreateAbstractBackgroundIfNecessary()
        {
            if (_abstractBackground == null)
            {
                _abstractBackground = MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground(0f);
                _abstractBackground.gameObject.SetActive(true);
            }
        }


        private void OnPopupContinue()
        {
            HideCurrentTutorialElement();

            if (_onPopupContinue != null)
            {
                _onPopupContinue();
            }
        }

        public void SetPointerActive(bool isActive)
        {
            _tutorialMessageUI.SetHandActive(isActive);
        }

        public void RegisterPopupContinueCallback(Action onPopupContinue)
        {
            _onPopupContinue = onPopupContinue;
        }


        public void RemoveCallback()
        {
            _onPopupContinue = null;
        }

        /// 0 - 1 the amount of black that comes up first.
        public void SetSpotlightMaskBaseAlpha(float baseAlpha)
        {
            SpotlightMask.SetMaskBaseAlpha(baseAlpha);
        }

        public void ResetSpolightMaskBaseAlpha()
        {
            SpotlightMask.ResetBaseAlphaToDefault();
        }


        public void ShowTutorialElement(TutorialElement tutorialElement, bool showGem = false)
        {
            // Message elements use PositionX and PositionY both as the hand target and as the
            // spotlight centre, converted at 100 pixels per world unit, with Radius in pixels. Any
            // other message type leaves the view unchanged.
            if (tutorialElement.messageType == TutorialElement.MessageType.Message)
            {
                var messagePosition = new Vector2(tutorialElement.PositionX, tutorialElement.PositionY);
                // TextRef, when set, takes precedence over the inline Text.
                if (tutorialElement.TextRef == null) { _tutorialMessageUI.SetPositionAndText(messagePosition, tutorialElement.Text); }
                else { _tutorialMessageUI.SetPositionAndText(messagePosition, tutorialElement.TextRef.Text); }

                SpotlightMask.SetPositionAndRadiusWorldCoordinates(messagePosition.x, messagePosition.y,
                    tutorialElement.Radius, 100.0f);
                SpotlightMask.FadeIn();

                _tutorialPopupUI.gameObject.SetActive(false);
                _tutorialMessageUI.gameObject.SetActive(true);
                _tutorialMessageUI.FadeInMessage();
            }
            else if(tutorialElement.messageType == TutorialElement.MessageType.Popup)
            {
                if (tutorialElement.TextRef == null) { _tutorialPopupUI.SetText(tutorialElement.Text, showGem); }
                else { _tutorialPopupUI.SetText(tutorialElement.TextRef.Text, showGem); }

                // No hole for popups: the flat mask darkens the whole screen and calls BlockScreen
                // on the collision mask.
                SpotlightMask.SetAsFlatMask();
                SpotlightMask.FadeIn();

                _tutorialPopupUI.gameObject.SetActive(true);
                _tutorialMessageUI.gameObject.SetActive(false);
                _tutorialPopupUI.FadeInPopup();
            }
        }


        public Transform GetGemTransform()
        {
            return _tutorialPopupUI.GetGemTransfrom();
        }


        public void HideCurrentTutorialElement()
        {
            // Each UI is deactivated only when its fade-out completes, so IsShowingPopup and
            // IsShowingMessage still return true during the 0.25 second fade.
            if (_tutorialPopupUI.gameObject.activeInHierarchy)
            {
                _tutorialPopupUI.FadeOutPopup(() =>
                {
                    _tutorialPopupUI.gameObject.SetActive(false);
                });
            }

            if (_tutorialMessageUI.gameObject.activeInHierarchy)
            {
                _tutorialMessageUI.FadeOutMessage(() =>
                {
                    _tutorialMessageUI.gameObject.SetActive(false);
                });
            }

            // The mask fades even if neither UI was visible, and its input mask is removed at the
            // start of that fade.
            SpotlightMask.FadeOut();
        }


        public void ReshowCurrentTutorialElement(bool showPopup, bool showMessage)
        {
            // With both flags false nothing happens. Otherwise the mask fades back in to the
            // current base alpha and its collision mask object is re-enabled.
            if (showPopup || showMessage)
            {
                _tutorialPopupUI.gameObject.SetActive(showPopup);
                if (showPopup) { _tutorialPopupUI.FadeInPopup(); }

                _tutorialMessageUI.gameObject.SetActive(showMessage);
                if (showMessage) { _tutorialMessageUI.FadeInMessage(); }

                SpotlightMask.FadeIn();
                SpotlightMask.ReEnableCollisionMask();
            }
        }


        #region Input

        public void BlockInput()
        {
            SpotlightMask.BlockInput();
        }


        public void UnBlockInput()
        {
            SpotlightMask.UnBlockInput();
        }

        #endregion Input
        


        #region Tutorial

        public void RemoveTutorial()
        {            
            // Dropping the callback means a continue press during the fade-out reaches no
            // controller.
            HideCurrentTutorialElement();
            RemoveCallback();
        }


        public bool IsPromptVisible()
        {
            // Uses activeSelf and no null check, unlike the IsShowing methods, which use
            // activeInHierarchy and return false before Start has created the UIs.
            return _tutorialPopupUI.gameObject.activeSelf || _tutorialMessageUI.gameObject.activeSelf;
        }


        public bool IsShowingMessageOrPopup()
        {
            return IsShowingPopup() || IsShowingMessage();
        }


        public bool IsShowingMessage()
        {
            return _tutorialMessageUI != null && _tutorialMessageUI.gameObject.activeInHierarchy;
        }


        public bool IsShowingPopup()
        {
            return _tutorialPopupUI != null && _tutorialPopupUI.gameObject.activeInHierarchy;
        }


        public Transform GetMessageUITransform()
        {
            return _tutorialMessageUI.transform;
        }
        #endregion Tutorial

    }

}
