/*
 * One identifier widget, showing an icon from a shared sprite collection and a localized name.
 */
using Localisation;
using UnityEngine;
using TMPro;

public class IdentifierUI : MonoBehaviour
{
    [SerializeField]
    private tk2dSprite Icon;
    [SerializeField]
    private TextMeshPro Name;
    
    private void Awake()
    {
        // Moves the icon one unit toward negative z from its prefab position, once for each
        // instance, clones included.
        Icon.transform.localPosition += Vector3.back;
    }
    
    public void Init(tk2dSpriteCollectionData identifierSpriteCollectionData, string spriteId, string name)
    {
		// If the sprite id is not in the collection, the icon is hidden but the name is still
		// shown.
		if (identifierSpriteCollectionData.GetSpriteDefinition(spriteId) == null)
		{
			Icon.gameObject.SetActive(false);
		}
		else
		{
			Icon.gameObject.SetActive(true);
			Icon.SetSprite(identifierSpriteCollectionData,spriteId);
		}
		Localiser.ReassignMeshMaterial(Name);
		Name.text = name;
    }
}
