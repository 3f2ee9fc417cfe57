/*
 * Runs the upgrades tutorial on the case-select scene. SetupCustomCallbacks hooks the scene's
 * events and the popup continue button. In forced mode the flow starts when setup completes;
 * otherwise the queue is rebuilt without its first element. Each continue advances the queue, and
 * once the queue is empty the tutorial ends and the case-select scene reloads after one second.
 */
using System.Collections.Generic;
using Rennelor;
using Scenes.CaseSelect;
using UnityEngine;
using Unicorn;
using CMS;
using Text = Localisation.Localiser;

namespace Tutorial
{
    public class CaseSelectUpgradeTutorial : TutorialController
    {
        private CaseSelectScene _caseSelectScene;
        private bool _forcePlayerToSelectUpgrades;

        public void SetupCustomCallbacks(CaseSelectScene caseSelectScene, bool forcePlayerToSelectUpgrades)
        {
            _caseSelectScene = caseSelectScene;
            _forcePlayerToSelectUpgrades = forcePlayerToSelectUpgrades;
            _caseSelectScene.SetupUpgradesTutorial(OnSetupComplete, OnUpgradesSelected, OnSkillClicked, OnSkillPurchased);
            MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(OnContinue);

            if (!_forcePlayerToSelectUpgrades)
            {
                CMS.Tutorial tutorial = GetTutorial();

                // In unforced mode, element 0 is dropped by refilling the flow from index 1
                // onward.
                _tutorialFlow.Clear();

                for (int i = 1; i < tutorial.TutorialElements.Length; i++)
                {
                    _tutorialFlow.Enqueue(tutorial.TutorialElements[i]);
                }
            }
        }

        private void OnSetupComplete()
        {
            // The first element shows only in forced mode, and only if the user has bought no
            // upgrade yet.
            if (_forcePlayerToSelectUpgrades && !MonoBehaviourSingleton<MainController>.Instance.User.AnyUpgradePurchased())
            {
			    ShowNextTutorialElement(1.5f, false);
            }
        }

        private void OnUpgradesSelected()
        {
            // Once any upgrade has been bought, opening the upgrades no longer advances the
            // tutorial.
            if (!MonoBehaviourSingleton<MainController>.Instance.User.AnyUpgradePurchased())
            {
                if (_forcePlayerToSelectUpgrades)
                {
                    MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
                }

                ShowNextTutorialElement(1.5f, false);
            }
        }

        private void OnContinue()
        {
            if (_tutorialFlow.Count > 0)
            {
                ShowNextTutorialElement(1.5f, false);
                // When the element just shown is the coin gift, it is hidden at once. The user
                // then receives exactly the cost of the first upgrade in the first tier of the
                // skill tree, which the scene auto-selects.
                if ( GetCurrentTutorialElement().messageType == TutorialElement.MessageType.GiveUpgradeCoins )
                {
                    MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();

                    int coinsToGive = MonoBehaviourSingleton<MainController>.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray[0].UpgradesForTier[0].Cost;
                    _caseSelectScene.GiftCoinsAndAutoSelectFirstSkill(coinsToGive);
                }
            }
            else
            {
                // Input stays blocked through the one-second wait and is released only after
                // EndTutorial runs.
                MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
                MonoBehaviourSingleton<TutorialView>.Instance.BlockInput();
                _caseSelectScene.ReturnStatsBarToOriginalZDepth();
                
                StartCoroutine(LoadCaseSelectWithDelay_Coroutine());
            }
        }

        private System.Collections.IEnumerator LoadCaseSelectWithDelay_Coroutine()
        {
            yield return new WaitForSeconds(1f);
            EndTutorial();
            MonoBehaviourSingleton<TutorialView>.Instance.UnBlockInput();
            MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().FadeSettingsIcon(true);
            SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
        }

        private void OnSkillClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
        }
        
        private void OnSkillPurchased()
        {
            ShowNextTutorialElement(1.5f, false);
        }
    }
}
