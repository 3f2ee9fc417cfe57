/*
 * Links a tutorial to a rub scene. SetupCustomCallbacks must run first: it stores the scene and
 * registers both callbacks. Scene readiness shows the next tutorial element, and the popup's
 * continue hides it, starts the game and ends the tutorial.
 */
using Rennelor;
using UnityEngine;

namespace Tutorial
{
	public class ScourgifyTutorialController : TutorialController
	{
		private RubScene _rubScene;

		public ScourgifyTutorialController ()
		{
		}

		public void SetupCustomCallbacks (RubScene rubScene)
		{
			_rubScene = rubScene;
			rubScene.SetupTutorial (OnScourgifyReady);
			MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback (OnContinue);
		}

		private void OnScourgifyReady ()
		{
			ShowNextTutorialElement (0f, false);
		}

		private void OnContinue ()
		{
			MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement ();
			_rubScene.StartGame ();
			MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback ();
			EndTutorial ();
		}
	}
}
