using System;
using UnityEngine;
using Rennelor;

/// <summary>
/// Turns circular drags over concentric rings into one swipe event per drag, giving the ring and
/// the direction.
/// </summary>
public class CodexInputController : MonoBehaviour
{
    private Action<CodexSwipeDefinition> _swipeCallback;
    private Action _swipeStartedCallback; 
    private Action _swipeEndedCallback; 

    public bool     isDragging;
    public float    dragAngle;
    public int      ringIndex;

    private Vector2 _initialDragPosition;
    private Vector2 _circleCenter = Vector2.zero;
    private float   _innerRadius  = 0.0f;
    private float   _outerRadius  = 0.0f;
    private int     _noRings      = 0;
    private float   _degreesPerSegment = 0.0f;

    private bool    _hasTriggeredEventThisSwipe = false;

    /// <summary>
    /// Initialize the controller.  The swipe callback is called once per swipe when the user drags
    /// forwards or backwards around the codex disc.
    /// </summary>    
    /// <param name="circleCenter">The center of the concentric circles this controller will operate over.</param>
    /// <param name="innerRadius">The inner radius of the concentric circles.</param>
    /// <param name="outerRadius">The outer radius of the concentric circles.</param>
    /// <param name="noRings">How many individual rings do the the concentric circles have.</param>
    /// <param name="noSegments">How many segments is each individual ring subdivided into.</param>
    /// <param name="swipeStarted">A callback that gets invoked when the user starts a new swipe.</param>
    /// <param name="swipeEnded">A callback that gets invoked when the user ends a swipe.</param>
    /// <param name="swipeCallback">A function that takes a CodexSwipeDefinition arguement.  The object will tell us what ring
    /// the user is currently dragging on and what direction they are dragging in.
    /// </param>
    public void Init( Vector2 circleCenter, float innerRadius, float outerRadius, int noRings, int noSegments, Action swipeStarted, Action swipeEnded, Action<CodexSwipeDefinition> swipeCallback)
    {
        _swipeCallback          = swipeCallback;
        _swipeStartedCallback   = swipeStarted;
        _swipeEndedCallback     = swipeEnded;
        _circleCenter           = circleCenter;
        _innerRadius            = innerRadius;
        _outerRadius            = outerRadius;
        _noRings                = noRings;
        // Example: 8 segments gives 45 degrees per segment. noSegments must not be zero.
        _degreesPerSegment      = (360.0f / noSegments);
    }

    public void Activate()
    {
        SubscribeToGestureEvents();
    }

    /// <summary>
    /// Removes the handlers from the static gesture events so they do not outlive this object.
    /// </summary>
    void OnDestroy()
    {
        UnsubscribeFromGestureEvents();
    }

    private void SubscribeToGestureEvents()
    {
        IT_Gesture.onDraggingStartE += OnDragStart;
        IT_Gesture.onDraggingE      += OnDrag;
        IT_Gesture.onDraggingEndE   += OnDragEnd;
    }

    private void UnsubscribeFromGestureEvents()
    {
        IT_Gesture.onDraggingStartE -= OnDragStart;
        IT_Gesture.onDraggingE      -= OnDrag;
        IT_Gesture.onDraggingEndE   -= OnDragEnd;
    }

    private void OnDragStart(DragInfo dragInfo)
    {
        _initialDragPosition = GUICamera.Instance.GetCamera().ScreenToWorldPoint(dragInfo.pos);

        var distanceToCenter = Vector2.Distance(_initialDragPosition, _circleCenter);
        // Normalised radial position: 0 at the inner radius and 1 at the outer. At exactly t = 1
        // this gives ringIndex == noRings, one past the last ring.
        float t = (distanceToCenter - _innerRadius) / (_outerRadius - _innerRadius);
        if(t < 0 || t > 1.0f)
            ringIndex = -1;
        else
            ringIndex = Mathf.FloorToInt(t * _noRings);

        // Fires even when the drag starts off the rings (ringIndex -1).
        _swipeStartedCallback();
    }

    private void OnDrag(DragInfo dragInfo)
    {
        // Only the first qualifying movement of a drag counts, until the drag ends.
        if(_hasTriggeredEventThisSwipe)
            return;

        var v1 = _initialDragPosition - _circleCenter;
        var v2 = (Vector2)GUICamera.Instance.GetCamera().ScreenToWorldPoint(dragInfo.pos) - _circleCenter;

        // Unsigned angle from 0 to 180 degrees, so the direction comes from the cross product
        // below.
        dragAngle = Vector3.Angle(v1, v2);

        // Try and avoid any accidential noise, if they don't swipe at least 
        // 3% of a segment we will not start a rotation
        if(Mathf.Abs(dragAngle) > (_degreesPerSegment * 0.03f))
        {
            CodexSwipeDefinition codexSwipeDefinition;
            Vector3 cross = Vector3.Cross(v1, v2);
            // The sign of the z component of the cross product tells clockwise from
            // counter-clockwise.
            if(Vector3.Dot(cross, Vector3.back) > 0)
            {
                codexSwipeDefinition = new CodexSwipeDefinition(this.ringIndex, -1);
            }
            else
            {
                codexSwipeDefinition = new CodexSwipeDefinition(this.ringIndex, 1);
            }
            this._swipeCallback(codexSwipeDefinition);
            _hasTriggeredEventThisSwipe = true;
        }
    }

    private void OnDragEnd(DragInfo dragInfo)
    {
        _swipeEndedCallback();
        // Resets the flag so the next drag can fire again.
        _hasTriggeredEventThisSwipe = false;
    }
}
