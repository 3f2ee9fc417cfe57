/*
 * Base button wrapping a tk2d UI item, optional labels and an optional Animator. With an Animator,
 * input is enabled only while the Animator is in the Active state: entering that state turns input
 * on and leaving it turns input off. Each click then disables input and fires the pressed trigger.
 * Without an Animator, SetActive toggles input directly and ghosts the background and label to
 * alpha 0.3. A click invokes both registered actions.
 */
using System;
using Rennelor.Tools.Extensions;
using TMPro;
using Unicorn.Animation;
using UnityEngine;

namespace Unicorn.UI
{
    /// <summary>
    /// The base button component.
    /// </summary>
    internal class Button : MonoBehaviour
    {
        private const float kGhostedAlpha = 0.3f;
        
        [SerializeField] private TextMeshPro Label;
        [SerializeField] private TextMeshPro CostLabel;
        [SerializeField] private tk2dUIItem UiItem;
        [SerializeField] private tk2dSprite BackgroundSprite;
        [SerializeField] private Animator Animator;

        private static readonly int kTriggerPressedId = Animator.StringToHash("TriggerPressed");
        private static readonly int kIsActiveId = Animator.StringToHash("IsActive");

        private System.Action _onClicked;
        private System.Action<Button> _onClickedButton;

        /// <summary>
        /// Hash of the Animator state whose enter and exit events toggle input, and the only state
        /// the handlers accept.
        /// </summary>
        private static readonly int kActiveId = Animator.StringToHash("Active");
        
        
        public bool InputEnabled
        {
            get { return UiItem.enabled; }
            set { UiItem.enabled = value; }
        }
        
        public string LabelText
        {
            get { return Label.text; }
            set
            {
                Localisation.Localiser.ReassignMeshMaterial(Label);
                Label.text = value;
            }
        }
        
        public string CostLabelText
        {
            // Without a cost label, reads return an empty string and writes are ignored.
            get { return CostLabel == null ? string.Empty : CostLabel.text; }
            set
            {
                if (CostLabel != null)
                {
                    Localisation.Localiser.ReassignMeshMaterial(CostLabel);
                    CostLabel.text = value;
                }
            }
        }
        

        public void SetActive(bool active)
        {
            if (Animator != null)
            {
                // Input is left alone here; it changes when the Animator enters or leaves the
                // Active state.
                Animator.SetBool(kIsActiveId, active);
            }
            else
            {
                InputEnabled = active;
                var alpha = active ? 1.0f : kGhostedAlpha;
                if (BackgroundSprite != null)
                {
                    BackgroundSprite.color = BackgroundSprite.color.WithA(alpha);
                }
                if (Label != null)
                {
                    Label.color = Label.color.WithA(alpha);
                }
            }
        }


        private void Awake()
        {
            UiItem.OnClick += OnClickHandler;
            if (Animator != null)
            {
                // Input starts off and is turned on only when the Animator enters the Active
                // state.
                UiItem.enabled = false;
            }
        }

        private void Start()
        {
            RegisterStateHandlers();
        }

        private void OnDestroy()
        {
            UiItem.OnClick -= OnClickHandler;
        }

        /// <summary>
        /// The two overloads fill separate slots, so setting one keeps the other, and a click calls
        /// both.
        /// </summary>
        public void SetAction(System.Action onClicked)
        {
            _onClicked = onClicked;
        }

        public void SetAction(System.Action<Button> onClicked)
        {
            _onClickedButton = onClicked;
        }
        
        private void RegisterStateHandlers()
        {
            if (Animator != null)
            {
                // Every StateTransitionHandler behaviour on the Animator reports both enter and
                // exit to this button.
                var transitions = Animator.GetBehaviours<StateTransitionHandler>();
                foreach (var transition in transitions)
                {
                    transition.RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
                    transition.RegisterHandler(StateTransitionHandler.Handler.Exit, HandleStateExit);
                }
            }
        }

        private void HandleStateEnter(int id)
        {
            if (id == kActiveId)
            {
                InputEnabled = true;
            }
            else
            {
                // Any state other than Active that carries a StateTransitionHandler throws here on
                // enter, and in HandleStateExit on exit.
                throw new Exception($"Unhandled state transition '{id}'!");
            }
        }

        private void HandleStateExit(int id)
        {
            if (id == kActiveId)
            {
                InputEnabled = false;
            }
            else
            {
                throw new Exception($"Unhandled state transition '{id}'!");
            }
        }


        private void OnClickHandler()
        {
            if (_onClicked != null)
            {
                _onClicked();
            }

            if (_onClickedButton != null)
            {
                _onClickedButton(this);
            }

            if (Animator != null)
            {
                // Disabling input after the callbacks blocks repeat clicks until the Animator
                // re-enters the Active state.
                InputEnabled = false;
                Animator.SetTrigger(kTriggerPressedId);
            }
        }

        public TextMeshPro GetLabel()
        {
            return Label;
        }

        public tk2dSprite GetBackgroundSprite()
        {
            return BackgroundSprite;
        }
    }
}
