/*
 * Drives the beast-identification scene tutorial. The popup continue button and two scene events
 * each move it on: setup and the first beast selection reveal the next step after a short delay.
 * Each continue hides the current step, and the tutorial ends once no steps remain.
 */
namespace Tutorial
{
	public class BeastIdentificationSceneTutorial : TutorialController
	{
		#region public methods

		public BeastIdentificationSceneTutorial() { }

		public void SetupCustomCallbacks(BeastIdentificationScene beastIdentificationScene)
        {
			TutorialView.Instance.RegisterPopupContinueCallback(OnContinue);
            // The scene calls OnSetupComplete and OnFirstBeastSelected when those moments are
            // reached.
            beastIdentificationScene.SetupTutorial(OnSetupComplete, OnFirstBeastSelected);
		}

		#endregion

		#region callbacks

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f);
        }

        private void OnFirstBeastSelected()
        {
            ShowNextTutorialElement(0.5f);
        }

        private void OnContinue()
		{
			TutorialView.Instance.HideCurrentTutorialElement();

			// When the base class's flow has no steps left, the continue callback is removed and
			// the tutorial ends.
			if (_tutorialFlow.Count < 1)
			{
				TutorialView.Instance.RemoveCallback();
				EndTutorial();
			}
		}

		#endregion
	}
}
