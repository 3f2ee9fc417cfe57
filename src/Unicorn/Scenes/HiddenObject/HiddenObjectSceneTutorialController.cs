/*
 * Drives the tutorial pointers and messages for a hidden object scene by handing callbacks to the
 * scene and reacting when it invokes them. The scene is stored in SetupCustomCallbacks, so that
 * call must come before any callback fires. The zoom step ends either when the player zooms or 10
 * s after it is shown, whichever comes first. The final popup's continue button tells the scene
 * the tutorial is over.
 */
using System.Collections;
using Rennelor;
using Rennelor.Tools.Extensions;
using Tutorial;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unicorn.Scenes.HiddenObject
{
	/// <summary>
	/// Each Game has it's own Tutorial controller that simply controls the behavior of tutorial pointers for each tutorial scene.
	/// These lightweight tutorial controllers cannot control gameplay, only attempt to guide the player through it.
	/// </summary>
	public class HiddenObjectSceneTutorialController : TutorialController
	{
		#pragma warning disable 0649
		[SerializeField] private GameObject PinchAndZoomAnimation;
		#pragma warning restore 0649
		private HiddenObjectScene _hiddenObjectScene;
		private bool _zoomTutorialSeen;

		private void Awake()
		{
			PinchAndZoomAnimation.SetActive(false);
			// The pinch animation is placed 0.5 units nearer on z than the tutorial view so it
			// draws over the view.
			float tutorialView_Z = TutorialView.Instance.gameObject.transform.position.z;
			PinchAndZoomAnimation.transform.position = PinchAndZoomAnimation.transform.position.WithZ(tutorialView_Z - 0.5f);
		}

		public void SetupCustomCallbacks(HiddenObjectScene hiddenObjectScene)
		{
			TutorialView.Instance.SetSpotlightMaskBaseAlpha(0.6f);
			_hiddenObjectScene = hiddenObjectScene;
			
			// The scene receives four callbacks, for start, first item found, hint ready and first
			// hint used.
			hiddenObjectScene.SetUpTutorial(BeginTutorial, OnFirstItemFound, OnHintReady, OnFirstHintUsed);
			TutorialView.Instance.RegisterPopupContinueCallback(OnFinalMessageContinue);		// Final Message Continue Callback	
		}

		private void BeginTutorial()
		{
			ShowNextTutorialElement(2);
			// Player input is handed back to the scene only after a 2 s wait, via a coroutine.
			StartCoroutine(AllowInputAfterDelay_Routine(2f));
		}

		IEnumerator AllowInputAfterDelay_Routine(float delay)
		{
			yield return new WaitForSeconds(delay);
			_hiddenObjectScene.BeginTutorial();
		}

		private void OnFirstItemFound()
		{
			TutorialView.Instance.HideCurrentTutorialElement();
			TutorialView.Instance.BlockInput();
		}
		
		private void OnHintReady()
		{
			ShowNextTutorialElement(0.5f);
		}

		private void OnFirstHintUsed()
		{
			TutorialView.Instance.HideCurrentTutorialElement();
		}

		public void ShowZoomTutorial()
		{
			TutorialView.Instance.SetPointerActive(false);
			PinchAndZoomAnimation.SetActive(true);
			ShowNextTutorialElement(0.5f);
			// If the player never zooms, OnZoomUsed is called anyway after 10 s so the tutorial
			// can go on.
			StartCoroutine(ContinueZoomTutorialAfterDelayRoutine(10f));
		}

		private IEnumerator ContinueZoomTutorialAfterDelayRoutine(float delay)
		{		
			yield return new WaitForSeconds(delay);
			OnZoomUsed();			
		}

		public void OnZoomUsed()
		{
			// Both the player's zoom and the timeout reach this point, and the flag makes the step
			// run only once.
			if (_zoomTutorialSeen) return;
			
			PinchAndZoomAnimation.SetActive(false);
			TutorialView.Instance.HideCurrentTutorialElement();
			ShowNextTutorialElement(1.5f);
			// The pointer hidden in ShowZoomTutorial is turned back on 1.5 s later.
			StartCoroutine(ShowPointerAfterDelayRoutine(1.5f));
			
			_zoomTutorialSeen = true;
		}

		private IEnumerator ShowPointerAfterDelayRoutine(float delay)
		{		
			yield return new WaitForSeconds(delay);
			TutorialView.Instance.SetPointerActive(true);
		}
		

		private void OnFinalMessageContinue()
		{
			TutorialView.Instance.ResetSpolightMaskBaseAlpha();
			TutorialView.Instance.HideCurrentTutorialElement();
			// The spotlight alpha set in SetupCustomCallbacks is restored before the scene is told
			// the tutorial has ended.
			_hiddenObjectScene.TutorialOver();
			TutorialView.Instance.RemoveCallback();
		}
	}
}
