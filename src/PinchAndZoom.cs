/*
 * Adds pinch-to-zoom and drag-to-pan to the tk2d camera on this object, driven by static gesture
 * events and the mouse wheel. Pinches and the wheel go through SetZoomLevel, which damps and
 * clamps the zoom factor. Pinches and drags move _centerOfZoom, and Update pans the camera toward
 * it in proportion to the zoom. Pinch handling is blocked by the disabled flag,
 * spot-the-difference mode and tutorial mode, drag only by the first two, and the wheel in Update
 * by none.
 */
using System.Collections;
using System.Collections.Generic;
using Rennelor.Tools.Extensions;
using UnityEngine;
using System;

public class PinchAndZoom : MonoBehaviour 
{
	private float _maxZoom = 2f;
	private float _minZoom = 1f;
    private float _cooldownTime = 0.5f;
    /// <summary>
    /// Fraction of each requested zoom change that is applied per call; for example, zoom 1 asked
    /// to go to 2 moves to 1.65.
    /// </summary>
    const float _zoomDamping = 0.65f;
    
    /// <summary>
    /// Camera zoom factor, clamped to the range _minZoom to _maxZoom (1 to 2) on every SetZoomLevel
    /// call.
    /// </summary>
    private float _zoomLevel;
    /// <summary>
    /// Holds the Time.time stamp of the last handled pinch or drag.
    /// </summary>
    private float _timeSinceLastPinchOrDrag;
    private tk2dCamera _camera;
    /// <summary>
    /// Camera pan target in world units, which Update approaches as zoom rises; _targetCenterOfZoom
    /// is the pinch midpoint that zoom changes pull it toward.
    /// </summary>
    private Vector2 _centerOfZoom;
    private Vector2 _targetCenterOfZoom;
    private bool _isDisabled = false;
    private bool _isSpotTheDifferenceMode = false;
    private bool _isInTutorial = false;

    private Coroutine _disableCoroutine;
    private Action _onZoomUsed;

    void Awake ()
	{
		IT_Gesture.onPinchE += HandlePinch;
        IT_Gesture.onDraggingE += HandleDrag;
        _zoomLevel = 1f;
        _camera = GetComponent<tk2dCamera>();
    }

	void OnDestroy ()
	{
		// Unsubscribes from the static gesture events so the handlers are not called on a
		// destroyed component.
		IT_Gesture.onPinchE -= HandlePinch;
		IT_Gesture.onDraggingE -= HandleDrag;
	}

    public void RegisterOnZoomCallback(Action onZoomUsed)
    {
        _onZoomUsed = onZoomUsed;
    }

    public void SetAsSpotTheDifferenceMode()
    {
        _isSpotTheDifferenceMode = true;
    }

    public void SetIsDisabled(bool isDisabled)
    {
        // Stops a pending timed disable from ZoomOutAndHold so it cannot later overwrite the flag
        // set here.
        if (_disableCoroutine != null)
        {
            StopCoroutine(_disableCoroutine);
        }
        _isDisabled = isDisabled;
    }

    public void SetAsTutorial()
    {
        _isInTutorial = true;
    }

    public void EndTutorial()
    {
        _isInTutorial = false;
    }
    
    public bool IsInCooldown()
    {
        // True within _cooldownTime (0.5 s) of the last pinch or drag.
        return Time.time - _timeSinceLastPinchOrDrag < _cooldownTime;
    }

    public Vector3 GetApparentPositionFromWorldPosition(Vector3 worldPosition)
    {
        // Equals zoom × (world − camera position); for example, at zoom 2 with the camera at the
        // origin, world (1,1) maps to (2,2).
        var zoomedOutPosition = -_zoomLevel * transform.position + _zoomLevel * worldPosition;
        return zoomedOutPosition;
    }

    public void ZoomOutAfterDelay(float delay)
    {
        StartCoroutine(ZoomOutAfterDelayRoutine(delay));
    }

    private IEnumerator ZoomOutAfterDelayRoutine(float delay)
    {
        yield return new WaitForSeconds(delay);
        ZoomOutAndHold();
    }

