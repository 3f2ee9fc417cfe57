/*
 * Measures frame rate by counting Update calls and, once more than UpdateInterval real seconds
 * have passed, dividing that count by the elapsed time. CurrentFPS holds the last result and is
 * zero before the first window closes.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class FPSCounter : MonoBehaviour
{
    [SerializeField]
    private float UpdateInterval = 0.5f;

    private float _lastInterval;
    private int _frames;
    private float _fps;

    public float CurrentFPS { get { return _fps; } }

    void Start()
    {
        _lastInterval = Time.realtimeSinceStartup;
        _frames = 0;
    }

    void Update()
    {
        ++_frames;
        float timeNow = Time.realtimeSinceStartup;
        if (timeNow > _lastInterval + UpdateInterval)
        {
            // Example: 31 frames over 0.51 s gives about 60.8.
            _fps = _frames / (timeNow - _lastInterval);
            _frames = 0;
            _lastInterval = timeNow;
        }
    }
}
