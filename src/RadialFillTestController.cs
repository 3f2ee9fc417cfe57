/*
 * Sets every assigned RadialFill's FillRatio from 0 up toward 1 over each three-second cycle, then
 * snaps it back to 0.
 */
using UnityEngine;

public class RadialFillTestController : MonoBehaviour 
{
    [SerializeField]
    Unicorn.UI.RadialFill[] _radialFills;

	void Update () 
    {
        var seconds = Time.timeSinceLevelLoad;
        seconds = (seconds % 3f)/3f;

        for(int i = 0; i < _radialFills.Length; i++)
        {
            _radialFills[i].FillRatio = seconds;
        }
	}
}
