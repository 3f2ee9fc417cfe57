/*
 * Animates a button glow: the object spins 45 degrees per second about z every frame, while a
 * looping ping-pong tween fades the glow's alpha between 0.2 and 0.5 over 2 seconds.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;

public class FakeButtonGlowAnimation : MonoBehaviour
{
    [SerializeField] private tk2dSprite Glow;

    private LTDescr tween;
    private Vector3 degreesPerSecond = new Vector3(0.0f, 0.0f, -45.0f);
    private float minAlpha = 0.2f;
    private float maxAlpha = 0.5f;
    private float fadeTime = 2f;

    void Start()
    {
        Glow.color = Glow.color.WithA(minAlpha);
        FadeGlow();
    }

    void Update()
    {
        transform.Rotate(Time.deltaTime * degreesPerSecond);
    }
       
    void FadeGlow()
    {
        tween = LeanTween.value(gameObject, minAlpha, maxAlpha, fadeTime).setOnUpdate((float valueFadeIn) =>
        {
            Glow.color = Glow.color.WithA(valueFadeIn);
        });
        tween.setLoopPingPong();
    }
}
