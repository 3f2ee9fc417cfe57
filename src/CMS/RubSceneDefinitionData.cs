/*
 * Maps ids to RubSceneDefinition records from the rub_scene_definition CMS key. These extend
 * AssetBundleDefinition with settings for a rubbing minigame: rub mode, pixel reduction, brush
 * texture, effect and sound names, and swipe opacity.
 */
using System.Collections.Generic;

namespace CMS
{
	public class RubSceneDefinitionData : Dictionary<string, RubSceneDefinition>
	{

	}

	[Rennelor.Tools.CMSKey("rub_scene_definition")]
	public class RubSceneDefinition : AssetBundleDefinition
	{
		public enum RubTypes
		{
			Off,
			On
		}

		[Rennelor.Tools.CMSField("rub_type")]
		public RubTypes RubType;

		[Rennelor.Tools.CMSField("pixel_reduction_factor")]
		public int PixelReductionFactor;

		[Rennelor.Tools.CMSField("paintbrush_texture_name")]
		public string PaintbrushTextureName;

		[Rennelor.Tools.CMSField("rub_spell_follow_finger_fx_name")]
		public string MagicFollowFingerFXName;

		[Rennelor.Tools.CMSField("substance_clean_follow_finger_fx_name")]
		public string SubstanceFollowFingerFXName;

		[Rennelor.Tools.CMSField("substance_blast_fx_name")]
		public string SubstanceBlastFXName;

		/// <summary>
		/// Falls back to the Dry sound type when the data omits it.
		/// </summary>
		[Rennelor.Tools.CMSDefault(RubScene.RubSfxType.Dry)]
		[Rennelor.Tools.CMSField("substance_rub_sound_fx_type")]
		public RubScene.RubSfxType SubstanceRubSoundFXType;

		[Rennelor.Tools.CMSField("swipe_opacity_percentage")]
		public int SwipeOpacityPercentage;

		/// <summary>
		/// Replaces the base placeholder bundle with the one stored under placeholder_rubbing in
		/// the shared CMS data held by MainController.Instance.
		/// </summary>
		protected override string GetPlaceholderUri()
		{
			return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_rubbing"].GetAssetBundleUri();
		}
	}
}
