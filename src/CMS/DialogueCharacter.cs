using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// Lookup of dialogue characters by id.
	/// </summary>
	public class DialogueCharactersData : Dictionary<string,DialogueCharacter>
	{	
	}
	
	[CMSKey("dialogue_characters")]
	public class DialogueCharacter : AssetBundleDefinition
	{
		/// <summary>
		/// Gets the name for this character.
		/// </summary>
		/// <value>The name.</value>
		[CMSField("name")]
		public string Name { get; private set; }
		
		/// <summary>
		/// Gets the portrait ids for this character. The order defines the emotional states he/she can assume, from left to right.
		/// </summary>
		/// <value>The portrait ids.</value>
		[CMSField("portrait_ids")]
		public string[] PortraitIds { get; private set; }

		/// <summary>
		/// This sprite id defines the small sprite representing this character in inactive dialogue positions
		/// </summary>
		/// <value>The sprite identifier inactive.</value>
		[CMSField("sprite_id_inactive")]
		public string SpriteIdInactive { get; private set; }


		/// <summary>
		/// Gets you the placeholder uri for a dialogue character asset bundle
		/// </summary>
		/// <returns>The uri string.</returns>
		protected override string GetPlaceholderUri()
		{
			// Throws KeyNotFoundException if "placeholder_character" is missing from the
			// placeholder bundle data.
			return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_character"].GetAssetBundleUri();
		}
	}
}
