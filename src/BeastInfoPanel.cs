/*
 * Adds a localized heading and per-attribute labels to the generic beast card. Init runs the base
 * setup, keeps the sprite collections keyed by beast id, and hides every identifier widget.
 * SetBeast then looks up the beast's collection, fills the name, image, stamps, heading and
 * labels, and shows or hides the identifier header and background.
 */
using System;
using Localisation;
using TMPro;
using UnityEngine;
using System.Collections.Generic;

using CaseDefinition = CMS.Case;
using Identifier = CMS.Identifier;
using BeastDefinition = CMS.Beast;
using BeastAttribute = CMS.BeastAttribute;

public class BeastInfoPanel : BeastInfoGenericPanel
{
    [SerializeField]
    private TextMeshPro BeastAttributesName;
    [SerializeField]
    private TextMeshPro[] BeastAttributeLabels;
    [SerializeField]
    private GameObject IdentifierHeader;
    [SerializeField]
    private GameObject IdentifierBG;

    private Dictionary<string, tk2dSpriteCollectionData> _beastCollections;
    
	public void Init(CaseDefinition caseDef, Dictionary<string, tk2dSpriteCollectionData> beastCollections,
                tk2dSpriteCollectionData identifierSpriteCollectionData,  Action matchCallback, Action goBackCallback)
	{
		InitBase(caseDef, identifierSpriteCollectionData, matchCallback, goBackCallback);
        _beastCollections = beastCollections;
        
        // The loop hides the template in slot 0 as well as all the clones.
        for (int i = 0; i < _identifierUIArray.Length; ++i)
        {
            _identifierUIArray[i].gameObject.SetActive(false);
        }
    }
    
    public void SetBeast(BeastDefinition beast, Identifier[] identifiers, bool showIdentifierWindow = true)
    {
        // Init must run first. A beast id missing from the dictionary passed to Init makes this
        // lookup throw.
        SetBeastBase(beast, _beastCollections[beast.Id]);    
            
        Localiser.ReassignMeshMaterial(BeastAttributesName);
	    BeastAttributesName.text = Localiser.Localise("beast_info_identifiers_title", new []{beast.Name.ToUpper()});
	    
	    // With 4 labels and 2 attributes, labels 0 and 1 get names and labels 2 and 3 are emptied.
	    // Attributes beyond the label count are not shown.
	    for (int i = 0; i < BeastAttributeLabels.Length; ++i)
	    {
	        if (i < beast.Attributes.Length)
	        {
                Localiser.ReassignMeshMaterial(BeastAttributeLabels[i]);
                BeastAttributeLabels[i].text = beast.Attributes[i].Name;
	        }
	        else
	        {
	            BeastAttributeLabels[i].text = string.Empty;
	        }
	    }

        IdentifierHeader.SetActive(showIdentifierWindow);
        IdentifierBG.SetActive(showIdentifierWindow);
    }
}
