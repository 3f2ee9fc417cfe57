using UnityEngine;

/// <summary>
/// Singleton giving access to the camera that draws the interface.
/// </summary>
[RequireComponent (typeof(Camera))]
public class GUICamera : Rennelor.MonoBehaviourSingleton<GUICamera>
{
    private Camera _camera;

    protected override void Awake()
    {
        base.Awake();
        _camera = GetComponent<Camera>();
        GetComponent<tk2dCamera>().forceResolutionInEditor = false;
    }

    /// <summary>
    /// Refetches the Camera component when the cached reference reads as null.
    /// </summary>
    public Camera GetCamera()
    {
        // might be null if the camera is maintained across scenes and no longer active
        if (_camera == null)
        {
            _camera = GetComponent<Camera>();
        }

        return _camera;
    }
}
