/*
 * Drives the stamp animation on the monthly bonus board. Init must run before use: it subscribes
 * to state-enter events from the animator's transition behaviours and loads the stamp sound.
 * SetToComplete and SetToIncomplete write the outcome into the animator's "stamp" integer
 * parameter, and only completion plays the sound.
 */
using Rennelor;
using Unicorn.Animation;
using UnityEngine;

namespace Unicorn.UI
{
    class MonthlyBonusStampUI : MonoBehaviour
    {
        [SerializeField] tk2dBaseSprite IncompleteStamp;
        [SerializeField] tk2dBaseSprite CompleteStamp;
        [SerializeField] tk2dBaseSprite GlowIcon;
        [SerializeField] tk2dBaseSprite RingIcon;
        [SerializeField] Animator Animator;

        AudioClip _boardStampSound;

        /// <summary>
        /// Numeric values written to the "stamp" parameter; they must match the values the animator
        /// controller's transitions test for.
        /// </summary>
        enum StampAnimState
        {
            None = 0,
            Complete = 1,
            Incomplete = 2
        }

        /// <summary>
        /// State and parameter names are hashed once, so animator calls and state-id comparisons
        /// use ints rather than strings.
        /// </summary>
        public static readonly int kStamp = Animator.StringToHash("stamp");
        public static readonly int kMonthlyBonusBoardResultsComplete = Animator.StringToHash("MonthlyBonusBoardResultsComplete");
        public static readonly int kMonthlyBonusBoardResultsInComplete = Animator.StringToHash("MonthlyBonusBoardResultsInComplete");

        public void Init()
        {
            RegisterStateHandlers();
            _boardStampSound = (AudioClip)Resources.Load("sfx_projectunicorn_new_tier_of_beast_quests");
        }

        void RegisterStateHandlers()
        {
            StateTransitionHandler[] handlers = Animator.GetBehaviours<StateTransitionHandler>();
            foreach (StateTransitionHandler handler in handlers)
            {
                handler.RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
            }
        }

        /// <summary>
        /// Receives the hashed id of each entered state and compares it with the two result-state
        /// hashes.
        /// </summary>
        void HandleStateEnter(int id)
        {
            if (id == kMonthlyBonusBoardResultsComplete)
            {
            }
            else if (id == kMonthlyBonusBoardResultsInComplete)
            {
            }
        }

        public void SetToComplete()
        {
            Animator.SetInteger(kStamp, (int)StampAnimState.Complete);
            // The sound plays immediately when the parameter is set, not when the animator enters
            // the complete state.
            AudioLib.Instance.PlayOneShotSFX(_boardStampSound, 1.0f, 0.0f);
        }
        public void SetToIncomplete()
        {
            Animator.SetInteger(kStamp, (int)StampAnimState.Incomplete);
        }
    }
}
