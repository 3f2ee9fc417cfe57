/*
 * Swaps two screen objects behind the paper dissolve. The dissolve object is activated first. Once
 * the paper covers the screen, the current screen is deactivated, the incoming one is activated
 * and the half-done callback runs. At the end the dissolve is hidden, the busy flag is cleared and
 * the completion callback runs once. Init must supply the dissolve component before any
 * transition.
 */
using System;
using Rennelor;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	public class CaseHubPrimaryScreenController : MonoBehaviour, IPrimaryScreenControllerAccessors
	{
		private GameObject _currentScreen;

		private GameObject _incomingScreen;

		private bool _isTransitioning;

		private Action _transitionComplete;

		private Action _transitionHalfComplete;

		private CaseHubPaperDissolve _caseHubPaperDissolve;

		public void Init(CaseHubPaperDissolve caseHubPaperDissolve)
		{
			_caseHubPaperDissolve = caseHubPaperDissolve;
		}

		public bool IsTransitioning()
		{
			return _isTransitioning;
		}

		public void TransitionBetweenScreens(GameObject currentScreen, GameObject incomingScreen, Action onTransitionComplete = null, Action onTransitionHalfDone = null)
		{
			_currentScreen = currentScreen;
			_incomingScreen = incomingScreen;
			_transitionComplete = onTransitionComplete;
			_transitionHalfComplete = onTransitionHalfDone;
			_isTransitioning = true;
			_caseHubPaperDissolve.gameObject.SetActive(value: true);
			_caseHubPaperDissolve.StartTransition(HandleDissolveHalfDone, HandleDissolveFinished);
			// Records a menu flow event named after the incoming screen. incomingScreen is
			// dereferenced here, although the half-done handler allows it to be null.
			MonoBehaviourSingleton<MainController>.Instance.User.MenuFlowEvent(incomingScreen.name);
		}

		private void HandleDissolveHalfDone()
		{
			if (_currentScreen != null)
			{
				_currentScreen.SetActive(value: false);
			}
			if (_incomingScreen != null)
			{
				_incomingScreen.SetActive(value: true);
			}
			if (_transitionHalfComplete != null)
			{
				_transitionHalfComplete();
			}
		}

		private void HandleDissolveFinished()
		{
			_caseHubPaperDissolve.gameObject.SetActive(value: false);
			_isTransitioning = false;
			if (_transitionComplete != null)
			{
				_transitionComplete();
				// The completion callback is cleared after it runs. The half-done callback is not
				// cleared and is replaced by the next transition.
				_transitionComplete = null;
			}
		}
	}
}
