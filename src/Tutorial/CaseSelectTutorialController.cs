/*
 * Connects the case-select scene's new-case tutorial to this controller. Once the scene finishes
 * setup, the next tutorial element shows after 1.5 seconds, and a case click hides the current
 * element.
 */
using Scenes.CaseSelect;
using Rennelor;
using CMS;

namespace Tutorial
{
    public class CaseSelectTutorialController : TutorialController
    {
        public void SetupCustomCallbacks(CaseSelectScene caseSelectScene)
        {
            caseSelectScene.SetupNewCaseTutorial(OnSetupComplete, OnCaseClicked);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f, false);
        }

        private void OnCaseClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
        }
    }
}
