/*
 * Each frame, positions and rotates a connecting bar so it spans two node transforms: it sits at
 * their midpoint, with its right axis pointing from the left end to the right end. When one end is
 * null, a virtual endpoint 2.65 units to the side of the present node takes its place. That
 * virtual end keeps the Y recorded in Init, so when the present node moves vertically the bar
 * tilts instead of shifting level. With both ends null, nothing moves.
 */
using UnityEngine;
using Rennelor;
using Action = System.Action;
using Debug = UnityEngine.Debug;

/// <summary>
/// This is the connecting bar between displayed skill tree nodes
/// </summary>
public class SkillTreeConnectingLines : MonoBehaviour
{
    /// <summary>
    /// Horizontal gap between a present node and the virtual endpoint that stands in for a missing
    /// one.
    /// </summary>
    const float _missingTransformConnectionDistance = 2.65f;
    
    Transform _leftConnectionTransform;
    Transform _rightConnectionTransform;
    
    Vector3 _leftConnectionPosition;
    Vector3 _rightConnectionPosition;

    /// <summary>
    /// Y of the virtual endpoint captured in Init; Update resets the recomputed endpoint to this Y
    /// every frame.
    /// </summary>
    float _originalConnectionYPosition;

    Transform _cachedTransform;
    
    public void Init(Transform leftConnection, Transform rightConnection)
    {
        _cachedTransform = transform;
        _leftConnectionTransform = leftConnection;
        _rightConnectionTransform = rightConnection;
        
        // Example: left at (1,2,0) and right null gives a virtual right end at (3.65,2,0) and a
        // stored Y of 2. When both ends are set or both are null, nothing is precomputed.
        if (_leftConnectionTransform != null && _rightConnectionTransform == null)
        {
            _rightConnectionPosition = _leftConnectionTransform.position + Vector3.right * _missingTransformConnectionDistance;
            _originalConnectionYPosition = _rightConnectionPosition.y;
        }
        else if (_leftConnectionTransform == null && _rightConnectionTransform != null)
        {
            _leftConnectionPosition = _rightConnectionTransform.position + Vector3.left * _missingTransformConnectionDistance;
            _originalConnectionYPosition = _leftConnectionPosition.y;
        }
    }
    
    void Update()
    {
        if (_leftConnectionTransform != null && _rightConnectionTransform != null)
        {
            _cachedTransform.position = (_leftConnectionTransform.position + _rightConnectionTransform.position) / 2;
            _cachedTransform.right = (_rightConnectionTransform.position - _leftConnectionTransform.position).normalized;
        }
        else if (_leftConnectionTransform != null && _rightConnectionTransform == null)
        {
            _rightConnectionPosition = _leftConnectionTransform.position + Vector3.right * _missingTransformConnectionDistance;
            // Example: if the left node later rises to y=3, the virtual end stays at y=2, so the
            // bar slopes down to the right.
            _rightConnectionPosition.y = _originalConnectionYPosition;
            
            _cachedTransform.position = (_leftConnectionTransform.position + _rightConnectionPosition) / 2;
            _cachedTransform.right = (_rightConnectionPosition - _leftConnectionTransform.position).normalized;
        }
        else if (_leftConnectionTransform == null && _rightConnectionTransform != null)
        {
            _leftConnectionPosition = _rightConnectionTransform.position + Vector3.left * _missingTransformConnectionDistance;
            _leftConnectionPosition.y = _originalConnectionYPosition;
            
            _cachedTransform.position = (_rightConnectionTransform.position + _leftConnectionPosition) / 2;
            // The direction still runs from left to right, matching the other branches.
            _cachedTransform.right = (_rightConnectionTransform.position - _leftConnectionPosition).normalized;
        }
    }
}
