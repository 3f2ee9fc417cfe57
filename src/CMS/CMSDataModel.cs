/*
 * Declares the data shapes for upgrades and for a user's starting values, with each class and
 * field tagged by a CMS key string. An upgrade carries display text, two sprite ids, an integer
 * cost and a nested settings collection. That collection holds an upgrade type beside optional
 * skill and potion references. UserInitialSettings exposes six integer starting amounts whose
 * setters are private, so code outside the class can only read them.
 */
using CMS;
using Rennelor.Tools;
using UnityEngine;
using System.Collections.Generic;

#region CMS Data Model
namespace CMS
{
    #region Data model Upgrades

    /// <summary>
    /// Adds no members of its own; it is a string-keyed dictionary of upgrade definitions.
    /// </summary>
    public class UpgradeDefinitionsData : Dictionary<string, UpgradeDefinition>
    {
    }

    [CMSKey("upgrade_definitions")]
    public class UpgradeDefinition : CMSDataGroup
    {
        #region Types

        /// <summary>
        /// Each member has an explicit number, so adding or reordering members leaves the integer
        /// values of existing members unchanged.
        /// </summary>
        public enum Types
        {
            skill = 0,
            potion_recipe = 1,
            customisation_item = 2,
        };

        #endregion Types

        [CMSField("name")]
        public string Name;

        [CMSField("description")]
        public string Description;

        [CMSField("purchased_sprite_id")]
        public string PurchasedSpriteID;

        [CMSField("not_yet_purchased_sprite_id")]
        public string NotYetPurchasedSpriteID;

        [CMSField("cost")]
        public int Cost;

        [CMSField("upgrade_type_settings")]
        public UpgradeTypeSettings TypeSettings;

    } //End of UpgradeDefinition

    public class UpgradeTypeSettings : CMSDataCollection
    {
        [CMSField("upgrade_type")]
        public UpgradeDefinition.Types Type;

        /// <summary>
        /// This reference and PotionToUnlock both default to null, so one that does not match Type
        /// may be null.
        /// </summary>
        [CMSField("skill_upgrade")]
        [CMSReference]
        [CMSDefault(null)]
        public Skill Skill;

        [CMSField("recipe_to_unlock")]
        [CMSReference]
        [CMSDefault(null)]
        public Potion PotionToUnlock;

    } //End of UpgradeTypeSettings

    #endregion Data model Upgrades

    #region Data model User Inital Settings

    [CMSKey("user_initial_settings")]
    public class UserInitialSettings : CMSDataGroup
    {
        [CMSField("hard_currency")]
        public int HardCurrency
        {
            get;
            private set;
        }

        [CMSField("soft_currency")]
        public int SoftCurrency
        {
            get;
            private set;
        }

        [CMSField("energy")]
        public int Energy
        {
            get;
            private set;
        }

        [CMSField("experience")]
        public int Experience
        {
            get;
            private set;
        }

        [CMSField("potions")]
        public int Potions
        {
            get;
            private set;
        }

        [CMSField("potion_ingredients")]
        public int PotionIngredients
        {
            get;
            private set;
        }
    }

    #endregion Data model User Inital Settings
}
#endregion CMS Data Model
