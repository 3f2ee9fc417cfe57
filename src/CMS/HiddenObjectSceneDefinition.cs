/*
 * Describes a hidden object scene as a downloadable asset bundle entry: its location, thumbnails,
 * drop rates, item sprites and markup, displayed items and find count, clue sprites, a per-star
 * progression list and music. Each progression step carries its own item set, time limit, find
 * count and points to unlock a star. A step exposes that threshold scaled by the global hidden
 * object score percentage from the scene settings unless the step opts out.
 */
using System;
using Rennelor;
using UnityEngine;

using Newtonsoft.Json.Linq;
using Rennelor.Tools;
using CMS;
using System.Collections.Generic;

namespace CMS
{
    #region HiddenObjectSceneDefinition

    public class HiddenObjectSceneDefinitionsData : Dictionary<string, HiddenObjectSceneDefinition>
    {
        
    }

    [CMSKey("hidden_object_scene_definitions")]
    public class HiddenObjectSceneDefinition : AssetBundleDefinition
    {
        [CMSReference]
        [CMSField("location")]
        public Location Location { get; private set; }

        /// <summary>
        /// Defaults to one million when the entry omits it.
        /// </summary>
        [CMSField("top_score")]
        [CMSDefault(1000000)]
        public int TopScore { get; private set; }

        [CMSField("thumbnail_sprite_id")]
        public string ThumbnailSpriteId { get; private set; }

        [CMSField("thumbnail_locked_sprite_id")]
        public string ThumbnailLockedSpriteId { get; private set; }
        
        [CMSReference]
        [CMSField("droprate_definition")]
        public DroprateDefinition DroprateDefinition { get; private set; }

        [CMSField("items_sprite_collection")]
        public string ItemsSpriteCollection { get; private set; }

        [CMSField("items_markup")]
        public string ItemsMarkup { get; private set; }

        /// <summary>
        /// The scene's base item set. Progression steps carry their own sets, which the utils pick
        /// by stars earned.
        /// </summary>
        [CMSField("items")]
        [CMSReference]
        public HiddenObjectSceneItems ItemsToDisplay { get; private set; }

        [CMSField("items_to_find")]
        public int AmountOfItemsToFind { get; private set; }

        /// <summary>
        /// Clue sprites, searched after the displayed items when a sprite id is mapped to a display
        /// name.
        /// </summary>
        [CMSField("clue_group")]
        public HiddenObjectSceneClue[] Clues { get; private set; }

        /// <summary>
        /// Indexed by stars already earned. The utils pick step N for a player with N whole stars
        /// and reuse the last step once stars run past the end.
        /// </summary>
        [CMSField("progression")]
        public ProgressionDefinition[] Progression { get; private set; }

        [CMSField("music")]
        [CMSDefault(MusicPlayer.MusicType.HOGMinigameNeutral)]
        public MusicPlayer.MusicType Music { get; private set; }

        protected override string GetPlaceholderUri()
        {
            return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_hos"].GetAssetBundleUri();
        }

        // --- ICMSDataVerification --- //

        public override void ValidateData()
        {
            //do nothing
        }
    }

    #endregion

    #region HiddenObjectSceneClue

    public class HiddenObjectSceneClue : CMSDataCollection
    {
        // sprite name of the clue to be scene in the hidden object scene
        [CMSField("sprite_id")]
        public string SpriteId { get; private set; }

        // the actual clue to be displayed in the clue screen
        [CMSDefault(null)]
        [CMSReference]
        [CMSField("clue_id")]
        public Clue Clue { get; private set; }
    }

    #endregion

    public class ProgressionDefinition : CMSDataCollection
    {
        [CMSField("points_to_unlock_star")]
        public int PointsToUnlockStars { get; private set; }

        [CMSField("items")]
        [CMSReference]
        public HiddenObjectSceneItems ItemsToDisplay { get; private set; }

        [CMSField("time_limit")]
        public int TimeLimit { get; private set; }

        [CMSField("items_to_find")]
        public int AmountOfItemsToFind { get; private set; }

        /// <summary>
        /// When true, the raw threshold is returned unscaled.
        /// </summary>
        [CMSField("ignore_global_modifier")]
        [CMSDefault(false)]
        public bool IgnoreGlobalModifier { get; private set; }

        /// <summary>
        /// Scales the threshold by the global percentage and truncates, e.g. 2000 points at 75
        /// gives 1500, and 999 at 50 gives 499.
        /// </summary>
        public int ModifiedPointsToUnlockStars
        {
            get
            {
                MainController main = MainController.Instance;
                if (main.CMSData != null)
                {
                    if (!IgnoreGlobalModifier)
                    {
                        HiddenObjectSceneSettings sceneSettings = main.CMSData.HiddenObjectSceneSettings;
                        float percentageAsDecimalModifier = sceneSettings.HiddenObjectScoreModifierPercentage * 0.01f;
                        return (int)(PointsToUnlockStars * percentageAsDecimalModifier);
                    }
                    return PointsToUnlockStars;
                }
                // Reached when CMS data has not been loaded, so reading this before the CMS load
                // throws instead of returning the raw value.
                throw new Exception("CMS not loaded, can't determine modifiers.");
            }
        }
    }
}
