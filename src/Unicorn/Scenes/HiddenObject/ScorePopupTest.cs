/*
 * Test harness for the results popup. Pressing P while no popup exists loads the hidden-object
 * results prefab, passes the inspector values into ScorePopup.Init with both callbacks set to
 * Disable, and shows the popup. Disable destroys the popup so that a later press can create a new
 * one.
 */
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
    internal class ScorePopupTest : SceneController
    {
        /// <summary>
        /// Inspector values copied into the popup on each P press.
        /// </summary>
        [SerializeField] private int BaseScore;
        [SerializeField] private int HintBonus;
        [SerializeField] private int TimeBonus;

        [SerializeField] private int CoinsEarned;
        [SerializeField] private int XpEarned;

        [SerializeField] private float PreviousStarCount;
        [SerializeField] private float CurrentStarCount;
        [SerializeField] private int CurrentAvailableStarCount;


        [SerializeField] private bool AllowPlayAgain;

        private ScorePopup _popup;

        private void Update()
        {
            // Only one popup exists at a time, and Disable clears this field to allow another.
            if (_popup == null)
            {
                if (Input.GetKeyDown(KeyCode.P))
                {
                    GameObject popupObj = Instantiate(Resources.Load("UI/HiddenObject_Results/UI_1920x1080")) as GameObject;
                    _popup = popupObj.GetComponent<ScorePopup>();

                    // The score, reward and star fields feed Init. AllowPlayAgain chooses between
                    // the continue-only and continue-or-play-again button setups.
                    _popup.Init(
                        BaseScore,
                        HintBonus,
                        TimeBonus,
                        PreviousStarCount,
                        CurrentAvailableStarCount,
                        0,
                        0,
                        CoinsEarned,
                        XpEarned,
                        Disable,
                        Disable,
                        default,
                        default,
                        default,
                        0,
                        null,
                        null,
                        null,
                        null,
                        AllowPlayAgain? ScorePopup.ButtonSetup.ContineOrPlayAgain : ScorePopup.ButtonSetup.ContinueOnly, null, null, null);
                    popupObj.SetActive(true);
                }
            }
        }

        private void Disable()
        {
            // Clearing the reference lets the null check in Update accept the next P press.
            Destroy(_popup.gameObject);
            _popup = null;
        }
    }
}
