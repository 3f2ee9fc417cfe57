/*
 * Runs the beast quest tutorial. Setup shows the first element, clicking a beast quest in the log
 * shows the next one, and the popup's continue ends the tutorial.
 */
using Rennelor;
using Unicorn.Scenes.CaseHub;

namespace Tutorial
{
	public class BeastQuestTutorial : TutorialController
	{
		public void SetupCustomCallbacks(CaseHubSceneLogUI caseHubSceneLogUI)
		{
			ShowNextTutorialElement(0f, false);
			MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(OnContinue);
			caseHubSceneLogUI.RegisterBeastQuestClick(OnBeastQuestSelected);
		}

		private void OnBeastQuestSelected()
		{
			ShowNextTutorialElement(0f, false);
		}

		private void OnContinue()
		{
			EndTutorial();
		}
	}
}
