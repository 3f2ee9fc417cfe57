/*
 * Extension methods on the profile snapshot that read potion and ingredient counts, treating a
 * null dictionary or a missing id as 0, and that count completed cases in the configured case
 * order.
 */
using Rennelor;
using Unicorn.Gateway.Api.Dto;
using CMS;

namespace Unicorn
{
    public static class SnapshotUtils
    {
        public static int GetNumPotions(this UserProfileAggregateSnapshot snapshot, string potionId)
        {
            if (snapshot.Potions != null && snapshot.Potions.ContainsKey(potionId))
            {
                return snapshot.Potions[potionId];
            }
            return 0;
        }

        public static int GetNumPotionIngredients(this UserProfileAggregateSnapshot snapshot, string potionIngredientId)
        {
            if (snapshot.PotionIngredients != null && snapshot.PotionIngredients.ContainsKey(potionIngredientId))
            {
                return snapshot.PotionIngredients[potionIngredientId];
            }
            return 0;
        }

        /// <summary>
        /// Counts the leading run of cases, in CaseSequence order from the CMS data, whose elements
        /// are all complete. The first incomplete or absent case stops the count, so complete,
        /// complete, incomplete, complete gives 2. A null Cases dictionary gives 0.
        /// </summary>
        public static int CalculateCaseProgression(this UserProfileAggregateSnapshot snapshot)
        {
            int cnt = 0;
            CaseSettings cs = MainController.Instance.CMSData.CaseSettings;
            for (int i = 0; i < cs.CaseSequence.Length; i++)
            {
                Case c = cs.CaseSequence[i];
                if (snapshot.Cases != null && 
                    snapshot.Cases.ContainsKey(c.Id) && 
                    snapshot.Cases[c.Id].AllCaseElementsComplete)
                {
                    cnt++;
                }else{
                    break;
                }
            }

            return cnt;
        }
    }
}
