/*
 * Base for store panels that track swipes reported by IT_Gesture. Handlers are subscribed in
 * OnEnable and removed in OnDisable. They record the swipe's start and latest points and whether a
 * swipe is in progress. Subclasses override BlockClicks, and ButtonsBlockedBySwiping lets them
 * ignore button presses during a drag. Every handler does nothing while Pagination.SwipingDisabled
 * is set.
 */
using UnityEngine;

namespace Unicorn.Store {
	public class StorePanel : MonoBehaviour
	{
		Vector2 _swipeStartPoint, _swipeEndPoint;
		bool _isSwiping;
		
		protected virtual void OnEnable()
		{
			// Clicks are unblocked on each enable; the shown code only blocks them again from
			// OnSwipe.
			BlockClicks(false);
			IT_Gesture.onSwipeStartE += OnSwipeStart;
			IT_Gesture.onSwipingE	 += OnSwiping;
			IT_Gesture.onSwipeEndE 	 += OnSwipeEnd;
			
			IT_Gesture.onSwipeE 	+= OnSwipe;
		}

		protected virtual void OnDisable()
		{
			IT_Gesture.onSwipeStartE -= OnSwipeStart;
			IT_Gesture.onSwipingE	 -= OnSwiping;
			IT_Gesture.onSwipeEndE 	 -= OnSwipeEnd;
			IT_Gesture.onSwipeE 	 -= OnSwipe;
		}

		protected virtual void BlockClicks(bool clicksBlocked) {}

		protected bool ButtonsBlockedBySwiping()
		{
			var dist = (_swipeEndPoint - _swipeStartPoint);
			// Blocks only while a swipe is ongoing and has moved at least 10 units. For example,
			// start (0,0) and current (6,8) gives a distance of 10, so buttons are blocked.
			return _isSwiping && dist.magnitude >= 10f;
		}
		
		private void OnSwipeStart(SwipeInfo sw) 
		{
			if(Pagination.SwipingDisabled)
				return;
			
			_isSwiping = true;
			_swipeStartPoint = sw.startPoint;
			_swipeEndPoint = sw.endPoint;
		}	
		
		private void OnSwiping(SwipeInfo sw) 
		{
			if(Pagination.SwipingDisabled)
				return;
			
			_swipeEndPoint = sw.endPoint;
		}

		private void OnSwipeEnd(SwipeInfo sw)
		{
			if(Pagination.SwipingDisabled)
				return;
			
			_isSwiping = false;
			_swipeEndPoint = sw.endPoint;
		}
		
		void OnSwipe(SwipeInfo sw) 
		{
			if(Pagination.SwipingDisabled)
				return;
			
			BlockClicks(true);
		}
	}
}
