using System;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// This is attached to the paperModel that sits on the evidence board before being pinned. Fades the paper out.
/// </summary>
public class PaperFade : MonoBehaviour
{
    [SerializeField] ConfidentialUI ConfidentialUI;

    private SpriteRenderer _spriteRenderer;
    
	private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public void FadeOutPaper(float fadeTime)
    {
	    // Tweens alpha from 1 down to 0 over fadeTime seconds, driving paper and stamp together on
	    // every update.
	    LeanTween.value(gameObject, 1, 0, fadeTime).setOnUpdate((value) =>
	    {
		    SetPaperAlpha(value);
	    });
    }

    public void SetPaperAlpha(float alpha)
    {
        // Only alpha changes; the existing tint is kept.
        _spriteRenderer.color = new Color(_spriteRenderer.color.r, _spriteRenderer.color.g, _spriteRenderer.color.b, alpha);
        ConfidentialUI.SetStampAlpha(alpha);
    }
}
