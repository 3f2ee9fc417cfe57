/*
 * Wires a spell object's two sibling components together: it loads the spell's template shape from
 * its resource id, then gives the cast controller the resulting spline points, display name and
 * completion callback.
 */
using System;
using CMS;
using UnityEngine;

public class Spell : MonoBehaviour 
{
    [SerializeField] 
    GameObject Background;
    
    SpellTemplate _spellTemplate;
    SpellCastController _spellCastController;

    public void Init(Action onSpellComplete, CMS.Spell spellDefinition)
    {
        _spellTemplate = GetComponent < SpellTemplate > ( ) ;
        _spellTemplate.Init(spellDefinition.ResourceId);
        _spellCastController = GetComponent < SpellCastController > ( ) ;
        // Must follow the template's Init, because that call fills the spline positions read here.
        _spellCastController.Init(_spellTemplate.GetSplinePositions(), spellDefinition.DisplayName, onSpellComplete);
    }
}
