/*
 * Plays the opening messages on the case select scene. Each popup continue shows the next queued
 * element. Once the queue is empty, the view is cleared and the scene is told through
 * EndTutorial1. The Android back button is allowed to exit while the sequence runs.
 */
using Rennelor;
using Scenes.CaseSelect;


namespace Tutorial
{
    public class OpeningMessagesController : TutorialController
    {
        private CaseSelectScene _caseSelectScene;


        public void SetupCustomCallbacks(CaseSelectScene caseSelectScene)
        {
            // Since the tutorial is blocking back presses,
            // do not care for double-registered callbacks
            
            _caseSelectScene = caseSelectScene;
		    MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(OnContinue);
            ShowNextTutorialElement();

            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetCanExitFromTutorial(canExit: true);
        }


        private void OnContinue()
	    {
			if (_tutorialFlow.Count > 0) { ShowNextTutorialElement(); }
			else
			{
			    MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
			    MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();

                // Completion goes through the scene; the base EndTutorial is not called here.
                _caseSelectScene.EndTutorial1();

                MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetCanExitFromTutorial(canExit: false);
            }
	    }
    }
}
