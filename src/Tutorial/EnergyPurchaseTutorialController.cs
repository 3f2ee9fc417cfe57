/*
 * Scripted tutorial for buying energy in the store. Store button handlers and popup continues each
 * set _tutorialState and advance to the next queued element. Store swiping is disabled for the
 * whole run. When a popup continue finds the queue empty, it ends the tutorial, re-enables swiping
 * and closes the store.
 */
using Rennelor;
using CMS;
using Scenes.CaseSelect;
using UnityEngine;

namespace Tutorial
{
    public class EnergyPurchaseTutorialController : TutorialController
    {
        /// <summary>
        /// Declaration order matters because OnPopupContinue advances with ++, and
        /// WaitingToConfirmFreeGems is the only value any code here reads.
        /// </summary>
        private enum TutorialState
        {
            WaitingToClickPurchaseMore,
            WaitingToConfirmFreeGems,
            WaitingToClickSpendGems,
            WaitingToConfirmSpendGems,
            WaitingToConfirmFinalMessage,
        }

        private TutorialState _tutorialState;


        public void BeginTutorial()
        {
            _tutorialState = TutorialState.WaitingToClickPurchaseMore;
            
            ShowNextTutorialElement();
            MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(OnPopupContinue);

            MonoBehaviourSingleton<MainController>.Instance.StoreManager.DisableSwiping(true);
        }

        public void OnPurchaseMoreClicked()
        {
            _tutorialState = TutorialState.WaitingToConfirmFreeGems;
            ShowNextTutorialElement();
        }


        /// <summary>
        /// Hides the current element without showing the next; the next element waits for
        /// OnEnergyPurchaseConfirmed.
        /// </summary>
        public void OnGemsSpendClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            _tutorialState = TutorialState.WaitingToConfirmSpendGems;
        }


        public void OnEnergyPurchaseConfirmed()
        {
            _tutorialState = TutorialState.WaitingToConfirmFinalMessage;

            ShowNextTutorialElement();
        }


        public void OnPopupContinue()
        {
            // Elements are dequeued as they are shown, so an empty queue here means the element
            // just continued was the last one.
            if (_tutorialFlow.Count == 0)
            {
                EndTutorial();

                MonoBehaviourSingleton<MainController>.Instance.StoreManager.DisableSwiping(false);
                MonoBehaviourSingleton<MainController>.Instance.StoreManager.Close();

            }
            else if (_tutorialState == TutorialState.WaitingToConfirmFreeGems)
            {
                _tutorialState++;

                // Shows a gem award equal to the energy_m offer's hard currency price, then delays
                // the next element 2 seconds so the trail can play.
                AwardFreeGem((int)MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopInGameOfferData["energy_m"].HardCurrencyPrice);
                ShowNextTutorialElement(2f);
            }
            else
            {
                ShowNextTutorialElement();
            }
        }


        private void AwardFreeGem(int noGems)
        {
            MonoBehaviourSingleton<MainController>.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, Vector3.right, MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().HardCurrencyEffectPoint
                , 1f, () =>
                {
                    // Runs when the trail finishes and passes the current hard currency plus
                    // noGems to FakeHardCurrencyValue; this method changes no balance itself.
                    MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().FakeHardCurrencyValue(MonoBehaviourSingleton<MainController>.Instance.User.GetHardCurrency() + noGems);

                }, 0, null);
        }
    }
}
