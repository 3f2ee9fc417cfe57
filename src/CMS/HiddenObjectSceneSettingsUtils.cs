/*
 * Reads hidden object scene settings to give the multiplier cooldown for a level, the scaled score
 * for a scene's first star, and the time bonus for a finding pace.
 */
using System.Linq;
using UnityEngine;
using Rennelor;
using CMS;


namespace CMS
{
    public class HiddenObjectSceneSettingsUtils
    {
        /// <summary>
        /// Levels 1 to 5 map to the 2x to 6x cooldowns. Past level 5 the 6x cooldown shrinks by the
        /// falloff fraction per level, e.g. a 6x cooldown of 2 with falloff 0.25 at level 7 gives 2
        /// × 0.75² = 1.125.
        /// </summary>
        public static float GetCooldownAtLevel(HiddenObjectSceneSettings hosSettings, int level)
        {
            bool capped = SessionState.Instance.GameOptions.HiddenObjectSceneGameOptions.IsMultiplierCapped;

            float cooldown = 0f;
            switch (level)
            {
                case 0:
                    cooldown = 0f;
                    break;
                case 1:
                    cooldown = hosSettings.MultiplierCooldown2X;
                    break;
                case 2:
                    cooldown = hosSettings.MultiplierCooldown3X;
                    break;
                case 3:
                    cooldown = hosSettings.MultiplierCooldown4X;
                    break;
                case 4:
                    cooldown = hosSettings.MultiplierCooldown5X;
                    break;
                case 5:
                    cooldown = hosSettings.MultiplierCooldown6X;
                    break;
                default:
                    var overloadFactor = 1.0f - hosSettings.MultiplierOverloadFalloffFraction;
                    cooldown = Mathf.Pow(overloadFactor, level - 5)*hosSettings.MultiplierCooldown6X;
                    break;
            }

            return cooldown;
        }

        public static int GetScoreNeededForOneStar(HiddenObjectSceneDefinition hiddenObjectSceneDefinition)
        {
            // Uses the first progression step's scaled threshold, so it throws if the list is
            // empty or the CMS data is not loaded.
            return hiddenObjectSceneDefinition.Progression[0].ModifiedPointsToUnlockStars;
        }

        public static int GetTimeBonus(HiddenObjectSceneSettings hosSettings, float secondsPerItem)
        {
            // The pace is floored at 0.2 seconds, which caps the fast-path bonus at five times the
            // multiplier.
            if (secondsPerItem < 0.2f)
            {
                secondsPerItem = 0.2f;
            }

            var sortedTimeBonusIntervals = hosSettings.TimeBonusIntervals.OrderBy(interval => interval.SecondsPerItem).ToArray();

            // Under one second per item the bonus scales inversely with pace, e.g. multiplier 10
            // at 0.5 seconds gives 20. Otherwise the first ascending bracket whose limit exceeds
            // the pace wins, and slower paces fall to the default.
            if (secondsPerItem < 1f)
            {
                return (int)(hosSettings.ItemsPerSecondMultiplier / secondsPerItem);
            }
            else
            {
                for (int i = 0; i < sortedTimeBonusIntervals.Length; ++i)
                {
                    var timeBonus = sortedTimeBonusIntervals[i];

                    if (secondsPerItem < timeBonus.SecondsPerItem)
                    {
                        return timeBonus.Bonus;
                    }
                }   
            }
        

            return hosSettings.DefaultTimeBonus;
        }
    }
}
