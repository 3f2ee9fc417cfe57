/*
 * Fades the text's alpha up and down on a sine wave once every WaveSeconds, keeping its RGB
 * unchanged.
 */
using UnityEngine;
using TMPro;
using Rennelor.Tools.Extensions;

public class DissolveTextTestController : MonoBehaviour 
{
    [SerializeField]
    TextMeshPro DissolveText;

    [SerializeField]
    float WaveSeconds;

	void Awake ()
    {
	    
	}
	
	void Update ()
    {
        var bounceTime = Time.timeSinceLevelLoad;
        bounceTime = (bounceTime % WaveSeconds)/WaveSeconds;
        var val = Mathf.Sin(bounceTime * Mathf.PI * 2);
        
        // Maps the sine from -1..1 to 0..1. For example, a quarter of the way into the wave, sin
        // is 1, so alpha is 1; at three quarters it is 0.
        float alpha = (1.0f + val) * 0.5f;
        DissolveText.color = DissolveText.color.WithA(alpha); 
	}
}
