/*
 * Component carrying per-layer settings for the UI template build process: layer name, dicing into
 * tiles, material, source sprite, flips and an import style. Awake logs an error, since the
 * component is not meant to be active in a game scene.
 */
using UnityEngine;

namespace Rennelor.Tools.ContentPipeline
{

	public class MT_UITemplateMarkup : MonoBehaviour {
		public enum ImportStyle
		{
			UpdateAll,
			PositonOnly,
			HACK_IgnoreUpdates,
			KeepDepth,
			IgnorePosition,
		}

		public string LayerName;
		public bool IgnoreAlignmentChanges;
		public bool Dice;
		public int DiceUnitX = 64;
		public int DiceUnitY = 64;
		public Material CustomMaterial;
		
		public tk2dBaseSprite SourceSprite;

		public bool HFlip;
		public bool VFlip;

		public ImportStyle Import;
		
		void Awake()
		{
			Debug.LogError("Looks like you are using a UI Template in your game scene! This template conponent is part of the UI build process. Please see : Content Pipeline.");
		}
	}

}