    public void ZoomOutAndHold()
    {
        // Blocks pinch and drag for one second while a 0.2 s tween moves zoom toward 1. The tween
        // goes through SetZoomLevel, so each step is damped and the zoom lags behind the tweened
        // value.
        _disableCoroutine = StartCoroutine(DisableZoomingForPeriod(1));
        LeanTween.value(gameObject, _zoomLevel, 1f, 0.2f).setOnUpdate((float value) => SetZoomLevel(value));
    }

    private IEnumerator DisableZoomingForPeriod(float disableTime)
    {
        _isDisabled = true;
        yield return new WaitForSeconds(disableTime);
        _isDisabled = false;
    }

    private void HandlePinch(PinchInfo pinchInfo)
	{
		if (_isDisabled || _isSpotTheDifferenceMode || _isInTutorial) 
			return;

        _timeSinceLastPinchOrDrag = Time.time;
        // Pinch magnitude is scaled by 0.01 and divided by the DPI factor, so the same finger
        // motion gives a similar zoom change across screen densities.
        SetZoomLevel(_zoomLevel - 0.01f * pinchInfo.magnitude / IT_Gesture.GetDPIFactor());

        Vector3 centerOfPinch = Vector3.Lerp(pinchInfo.pos1, pinchInfo.pos2, 0.5f);
        // Target is the pinch midpoint relative to the screen center, scaled by 0.01; a midpoint
        // 100 px right of center gives x = 1.
        _targetCenterOfZoom = 0.01f * (centerOfPinch - new Vector3(0.5f * Screen.width, 0.5f * Screen.height));
    }

    private void SetZoomLevel(float zoomLevel)
    {
        // Only 65% of the requested change is applied; for example, going from 1.0 toward 1.4
        // lands at 1.26 before clamping.
        float diff = _zoomDamping * (zoomLevel - _zoomLevel);
        zoomLevel = _zoomLevel + diff;

        float oldZoomLevel = _zoomLevel;

        // The one-shot callback tests the zoom from before this change, fires once it exceeds 1.6,
        // and then clears itself.
        if (_onZoomUsed != null && _zoomLevel > 1.6f)
        {
            _onZoomUsed();
            _onZoomUsed = null;
        }

        _zoomLevel = Mathf.Clamp(zoomLevel, _minZoom, _maxZoom);
        _camera.ZoomFactor = _zoomLevel;

        // The center moves toward the pinch target by the size of the zoom change, so zooming
        // pulls the view toward the pinch while a steady zoom leaves it in place.
        _centerOfZoom = Vector2.Lerp(_centerOfZoom, _targetCenterOfZoom, Mathf.Abs(_zoomLevel - oldZoomLevel) );
    }

    void Update()
    {
        SetZoomLevel(_zoomLevel + Input.GetAxis("Mouse ScrollWheel"));

        float zoomAmount = _zoomLevel - 1;
        // Pan scales with zoom: at zoom 1 the camera stays at the origin, and at zoom 2 it sits
        // halfway to _centerOfZoom.
        var newPosition = Vector2.Lerp(Vector2.zero, _centerOfZoom, 0.5f * zoomAmount);
        transform.position = new Vector3(newPosition.x, newPosition.y, transform.position.z);
    }

    private void HandleDrag(DragInfo dragInfo)
    {
        // The tutorial flag is not checked here, so dragging still pans during the tutorial.
        if (_isDisabled || _isSpotTheDifferenceMode)
            return;

        _timeSinceLastPinchOrDrag = Time.time;
        _centerOfZoom -= 0.01f * dragInfo.delta;

		// Clamps the center to ±0.5% of the screen size in pixels, for example ±5.4 units across a
		// 1080 px wide screen.
		_centerOfZoom = _centerOfZoom.WithX(Mathf.Clamp(_centerOfZoom.x, -Screen.width * 0.005f, Screen.width * 0.005f));
		_centerOfZoom = _centerOfZoom.WithY(Mathf.Clamp(_centerOfZoom.y, -Screen.height * 0.005f, Screen.height * 0.005f));
    }
}
