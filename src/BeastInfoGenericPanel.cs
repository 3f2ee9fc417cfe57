/*
 * Fills a beast card with a localized name, a sprite enlarged from its pixel-perfect size, one
 * classification stamp and a set of identifier widgets cloned from a template at fixed slots.
 * InitBase wires the match and go-back buttons, replacing any handlers from an earlier call, and
 * then rebuilds the identifier widgets. SetBeastBase can then be called again and again to show a
 * different beast on the same card.
 */
using System;
using Localisation;
using TMPro;
using UnityEngine;

using CaseDefinition = CMS.Case;
using Identifier = CMS.Identifier;
using BeastDefinition = CMS.Beast;
using BeastAttribute = CMS.BeastAttribute;

public class BeastInfoGenericPanel : MonoBehaviour
{
    [SerializeField]
	private TextMeshPro BeastName;
    [SerializeField]
    private tk2dSprite BeastImage;
    [SerializeField]
    protected GameObject IdentifierUIPrefab;
    [SerializeField]
    protected Transform[] IdentifierUILocations;
	[SerializeField]
    private GameObject[] ClassificationStamps;
    [SerializeField]
    private tk2dUIItem MatchButton;
    [SerializeField]
    private tk2dUIItem GoBackButton;
    [SerializeField]
    private Transform ArrowsHolder;
    [SerializeField]
    private float ArrowsZAdjust;
    
    protected tk2dSpriteCollectionData _identifierSpriteCollectionData;
    /// <summary>
    /// Slot 0 holds the template's own component and slots 1 onward hold one clone per entry of
    /// IdentifierUILocations.
    /// </summary>
    protected IdentifierUI[] _identifierUIArray;
    /// <summary>
    /// The handlers are kept in fields so the same delegate instances can be unsubscribed when
    /// InitBase runs again; a fresh lambda would not match and could not be removed.
    /// </summary>
    private Action _matchClickHandler;
    private Action _goBackClickHandler;

	       
    public void InitBase(CaseDefinition caseDef, tk2dSpriteCollectionData identifierSpriteCollectionData,
                Action matchCallback, Action goBackCallback)
	{
		if (MatchButton != null)
	    {
		    // Removing the previous handler first leaves exactly one handler per button after
		    // repeated calls. On the first call the field is null, and removing a null delegate
		    // leaves the event unchanged.
		    MatchButton.OnClick -= _matchClickHandler;
		    _matchClickHandler = () =>
		    {
		        // The arrows are hidden before the caller's callback runs.
		        if (ArrowsHolder != null)
		            ArrowsHolder.gameObject.SetActive(false);
                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		        matchCallback();
            };
		    MatchButton.OnClick += _matchClickHandler;
        }
        // Unlike MatchButton, GoBackButton is used without a null check, so it must be assigned.
        GoBackButton.OnClick -= _goBackClickHandler;
        _goBackClickHandler = () =>
        {
            GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
            goBackCallback();
        };
        GoBackButton.OnClick += _goBackClickHandler;
	    _identifierSpriteCollectionData = identifierSpriteCollectionData;
		CreateIdentifierPanels();
        if (ArrowsHolder != null)
        {
            // The local x and y are kept; only the z is meant to change here.
            ArrowsHolder.localPosition = new Vector3(ArrowsHolder.localPosition.x, ArrowsHolder.localPosition.y, ArrowsZAdjust);   
        }
        
	}
    
    private void CreateIdentifierPanels()
    {
        if (_identifierUIArray != null)
        {
            // Starts at 1 because slot 0 is the template itself, which later Instantiate calls
            // still clone from.
            for (int i = 1; i < _identifierUIArray.Length; ++i)
            {
                Destroy(_identifierUIArray[i].gameObject);
            }
        }
        
        // With 3 locations, for example, the array gets 4 entries: the template plus 3 clones.
        _identifierUIArray = new IdentifierUI[IdentifierUILocations.Length + 1];
        _identifierUIArray[0] = IdentifierUIPrefab.GetComponent<IdentifierUI>();
        for (int i = 0; i < IdentifierUILocations.Length; ++i)
        {
            var newIdentifierObj = Instantiate(IdentifierUIPrefab, IdentifierUILocations[i].position, Quaternion.identity) as GameObject;
            // SetParent keeps the world position by default, so each clone stays at its location's
            // position under the template's parent.
            newIdentifierObj.transform.SetParent(_identifierUIArray[0].transform.parent);
            _identifierUIArray[i+1] = newIdentifierObj.GetComponent<IdentifierUI>();
        }
    }
    
    public void SetBeastBase(BeastDefinition beast, tk2dSpriteCollectionData collection)
    {
        Localiser.ReassignMeshMaterial(BeastName);
        BeastName.text = beast.Name;
        BeastImage.Collection = collection;
        // Each beast's collection is expected to contain a sprite named "beast".
        BeastImage.SetSprite(collection, "beast");
        BeastImage.ForceBuild();
        BeastImage.MakePixelPerfect();
        // The extra 20% is applied after the pixel-perfect sizing.
        BeastImage.scale *= 1.2f;
        
        for (int i = 0; i < ClassificationStamps.Length; ++i)
        {
            // Classification is 1-based. Classification 2 lights stamp index 1; 0 or a value past
            // the stamp count leaves every stamp hidden.
            if (i == beast.Classification - 1)
            {
                ClassificationStamps[i].SetActive(true);
            }
            else
            {
                ClassificationStamps[i].SetActive(false);
            }
        }
    }
    
}
