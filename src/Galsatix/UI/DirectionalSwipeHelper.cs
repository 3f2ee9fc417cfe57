/*
 * Classifies a swipe as up, down, left or right from its length relative to the screen width and
 * its angle. It returns None while a game, error or tutorial prompt is visible.
 */
using Rennelor;
using UnityEngine;

namespace Galsatix.UI
{
    public class DirectionalSwipeHelper
    {
        public enum SwipeDirection
        {
            None,
            Up,
            Down,
            Left,
            Right
        }

        /// <summary>
        /// With the default 0.1, a swipe on a 1080-pixel-wide screen must be at least 108 pixels
        /// long.
        /// </summary>
        private const float _kDefaultMinScreenPercentageSwipeAmount = 0.1f;
        private const float _kDefaultAngleSwipeRange = 45.0f;
        private const float _kMaxAngleSwipeRange = 90.0f;

        private float _minScreenPercentageSwipeAmount;

        public DirectionalSwipeHelper()
        {
            _minScreenPercentageSwipeAmount = _kDefaultMinScreenPercentageSwipeAmount;
        }

        public DirectionalSwipeHelper( float minScreenPercentageSwipeAmount, float angleSwipeRange )
        {
            _minScreenPercentageSwipeAmount  = minScreenPercentageSwipeAmount;
        }

        /// <summary>
        /// Angles are in degrees, with 0 as right and 90 as up. With the 45-degree range, Left is
        /// between 135 and 225, Right is below 45 or above 315, Up is between 45 and 135, and Down
        /// is between 225 and 315. Angles of exactly 45, 135, 225 or 315 match none and give None.
        /// </summary>
        public SwipeDirection IsValidSwipe( SwipeInfo swipeInfo )
        {
            SwipeDirection result = SwipeDirection.None;

            bool isPopupOpen = MainController .Instance.PopupController.Game  .IsPromptVisible()
                            || MainController .Instance.PopupController.Error .IsPromptVisible()
                            || Tutorial.TutorialView.Instance .IsPromptVisible();

            // The length is divided by the screen width for vertical swipes too.
            float inchedMagnitue = swipeInfo.GetMagnitude() / Screen.width;
            if ( inchedMagnitue >= _minScreenPercentageSwipeAmount && !isPopupOpen  )
            {
                float angle = swipeInfo.angle;

                float swipeAngleRange = _kDefaultAngleSwipeRange;

                if (angle > ( 180 - swipeAngleRange ) && angle < ( 180 + swipeAngleRange ))
                {
                    result = SwipeDirection.Left;
                }
                else if ( angle < swipeAngleRange || angle > ( 360 - swipeAngleRange ) )
                {
                    result = SwipeDirection.Right;
                }
                else if ( angle < ( _kMaxAngleSwipeRange + swipeAngleRange ) && angle > ( _kMaxAngleSwipeRange - swipeAngleRange ) )
                {
                    result = SwipeDirection.Up;
                }
                else if ( angle < ( 270 + swipeAngleRange ) && angle > ( 270 - swipeAngleRange ) )
                {
                    result = SwipeDirection.Down;
                }
            }

            return result;
        }
    }
}
