/*
 * A selectable beast button showing an icon and a localized name. It stores an index given by the
 * caller so a click can be mapped back to its entry.
 */
using Localisation;
using TMPro;
using UnityEngine;

public class BeastUI : MonoBehaviour
{
    [SerializeField]
    private tk2dSprite Icon;
    [SerializeField]
    private TextMeshPro Name;
	
    /// <summary>
    /// An index into the caller's beast entries, which may differ from this button's position in
    /// its own array.
    /// </summary>
    private int _buttonIndex;
    
	public void Init(tk2dSpriteCollectionData beastCollection, string spriteId, string name, int buttonIndex)
    {	    
        Icon.SetSprite(beastCollection, spriteId);
        Localiser.ReassignMeshMaterial(Name);
        // Spacing is changed only for these charsets; any other charset keeps the spacing already
        // on the text.
        if (Localiser._charset == CMS.Charset.CHT || Localiser._charset == CMS.Charset.CHS || Localiser._charset == CMS.Charset.RUS)
        {
           Name.lineSpacing = 7.5f;
        }
         if (Localiser._charset == CMS.Charset.JPN)
         {
            Name.lineSpacing = 5f;
         }
        Name.text = name;
		_buttonIndex = buttonIndex;
    }
    
	public int GetButtonIndex()
	{
		return _buttonIndex;
	}
}
