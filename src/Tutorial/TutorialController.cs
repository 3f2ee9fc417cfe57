/*
 * Base controller that plays a CMS tutorial as a queue of elements, shown one at a time through
 * the TutorialView singleton. Init must run first to fill the queue and record the start.
 * Subclasses then call ShowNextTutorialElement from their handlers and check _tutorialFlow.Count
 * to decide when to call EndTutorial. Each newly shown element reports the previous one to the
 * user, and EndTutorial reports the last one before marking the tutorial viewed.
 */
using Rennelor;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Unicorn;
using UnityEngine;

namespace Tutorial
{
    public class TutorialController : MonoBehaviour
    {
        protected Queue<TutorialElement> _tutorialFlow;
        private CMS.Tutorial _tutorial;
        private TutorialElement _currentTutorialElement;
        

        private void OnDestroy()
        {
            // The view may already be destroyed when this controller goes away, hence the
            // existence check.
            if(MonoBehaviourSingleton<TutorialView>.InstanceExists) { MonoBehaviourSingleton<TutorialView>.Instance.RemoveTutorial(); }
        }


        /// <summary>
        /// Elements keep their CMS order; with an empty list there is nothing to show, and
        /// ShowNextTutorialElement only logs an error.
        /// </summary>
        public virtual void Init(CMS.Tutorial tutorial)
        {
            _tutorial = tutorial;
            _tutorialFlow = new Queue<TutorialElement>();
            
            foreach (var element in tutorial.TutorialElements)
            {
                _tutorialFlow.Enqueue(element);    
            }

            var user = MonoBehaviourSingleton<MainController>.Instance.User;
            user.StartTutorialEvent(tutorial.Id);
        }


        public virtual TutorialElement GetCurrentTutorialElement()
        {
            return _currentTutorialElement;
        }


        public virtual CMS.Tutorial GetTutorial()
        {
            return _tutorial;
        }



        /// <summary>
        /// Reports the final element here, because ShowElementWithDelay reports an element only
        /// when the next one replaces it.
        /// </summary>
        protected virtual void EndTutorial()
        {
            if(_tutorial != null) {
	            User user = MonoBehaviourSingleton<MainController>.Instance.User;
	            user.SendSwrveTutorialEvent (_tutorial, _currentTutorialElement);
            }
            
            MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();
            MarkTutorialAsComplete();

            // Enables back button
            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.FlagTutorialControllerActive(false);
        }



        protected virtual void MarkTutorialAsComplete()
        {
            MonoBehaviourSingleton<MainController>.Instance.User.TutorialSequenceViewed(_tutorial.Id);
        }


        protected virtual void ShowNextTutorialElement(float delay = 0f, bool showGem = false)
        {
            // With an empty queue, nothing is shown and only an error is logged.
            if (_tutorialFlow.Count > 0)
            {
                // Disables back button
                MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.FlagTutorialControllerActive(true);

                // Input stays blocked through the optional delay until the element appears.
                MonoBehaviourSingleton<TutorialView>.Instance.BlockInput();
                StartCoroutine(ShowElementWithDelay(delay, showGem));
            }
            else
            {
                Debug.LogErrorFormat("Attempted to show next tutorial element for '{0}' when _tutorialFlow is empty", _tutorial.Id);
            }
        }


        private IEnumerator ShowElementWithDelay(float delay, bool showGem)
        {
            if (_currentTutorialElement != null)
            {
                var user = MonoBehaviourSingleton<MainController>.Instance.User;
                user.SendSwrveTutorialEvent(_tutorial, _currentTutorialElement);
            }

            // Dequeued before the wait, so _tutorialFlow.Count already excludes this element while
            // the delay runs.
            _currentTutorialElement = _tutorialFlow.Dequeue();

            // The back button stays disabled during the wait and is re-enabled just before the
            // element is shown.
            yield return new WaitForSeconds(delay);

            // Enables back button
            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.FlagTutorialControllerActive(false);

            MonoBehaviourSingleton<TutorialView>.Instance.ShowTutorialElement(_currentTutorialElement, showGem);
            
        }

    }
}
