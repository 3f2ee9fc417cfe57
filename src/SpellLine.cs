/*
 * Drives the spell line's material. The "_Cutoff" float sets how much of the line shows, and
 * "_TintColor" sets its colour. The cast controller pushes reveal fractions and toggles
 * retraction. While retracting, Update shrinks the cutoff and blends the tint toward the
 * retracting red. The completion sequence stops Update and pulses toward the complete colour.
 */
using UnityEngine;

public class SpellLine : MonoBehaviour
{
    /// <summary>
    /// Cutoff removed per second while retracting, so a full line at 1 empties in 0.5 s.
    /// </summary>
    float _spellRetractSpeed = 2f;
    
    Color _castingColor = Color.white;
    Color _retractingColor = new Color(1f, 0f, 0f, 0.6f);
    Color _completeColor = new Color(0.5f, 1f, 1f, 0.5f);
    
    /// <summary>
    /// The blend rises 4 per second, so the tint reaches the full retracting colour in 0.25 s.
    /// </summary>
    float _colorChangeSpeed = 4f;
    float _colorBlendFraction;

    Renderer _spellLineRenderer;
    
    bool _isRetracting;
    bool _isComplete;

    void Awake ( )
    {
        _spellLineRenderer = GetComponent<Renderer>();
    }

    public void SetSpellCompleteFraction(float spellCompleteFraction)
    {
        _spellLineRenderer.material.SetFloat("_Cutoff", spellCompleteFraction);
    }

    public void SetIsRetracting(bool isRetracting)
    {
        if (_isRetracting != isRetracting)
        {
            _isRetracting = isRetracting;
        }
    }

    public void PlayCompleteSequence()
    {
        SetSpellCompleteFraction(1f);
                
        _isComplete = true;
        // Tweens from the casting colour to the complete colour and back, 0.2 s each way, for one
        // ping-pong.
        LeanTween.value(gameObject, _castingColor, _completeColor, 0.2f).setLoopPingPong(1)
            .setOnUpdate((Color color) => { _spellLineRenderer.material.SetColor("_TintColor", color); });
    }

    void Update()
    {
        // Once complete, Update leaves the material alone so the completion tween alone controls
        // the tint.
        if (_isComplete) return;

        if (_isRetracting)
        {
            float currentSpellCompleteFraction = _spellLineRenderer.material.GetFloat("_Cutoff");
            _spellLineRenderer.material.SetFloat("_Cutoff", currentSpellCompleteFraction - _spellRetractSpeed * Time.deltaTime);
            _colorBlendFraction += _colorChangeSpeed * Time.deltaTime;

        }
        else
        {
            // Leaving retraction snaps the tint straight back to the casting colour.
            _colorBlendFraction = 0f;
        }
        
        _colorBlendFraction = Mathf.Clamp01(_colorBlendFraction);
        _spellLineRenderer.material.SetColor("_TintColor", Color.Lerp(_castingColor, _retractingColor, _colorBlendFraction));
    }

    public float GetSpellFraction()
    {
        return _spellLineRenderer.material.GetFloat("_Cutoff");
    }
}
