using System;
using System.Collections.Generic;
using System.Linq;

using Rennelor;
using UnityEngine;
using Newtonsoft.Json;
using Rennelor.Tools;
using CMS;

namespace CMS
{
    #region HiddenObjectSceneBonusDefinition

    public class HiddenObjectSceneBonusDefinitionData : Dictionary<string, HiddenObjectSceneBonusDefinition>
    {

    }

    /// <summary>
    /// A bonus play mode built on an existing hidden object scene. It has its own top score and
    /// star boundaries.
    /// </summary>
    [CMSKey("hos_bonus_definitions")]
    public class HiddenObjectSceneBonusDefinition : CMSDataGroup
    {
        public enum BonusSceneMode
        {
            Time,
            SlidePuzzle,
            Mirror,
            SpotTheDifference
        }

        // override the bonus title
        [CMSField("location_name_override")]
        public string LocationNameOverride { get; private set; }

        // the droprate definition to use with this scene. uses the same one that the source scene uses, except for SpotTheDifference, which uses its own droprate
        [CMSField("droprate_definition")]
        [CMSReference]        
        public DroprateDefinition DroprateDefinition { get; private set; }

        // the hidden object scene that this bonus scene is based from
        [CMSReference]
        [CMSField("scene_definition")]
        public HiddenObjectSceneDefinition SceneDefinition { get; private set; }

        // the top score for this scene - this is a new, independent stat for the bonus scene. not the same as counting up every top spote from the individual scenes in the pool
        [CMSField("top_score")]
        public int TopScore { get; private set; }

        // the mode of this bonus scene
        [CMSField("bonus_type")]
        public BonusSceneMode BonusType { get; private set; }

        // the score boundaries for this scene - like regular HOS scenes, this is also a stand-alone property and not based from the individual scene data
        [CMSField("score_boundaries")]
        public int[] ScoreBoundaries { get; private set; }

        /// <summary>
        /// Only set for SpotTheDifference bonuses; it is null otherwise.
        /// </summary>
        [CMSField("spot_the_difference_definition")]
        [CMSReference]
		[CMSDefault(null)]
		public SpotTheDifferenceDefinition SpotTheDifferenceDefinition { get; private set; }

        // --- COMPUTED PROPERTIES --- //

        public int[] ModifiedScoreBoundaries
        {
            // A new array is built on every access, so callers can change it freely. Each boundary
            // is scaled by the setting for this mode.
            get
            {
                int[] modifiedBoundaries = new int[ScoreBoundaries.Length];
                for (int i = 0; i < ScoreBoundaries.Length; ++i)
                {
                    modifiedBoundaries[i] = ModifyScoreBoundary(ScoreBoundaries[i]);
                }
                return modifiedBoundaries;
            }
        }

        // --- METHODS --- //

        private int ModifyScoreBoundary(int scoreBoundary)
        {
            float hosModifierPercentage;
            HiddenObjectSceneSettings sceneSettings = MainController.Instance.CMSData.HiddenObjectSceneSettings;

            // SlidePuzzle has no score modifier setting, so scaling its boundaries throws.
            switch (BonusType)
            {
                case BonusSceneMode.Time:
                    hosModifierPercentage = sceneSettings.TimedModeScoreModifierPercentage;
                    break;
                case BonusSceneMode.Mirror:
                    hosModifierPercentage = sceneSettings.MirrorModeScoreModifierPercentage;
                    break;
                case BonusSceneMode.SpotTheDifference:
                    hosModifierPercentage = sceneSettings.SpotTheDifferenceScoreModifierPercentage;
                    break;
                default:
                    throw new Exception("Unhandled type!: " + BonusType);
            }

            // The setting is a percentage. A boundary of 1000 at 75 gives 1000 * 0.75 = 750, and
            // the cast truncates toward zero.
            float percentageAsDecimalModifier = hosModifierPercentage * 0.01f;
            return (int)(scoreBoundary * percentageAsDecimalModifier);
        }
    }

    #endregion
}
