/*
 * Drop-rate tables read from the CMS, plus a helper that picks a potion ingredient by weighted
 * random choice. The helper keeps only entries whose ingredient the user already knows, sums their
 * percentages, then walks a running total until it reaches a random draw in that range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Extensions;
using Unicorn;

namespace CMS
{
	public class DroprateDefinitionData : Dictionary<string, DroprateDefinition>
	{
	}

	[CMSKey("droprate_definition")]
	public class DroprateDefinition : CMSDataGroup
	{
		[CMSField("base_potion_drop_rate")]
		public float BasePotionDropRate { get; private set; }

		[CMSField("potion_drop_rates")]
		public PotionDropProbability[] PotionDropProbabilities { get; private set; }

		[CMSField("base_soft_currency_drop_rate")]
		public float BaseSoftCurrencyDropRate { get; private set; }

		[CMSField("soft_currency_rewards")]
		public RewardQuantityProbability[] CurrencyRewardProbabilities { get; private set; }

		[CMSField("base_xp_drop_rate")]
		public float BaseXpDropRate { get; private set; }

		[CMSField("xp_rewards")]
		public RewardQuantityProbability[] XpRewardProbabilities { get; private set; }
	}

	public class RewardQuantityProbability : CMSDataCollection
	{
		[CMSField("probability_percentage")]
		public float ProbabilityPercentage { get; private set; }

		[CMSField("quantity")]
		public int Quantity { get; private set; }
	}


	public class PotionDropProbability : CMSDataCollection
	{
		[CMSField("probability_percentage")]
		public float ProbabilityPercentage { get; private set; }

		[CMSField("potion")]
		[CMSReference]
		public PotionIngredient PotionIngredient { get; private set; }
	}

	public class DroprateDefinitionUtils
	{
		public static PotionIngredient GetPotionIngredientFromDroprateDefinition(DroprateDefinition droprateDefinition, User user)
		{
			PotionIngredient[] knownIngredients = user.BuildKnownPotionIngredients();
			if(!knownIngredients.IsNullOrEmpty())
			{
				// create the sums of all the ingredients that the user has unlocked

				List<PotionDropProbability> potionDropProbabilities = new List<PotionDropProbability>();
				// The total covers known ingredients only, so weights need not add up to 100; for
				// example, known entries of 20 and 30 give a draw range of 0 to 50.
				float totalPercentage = 0f;
				for(int i = 0; i < droprateDefinition.PotionDropProbabilities.Length; i++)
				{
					if(knownIngredients.Contains(droprateDefinition.PotionDropProbabilities[i].PotionIngredient))
					{
						potionDropProbabilities.Add(droprateDefinition.PotionDropProbabilities[i]);
						totalPercentage += droprateDefinition.PotionDropProbabilities[i].ProbabilityPercentage;
					}
				}

				// select the ingredient:
				float randomNumber = UnityEngine.Random.Range(0f, totalPercentage);
				float sum = 0f;
				for(int i = 0; i < potionDropProbabilities.Count; i++)
				{
					sum += potionDropProbabilities[i].ProbabilityPercentage;
					// With weights 20 and 30 and a draw of 35, the running sum is 20 (too small),
					// then 50, so the second ingredient is returned; because of the >= test, a
					// draw landing exactly on a boundary picks the earlier entry.
					if(sum >= randomNumber)
					{
						return potionDropProbabilities[i].PotionIngredient;
					}
				}
			}

			// Reached when the user knows no ingredients, or when none of the known ingredients
			// appears in this definition's table.
			return null;
		}
	}
}
