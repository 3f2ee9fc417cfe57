/*
 * Links case select scene events to steps of the inherited tutorial flow once SetupCustomCallbacks
 * registers them. Setup, potion display and brew start each advance the flow. Continue clicks
 * advance it until _tutorialFlow is empty, then hide the view, drop the callback and clear the
 * back button's tutorial flag.
 */
using Rennelor;
using Scenes.CaseSelect;

namespace Tutorial
{
    public class PotionsTutorialController : TutorialController
    {
        CaseSelectScene _caseSelectScene;

        public PotionsTutorialController()
        {
            
        }

        public void SetupCustomCallbacks(CaseSelectScene caseSelectScene)
        {
            _caseSelectScene = caseSelectScene;
            _caseSelectScene.SetupPotionsTutorial(OnSetupComplete, OnPotionsDisplayed, OnBrewStarted);
            TutorialView.Instance.RegisterPopupContinueCallback(OnContinue);
        }
        
        void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f);
        }

        void OnPotionsDisplayed()
        {
            TutorialView.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(1.5f);
        }

        void OnBrewStarted()
        {
            TutorialView.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(3.5f);
            // Completion is recorded as soon as brewing starts, before the player has continued
            // past the final element.
            MarkTutorialAsComplete();
        }

        void OnContinue()
        {
            if (_tutorialFlow.Count > 0)
            {
                ShowNextTutorialElement(1.0f);
            }
            else
            {
                TutorialView.Instance.HideCurrentTutorialElement();
                TutorialView.Instance.RemoveCallback();
                MainController.Instance.AndroidBackButton.FlagTutorialControllerActive(false);
            }
        }
    }
}
