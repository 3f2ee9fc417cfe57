/*
 * Dims this object's sprites, texts and renderers to minAlpha over 0.3 seconds while its UI item
 * is held, and restores full alpha on release. Each tween starts from the current alpha, so an
 * interrupted fade carries on smoothly.
 */
using UnityEngine;

[RequireComponent(typeof(AlphaFader))]
public class FadeOnClick : MonoBehaviour
{
    [SerializeField] private tk2dUIItem UIItem;

    private AlphaFader _alphaFader;

    public float minAlpha = 0.8f;

    private void Awake()
    {
        _alphaFader = GetComponent<AlphaFader>();
        _alphaFader.Add(this.gameObject);

        _alphaFader.Alpha = 1;

        UIItem.OnDown += () =>
        {
            LeanTween.value(gameObject, _alphaFader.Alpha, minAlpha, 0.3f).setOnUpdate((value) => { _alphaFader.Alpha = value; });
        };

        UIItem.OnUp += () =>
        {
            LeanTween.value(gameObject, _alphaFader.Alpha, 1f, 0.3f).setOnUpdate((value) => { _alphaFader.Alpha = value; });
        };
    }
}
