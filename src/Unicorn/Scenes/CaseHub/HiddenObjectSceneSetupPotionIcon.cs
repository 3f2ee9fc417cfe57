/*
 * Holds a potion's small icon: Init loads the sprite named by its SpriteID plus "_icon" and starts
 * hidden until SetVisible(true) is called.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;
using Localisation;
using CMS;

namespace Unicorn.Scenes.CaseHub
{
	class HiddenObjectSceneSetupPotionIcon : MonoBehaviour
	{
		[SerializeField]
		tk2dBaseSprite IconSprite;

		public Potion PotionDef { get; private set; }

		public void Init ( Potion potion, tk2dSpriteCollectionData PotionSprites )
		{
			PotionDef = potion;
			IconSprite.SetSprite(PotionSprites, potion.SpriteID + "_icon");
			SetVisible(false);
		}

		public void SetVisible ( bool visible )
		{
			IconSprite.gameObject.SetActive(visible);
		}
	}
}
