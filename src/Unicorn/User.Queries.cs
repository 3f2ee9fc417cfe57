/*
 * Answers read-only questions about the player by combining the stored snapshot in
 * _persistentSnapshot with CMS definitions fetched from the MainController singleton and values
 * from SettingsProvider. The questions cover analysis timers and skip costs, potions and their
 * ingredients, purchased upgrades and skill multipliers, XP and currency rewards, quest progress
 * per case and tier, profile names, leaderboard ordering and mailbox messages. Most methods treat
 * a missing snapshot map or key as "nothing there" and return null, zero or false rather than
 * throwing. Several methods build on each other, for example HasPotionReceipe feeds the brewing
 * checks and GetQuestState feeds every quest count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Unicorn.Gateway.Api;
using UnityEngine;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Mailbox;

namespace Unicorn
{
	public partial class User
	{
		/// <summary>
		/// Finds the first case in CaseSequence whose CaseFlow holds an element with the same Id
		/// and hands that case to the two-argument overload, so an Id shared by several cases
		/// resolves to the earliest one. Returns null when there is no sequence or no case contains
		/// the element.
		/// </summary>
		public System.Nullable<int> GetAnalysisTimeRemaining(CMS.CaseElement caseElementDef)
		{
			CMS.Case[] caseSequence = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseSettings.CaseSequence;
			if (caseSequence != null)
			{
				foreach (CMS.Case caseDef in caseSequence)
				{
					if (caseDef != null && caseDef.CaseFlow != null)
					{
					    foreach (CMS.CaseElement element in caseDef.CaseFlow)
					    {
					        if (element != null && element.Id == caseElementDef.Id)
	                        {
	                            return GetAnalysisTimeRemaining(caseDef, caseElementDef);
	                        }
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Yields seconds of analysis left: null when there is no stored record or the analysis has
		/// completed, 0 when it can start but has not, otherwise the configured duration minus the
		/// elapsed time, rounded up.
		/// </summary>
		public int? GetAnalysisTimeRemaining(CMS.Case caseDef, CMS.CaseElement caseElementDef)
		{
			Gateway.Api.Dto.CaseElement caseElement = GetCaseElement(caseDef, caseElementDef);
			if (caseElement == null || caseElement.State == CaseElementState.IdleCompleted)
			{
				return null;
			}

			if (caseElement.State == CaseElementState.IdleCanStart)
			{
				return 0;
			}

			System.TimeSpan currentSpan = System.DateTime.UtcNow - (DateTime)caseElement.TimeStarted;

			// Minutes become seconds before subtracting, e.g. 5 minutes started 90.4 s ago gives
			// 300 - 90.4 = 209.6, rounded up to 210. There is no clamp, so the value goes negative
			// once the duration has passed.
			return Mathf.CeilToInt(60f * caseElementDef.CaseAction.AnalysisDefinition.TimeToAnalyseMins - (float)currentSpan.TotalSeconds);
		}

		/// <summary>
		/// Uses the same remaining-time formula but returns its absolute value. After the analysis
		/// ends the raw value is negative, e.g. a 5 minute analysis started 400 s ago gives 300 -
		/// 400 = -100, reported as 100. While it still runs, the positive remaining time comes
		/// back, and IdleCompleted is not filtered out here.
		/// </summary>
		public int GetTimeSinceAnalysisCompleted(CMS.Case caseDef, CMS.CaseElement caseElementDef)
		{
			int result;

			Gateway.Api.Dto.CaseElement caseElement = GetCaseElement(caseDef, caseElementDef);
			if (caseElement == null)
				result = 0;
			else if (caseElement.State == CaseElementState.IdleCanStart)
				result = 0;
			else
			{
				System.TimeSpan currentSpan = System.DateTime.UtcNow - (DateTime)caseElement.TimeStarted;

				result = Mathf.CeilToInt(60f * caseElementDef.CaseAction.AnalysisDefinition.TimeToAnalyseMins - (float)currentSpan.TotalSeconds);
			}

			return Math.Abs(result);
		}

		/// <summary>
		/// Walks two levels of the snapshot, first the case by caseDef.Id and then the element by
		/// caseElementDef.Id, returning null as soon as a map, key or case record is missing.
		/// </summary>
		Gateway.Api.Dto.CaseElement GetCaseElement(CMS.Case caseDef, CMS.CaseElement caseElementDef)
		{
			if (_persistentSnapshot.Cases == null)
				return null;
			if (!_persistentSnapshot.Cases.ContainsKey(caseDef.Id))
				return null;

			CaseData caseData = _persistentSnapshot.Cases[caseDef.Id];
			if (caseData == null || !caseData.CaseElementsIds.ContainsKey(caseElementDef.Id))
			{
				return null;
			}

			return caseData.CaseElementsIds[caseElementDef.Id];
		}

		public bool HasStartedCase(string caseId)
		{
		    return _persistentSnapshot.Cases == null ? false : _persistentSnapshot.Cases.ContainsKey(caseId);
		}

	    /// <summary>
	    /// Returns -1 when no analysis is in progress. Otherwise it converts the remaining time to
	    /// hours, e.g. a 90 minute analysis started 30 minutes ago gives 1.5 - 0.5 = 1.0, and lets
	    /// the analysis settings price that.
	    /// </summary>
	    public int CalculateSkipCost(CMS.Case caseDef, CMS.CaseElement caseElementDef)
		{
			if (IsAnalysisInProgress(caseDef, caseElementDef))
			{
				// The record is used without a null check, so this branch needs
				// IsAnalysisInProgress to be true only when GetCaseElement finds a stored record.
				Gateway.Api.Dto.CaseElement caseElement = GetCaseElement(caseDef, caseElementDef);

				System.TimeSpan currentSpan = System.DateTime.UtcNow - (DateTime)caseElement.TimeStarted;

				return SettingsProvider.AnalysisSettings.GetSkipCost(
					caseElementDef.CaseAction.AnalysisDefinition.TimeToAnalyseMins / 60f - (float)currentSpan.TotalHours);
			}

			return -1;
		}

		public bool HasPotion(CMS.Potion potion)
		{
			if (_persistentSnapshot.Potions == null)
			{
				return false;
			}
		
			// Only key presence is tested, so a potion stored with any amount counts as owned.
			return _persistentSnapshot.Potions.ContainsKey(potion.Id);
		}

		/// <summary>
		/// Needs the potion to already be a key in the Potions map. It then takes the first
		/// potion_recipe upgrade whose PotionToUnlock matches and answers whether that upgrade is
		/// purchased, returning false if none matches.
		/// </summary>
		public bool HasPotionReceipe(CMS.Potion potion)
        {
            if (_persistentSnapshot.Potions != null && _persistentSnapshot.Potions.ContainsKey(potion.Id))
                foreach (CMS.UpgradeDefinition upgradeDef in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.UpgradeDefinitionsData.Values)
                    if (upgradeDef.TypeSettings.Type == CMS.UpgradeDefinition.Types.potion_recipe && upgradeDef.TypeSettings.PotionToUnlock != null)
                        if (upgradeDef.TypeSettings.PotionToUnlock.Id == potion.Id)
                            return IsUpgradePurchased(upgradeDef);
			return false;
		}

		/// <summary>
		/// The number of brews is bounded by the scarcest ingredient, e.g. holdings of 3, 5 and 2
		/// give 2. Any ingredient missing from the snapshot, or no recipe, gives 0.
		/// </summary>
		public int CountBrewablePotions(CMS.Potion potion)
		{
			if (_persistentSnapshot.Potions == null)
			{
				return 0;
			}

			if (HasPotionReceipe(potion))
			{
				// Starts at int.MaxValue so the first ingredient sets the minimum. With an empty
				// Ingredients array the loop does not run and this starting value is returned.
				int minAmount = int.MaxValue;

				for (int i = 0; i < potion.Ingredients.Length; ++i)
				{
					CMS.PotionIngredient ingredient = potion.Ingredients[i];

					if(_persistentSnapshot.PotionIngredients == null || !_persistentSnapshot.PotionIngredients.ContainsKey(ingredient.Id))
					{
						return 0;
					}

					minAmount = Math.Min(_persistentSnapshot.PotionIngredients[ingredient.Id], minAmount);
				}

				return minAmount;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Sums the per-potion counts over kAllowedPotionIds. Each potion is counted against the
		/// same ingredient stock, so an ingredient shared by two potions contributes to both
		/// totals.
		/// </summary>
		public int CountBrewablePotions()
		{
			int totalAmount = 0;

			for (int i = 0; i < CMS.Potion.kAllowedPotionIds.Length; ++i)
			{
				CMS.Potion potion =
					Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.PotionData[CMS.Potion.kAllowedPotionIds[i]];

				totalAmount += CountBrewablePotions(potion);
			}

			return totalAmount;
		}

		public int GetNumPotions(CMS.Potion potion)
		{
			return SnapshotUtils.GetNumPotions(_persistentSnapshot, potion.Id);
		}

		public int GetNumPotionIngredients(CMS.PotionIngredient ingredient)
		{
			return SnapshotUtils.GetNumPotionIngredients(_persistentSnapshot, ingredient.Id);
		}

		/// <summary>
		/// Returns null rather than an empty array when the ingredient map is missing or empty. The
		/// result order follows the dictionary's key order.
		/// </summary>
		public CMS.PotionIngredient[] BuildKnownPotionIngredients()
		{
            if (_persistentSnapshot.PotionIngredients == null)
            	return null;

			var count = _persistentSnapshot.PotionIngredients.Keys.Count;
			if (count == 0)
				return null;

			string[] ingredientIds = new string[count];
			_persistentSnapshot.PotionIngredients.Keys.CopyTo(ingredientIds,0);

			CMS.PotionIngredient[] results = new CMS.PotionIngredient[ingredientIds.Length];
			var cmsData = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData;
			// Each stored ingredient id is resolved through the PotionIngredientData indexer, so
			// every stored id must exist in the CMS data.
			for (var ii = 0; ii < results.Length; ii++)
				results[ii] = cmsData.PotionIngredientData[ingredientIds[ii]];

			return results;
		}

		public int GetXpForCaseElement(CMS.CaseElement caseElement)
		{
			// Chapter transitions are checked first, so they earn chapter XP even if they also
			// trigger automatically. Other auto-triggered actions earn nothing, and only then does
			// the action type decide.
			if (caseElement.CaseAction.IsChapterTransition)
			{
				return SettingsProvider.PlayerXpSettings.GainPerChapter;
			}
			else if (caseElement.CaseAction.TriggerAutomatically)
			{
				return 0;
			}
			else
			{
                switch (caseElement.CaseAction.ActionType)
                {
                    case CMS.CaseAction.SceneType.HiddenObject:
                    {
                        return SettingsProvider.PlayerXpSettings.GainPerSearchTask;
                    }
                    case CMS.CaseAction.SceneType.Analysis:
                    {
                        return SettingsProvider.PlayerXpSettings.GainPerConsultation;
                    }
                    case CMS.CaseAction.SceneType.Minigame:
                    {
                        return SettingsProvider.PlayerXpSettings.GainPerMinigame;
                    }
                    case CMS.CaseAction.SceneType.Dialogue:
                    {
                        return SettingsProvider.PlayerXpSettings.GainPerDialogue;
                    }
                    case CMS.CaseAction.SceneType.BeastIdentification:
                    {
                        return SettingsProvider.PlayerXpSettings.GainPerCase;
                    }
                    case CMS.CaseAction.SceneType.CompleteCase:
                    {
                        return 0;
                    }
                    default:
                    {
                        // Any SceneType without a case above makes this throw instead of silently
                        // awarding zero.
                        throw new ArgumentException("Unhandled SceneType!: " + caseElement.CaseAction.ActionType);
                    }
                }
			}
		}

		public int GetSoftCurrencyForCaseElement(CMS.CaseElement caseElement)
		{
			// The chapter-transition check comes before the task check, so an action that is both
			// earns the act amount.
			if (caseElement.CaseAction.IsChapterTransition)
			{
				return SettingsProvider.PlayerSoftCurrencySettings.GainPerAct;
			}
			else if (caseElement.CaseAction.IsTask)
			{
				return SettingsProvider.PlayerSoftCurrencySettings.GainPerTask;
			}
			else
			{
				return 0;
			}
		}

		public int CalculateXPRewardFromScore(int score)
		{
			// Scales the divided score by the xp_boost multiplier of the last matching purchased
			// skill and floors it, e.g. a score of 1000 with a divider of 10 and a multiplier of
			// 1.5 gives 150.
			return Mathf.FloorToInt(score / SettingsProvider.PlayerXpSettings.SearchScoreDivider * CalculateMostRecentPurchasedSkillMultiplier(CMS.Skill.Types.xp_boost));
		}
		
		public int CalculateSoftCurrencyRewardForScore(int score)
		{
			// Same shape as the XP reward, but uses the soft-currency divisor and the sc_boost
			// multiplier.
			return Mathf.FloorToInt(score / SettingsProvider.PlayerSoftCurrencySettings.HiddenObjectScoreRewardDivisor * CalculateMostRecentPurchasedSkillMultiplier(CMS.Skill.Types.sc_boost));
		}

		public DateTime GetPartnerCooldown(string partnerId)
		{
			if (_persistentSnapshot.PartnerCooldowns == null || !_persistentSnapshot.PartnerCooldowns.ContainsKey(partnerId))
			{
				// With no stored cooldown, the current time is returned, so the cooldown reads as
				// ending now.
				return DateTime.UtcNow;
			}
			else
			{
				return _persistentSnapshot.PartnerCooldowns[partnerId];
			}
		}

		public bool AnyUpgradePurchased()
		{
			return _persistentSnapshot.Upgrades != null && _persistentSnapshot.Upgrades.Count > 0;
		}

		public bool IsUpgradePurchased(CMS.UpgradeDefinition upgradeDef)
		{
			if (_persistentSnapshot.Upgrades == null)
			{
				return false;
			}
			
			return _persistentSnapshot.Upgrades.Contains(upgradeDef.Id);
        }

		public bool HasSkillUnlocked(string skillId)
		{
			if (_persistentSnapshot.Upgrades != null)
			{
				CMS.UpgradeDefinition upgradeDef;
				CMS.UpgradeDefinitionsData defData = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.UpgradeDefinitionsData;

				// Resolves each purchased upgrade id to its definition and matches only skill-type
				// upgrades whose skill Id equals skillId.
				for(int i = 0; i < _persistentSnapshot.Upgrades.Count; ++i)
				{
					upgradeDef = defData[_persistentSnapshot.Upgrades[i]];

					if(upgradeDef.TypeSettings.Type == CMS.UpgradeDefinition.Types.skill && upgradeDef.TypeSettings.Skill.Id == skillId)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Treats each level as granting one upgrade, e.g. level 7 with 4 purchased upgrades gives
		/// 3. Purchases are checked on the User held by MainController.
		/// </summary>
		public int UnlockableUpgradesCount()
		{
			int purchased = 0;

			foreach(CMS.UpgradeDefinition upgradeDef in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.UpgradeDefinitionsData.Values)
			{
				if(Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.IsUpgradePurchased(upgradeDef))
				{
					++purchased;
				}
			}

			return GetLevel()-purchased;
		}

		public int TotalSoftCurrencySpent()
		{
			return _persistentSnapshot.TotalSoftCurrencySpent;
		}

		/// <summary>
		/// Walks purchases in list order and overwrites the value on each matching skill, so the
		/// last matching entry wins, e.g. xp_boost skills at 1.2 then 1.5 give 1.5. With no match
		/// it returns defaultValue.
		/// </summary>
		public float CalculateMostRecentPurchasedSkillMultiplier(CMS.Skill.Types skillType, float defaultValue = 1f)
		{
			float value = defaultValue;

			if (_persistentSnapshot.Upgrades != null)
			{
				CMS.UpgradeDefinition upgradeDef;
				for (int i = 0; i < _persistentSnapshot.Upgrades.Count; ++i)
				{
					upgradeDef = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.UpgradeDefinitionsData[_persistentSnapshot.Upgrades[i]];

					if (upgradeDef.TypeSettings.Type == CMS.UpgradeDefinition.Types.skill && skillType == upgradeDef.TypeSettings.Skill.Type)
					{
						value = upgradeDef.TypeSettings.Skill.BoostMultiplier;
					}
				}
			}

			return value;
		}

		/// <summary>
		/// Uses the same last-match-wins scan as the multiplier version but reads IncreaseValue,
		/// with 0 as the default.
		/// </summary>
		public int CalculateMostRecentPurchasedSkillIncrease(CMS.Skill.Types skillType, int defaultValue = 0)
		{
			int value = defaultValue;

			if(_persistentSnapshot.Upgrades != null)
			{
				CMS.UpgradeDefinition upgradeDef;
				for(int i = 0; i < _persistentSnapshot.Upgrades.Count; ++i)
				{
					upgradeDef = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.UpgradeDefinitionsData[_persistentSnapshot.Upgrades[i]];

					if(upgradeDef.TypeSettings.Type == CMS.UpgradeDefinition.Types.skill && skillType == upgradeDef.TypeSettings.Skill.Type)
					{
						value = upgradeDef.TypeSettings.Skill.IncreaseValue;
					}
				}
			}

			return value;
		}

		/// <summary>
		/// The level is the 1-based position of the tier in the skill_tree that holds the potion's
		/// recipe upgrade, e.g. a recipe in tiers[2] needs level 3. It returns 0 when no tier holds
		/// the recipe.
		/// </summary>
		public int GetLevelRequiredForPotionUnlock(string potionId)
		{
			CMS.UpgradeTier[] tiers = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
			for (int i = 0; i < tiers.Length; ++i)
			{
				CMS.UpgradeTier tier = tiers[i];
				for (int j = 0; j < tier.UpgradesForTier.Length; ++j)
				{
					if (tier.UpgradesForTier[j].TypeSettings.Type == CMS.UpgradeDefinition.Types.potion_recipe &&
						tier.UpgradesForTier[j].TypeSettings.PotionToUnlock.Id.Equals(potionId))
					{
						return i + 1;
					}
				}
			}

			return 0;
		}

		public bool AtLevelRequiredForPotionUnlock(string potionId)
		{
			// Because an unlisted potion yields 0, this check passes for any non-negative level.
			return GetLevel() >= GetLevelRequiredForPotionUnlock(potionId);
		}

		/// <summary>
		/// Builds one entry per allowed potion id, carrying the recipe flag, the owned count and,
		/// for each ingredient, how many are held, all taken from the snapshot at call time.
		/// </summary>
		public Scenes.CaseHub.PotionBrewingPopupUi.PotionInfo[] GetPotionInfos()
		{
			var results = new Scenes.CaseHub.PotionBrewingPopupUi.PotionInfo[CMS.Potion.kAllowedPotionIds.Length];
			for (var pi = 0; pi < results.Length; pi++)
			{
				var potionDef = SettingsProvider.PotionData[CMS.Potion.kAllowedPotionIds[pi]];
				var ownedCount = GetNumPotions(potionDef);
				
				var ingreds = new Scenes.CaseHub.PotionBrewingPopupUi.IngredientInfo[potionDef.Ingredients.Length];
				for (var ii = 0; ii < ingreds.Length; ii++)
				{
					var ingred = potionDef.Ingredients[ii];
					ingreds[ii] = new Scenes.CaseHub.PotionBrewingPopupUi.IngredientInfo(ingred, GetNumPotionIngredients(ingred));
				}
				
				results[pi] = new Scenes.CaseHub.PotionBrewingPopupUi.PotionInfo(HasPotionReceipe(potionDef), potionDef, ownedCount, ingreds);
			}
			
			return results;
		}

		/// <summary>
		/// An unknown id, a missing recipe or any ingredient held at zero gives false. Unlike
		/// CountBrewablePotions, it only needs at least one of each ingredient.
		/// </summary>
		public bool CanUserBrewThisPotion(string potionID)
		{
			CMS.Potion potion;
			if(SettingsProvider.PotionData.TryGetValue(potionID, out potion))
			{
				if(!HasPotionReceipe(potion))
				{
					return false;
				}
				
				for (int i = 0; i < potion.Ingredients.Length; ++i)
				{
					CMS.PotionIngredient ingredient = potion.Ingredients[i];

					int userIngAmount = GetNumPotionIngredients(ingredient);
					
					if (userIngAmount <= 0)
					{
						return false;
					}
				}
				
				return true;
			}
			return false;
		}
		
		public bool IsIdentitySet()
		{
			// Both name ids must be non-empty for the identity to count as chosen.
			if(string.IsNullOrEmpty(_persistentSnapshot.FirstNameId) || string.IsNullOrEmpty(_persistentSnapshot.SecondNameId))
			{
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Copies the three identity fields from the snapshot into a new Identity each call.
		/// </summary>
		public Identity GetIdentity()
		{
			Identity identity = new Identity();
			identity.FirstNameId = _persistentSnapshot.FirstNameId;
			identity.SecondNameId = _persistentSnapshot.SecondNameId;
			identity.IdentityType = _persistentSnapshot.IdentityType;
			return identity;
		}

		public string GetProfileFullName()
		{
			return string.Format("{0} {1}", GetProfileFirstName(), GetProfileLastName());
		}

		public string GetLeaderboardName()
		{
			// A non-null Facebook name is used as is, even if empty. Otherwise the profile name
			// built from the name ids is used.
			string potentialFacebookName = Rennelor.MonoBehaviourSingleton< FacebookManager >.Instance.GetUserName();
			if(potentialFacebookName != null)
			{
				return potentialFacebookName;
			}

			return GetProfileFullName();
		}

        /// <summary>
        /// Returns score keys sorted from best to worst. Key -1 stands for the player, and every
        /// other key is the index of its partner in entries. Fake leaders are added first, then
        /// Facebook friends when that list exists.
        /// </summary>
        public List<int> GetSortedLeaderBoardRankings(int userScore, string sceneId, out List<IPartner> entries, out Dictionary<int, int> scores)
		{
			List<IPartner> tempEntries = new List<IPartner>();
			Dictionary<int, int> tempScores = new Dictionary<int, int>();
			
			// -1 cannot clash with the entry keys, which start at 0.
			tempScores.Add(-1, userScore);

			foreach (CMS.FakeLeader leader in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.LeaderboardsSettings.FakeLeaders)
			{
				tempEntries.Add(leader.Partner);
				// The key equals the partner's index in tempEntries, so callers can map a ranking
				// key straight back to entries.
				tempScores.Add(tempEntries.Count-1, leader.Partner.GetScoreForScene(sceneId));
			}

			if (Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends != null)
			{
				foreach (FacebookFriend friend in Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends)
				{
					tempEntries.Add(friend);
					tempScores.Add(tempEntries.Count-1, friend.GetScoreForScene(sceneId));
				}
			}

			List<int> sortedRanking = tempScores.Keys.ToList<int>();

			// Sorts by score descending, and on ties the larger key comes first, so the player
			// (-1) lands after every tied partner. For example, the player on 50, leader 0 on 50
			// and friend 1 on 70 sort as 1, 0, -1.
			sortedRanking.Sort((left, right) =>
			                   {
				if (tempScores[left] == tempScores[right])
				{
					return right.CompareTo(left);
				}
				return tempScores[right].CompareTo(tempScores[left]);	
			});

			entries = tempEntries;
			scores = tempScores;

			return sortedRanking;
		}

		public string GetProfileFirstName()
		{
			return SettingsProvider.GetProfileFirstName(_persistentSnapshot.FirstNameId);
		}
		
		public string GetProfileLastName()
		{
			return SettingsProvider.GetProfileLastName(_persistentSnapshot.SecondNameId);
		}

		public CMS.Gender GetProfileNameGender()
		{
			return SettingsProvider.GetProfileFirstNameGender(_persistentSnapshot.FirstNameId);
		}

		/// <summary>
		/// Replaces the three placeholders in turn. Each name lookup runs again for the full name.
		/// A null textToFormat throws at the first Replace.
		/// </summary>
		public string FormatDialogueText(string textToFormat)
		{
			string retVal = string.Empty;

			retVal = textToFormat.Replace("%FIRSTNAME%", GetProfileFirstName());
			retVal = retVal.Replace("%SECONDNAME%", GetProfileLastName());
			retVal = retVal.Replace("%FULLNAME%", string.Format("{0} {1}", GetProfileFirstName(), GetProfileLastName()));

			return retVal;
		}

		public int TotalSceneObjectsFound
		{
			get { return _persistentSnapshot.TotalSceneObjectsFound; }
		}

		public bool IsTutorialSequenceViewed(string id)
		{
			// The DisableTutorial cheat makes every tutorial count as viewed. Without it, a
			// missing viewed set means nothing has been viewed.
			if (Rennelor.MonoBehaviourSingleton<Cheats>.Instance.DisableTutorial) return true;

			return _persistentSnapshot.TutorialSequencesViewed != null ? _persistentSnapshot.TutorialSequencesViewed.Contains(id) : false;
		}

        public bool HasSeenUpgradesTutorial()
        {
            return IsTutorialSequenceViewed("upgrades");
        }

        public bool HasSeenPotionsTutorial()
        {
            return IsTutorialSequenceViewed("potions");
        }

		/// <summary>
		/// Averages the per-quest progress of one case and tier, capping each quest at 1, and
		/// returns a truncated percentage. For example, progress 3 of 4 and 5 of 2 give 0.75 + 1.0
		/// = 1.75, then 1.75 * 100 / 2 = 87.5, returned as 87.
		/// </summary>
		public int GetQuestCompletionAmount(CMS.Case caseDef, CMS.Quest.QuestTier tier)
		{
			float totalCompletion = 0f;
			int numQuests = 0;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;

				if(questDef.Case == null || questDef.Case.Id != caseDef.Id || questDef.Tier != tier)
				{
					continue;
				}

				// Multiplying by 1f forces float division so partial progress is kept.
				float questCompletion = GetQuestProgress(questDef) * 1f / questDef.Count;
				if(questCompletion > 1f)
				{
					questCompletion = 1f;
				}
				totalCompletion += questCompletion;
				++numQuests;
			}

			if(numQuests == 0)
			{
				return 0;
			}

			return (int)(totalCompletion * 100 / numQuests);
		}

		/// <summary>
		/// Counts across all cases, not just one. Any recorded state other than Incomplete counts,
		/// so both claimed and unclaimed completions are included.
		/// </summary>
		public int GetQuestsCompletedByTier(CMS.Quest.QuestTier tier)
		{
			int totalCompleted = 0;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;
				
				if(questDef.Case == null || questDef.Tier != tier)
				{
					continue;
				}
				
				BeastQuestState? questState = GetQuestState(questDef);
				if(questState == null || (questState == BeastQuestState.Incomplete))
				{
					continue;
				}

				++totalCompleted;
			}

			return totalCompleted;
		}

		/// <summary>
		/// Only the exact Complete state counts, so quests already CompleteAndRewarded are left out
		/// and the result is the number waiting to be claimed.
		/// </summary>
		public int GetUnclaimedQuests(CMS.Case caseDef, CMS.Quest.QuestTier tier)
		{
			int totalCompleted = 0;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;
				
				if(questDef.Case == null || questDef.Case.Id != caseDef.Id || questDef.Tier != tier)
				{
					continue;
				}
				
				BeastQuestState? questState = GetQuestState(questDef);
				if(questState == null)
				{
					continue;
				}
				
				if(questState == BeastQuestState.Complete)
				{
					++totalCompleted;
				}
			}

			return totalCompleted;
		}

		/// <summary>
		/// Gives the share of a case's quests in this tier that have a recorded state other than
		/// Incomplete, floored, e.g. 2 of 3 gives 66. With no quests in the tier it returns 0.
		/// </summary>
		public int GetQuestCompletionPercentageByTier(CMS.Case caseDef, CMS.Quest.QuestTier tier)
		{
			int completeCount = 0;
			int totalCount = 0;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;

				if(questDef.Case == null || questDef.Case.Id != caseDef.Id || questDef.Tier != tier)
				{
					continue;
				}

				++totalCount;

				BeastQuestState? questState = GetQuestState(questDef);
				if(questState != null && questState != BeastQuestState.Incomplete)
				{
					++completeCount;
				}
			}

			float percentage = 0f;

			if(totalCount > 0)
			{
				percentage = (float)completeCount / (float)totalCount;
			}

			return Mathf.FloorToInt(100 * percentage);
		}

		public bool HasQuests(CMS.Case caseDef)
		{
			bool hasQuests = false;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;

				if(questDef.Case == null || questDef.Case.Id != caseDef.Id)
				{
					continue;
				}
				
				hasQuests = true;
				break;
			}

			return hasQuests;
		}

		public CMS.Quest.QuestTier GetActiveQuestTier(CMS.Case caseDef)
		{
			//If we've not identified the beast yet, there is no active quest tier
			if(!CaseManagerUtils.CalculateIsBeastIdentified(caseDef))
			{
				return CMS.Quest.QuestTier.None;
			}

			//Start at the end of the quest tiers and work our way backwards, then return the earliest
			//tier we found that is not complete
			CMS.Quest.QuestTier currentTier = CMS.Quest.QuestTier.Complete;
			bool found = false;

			foreach(KeyValuePair<string, CMS.Quest> pair in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.QuestsData)
			{
				CMS.Quest questDef = pair.Value;
				
				if(questDef.Case == null || questDef.Case.Id != caseDef.Id)
				{
					continue;
				}
				
				// Since currentTier only decreases, the loop ends on the lowest tier among quests
				// that are not yet rewarded, whatever the dictionary order. If every quest is
				// rewarded it stays at Complete.
				if(questDef.Tier >= currentTier)
				{
					continue;
				}
				
				// Set for any quest of the case whose tier is below Complete, so None comes back
				// only when the case has no such quest.
				found = true;
				
				BeastQuestState? questState = GetQuestState(questDef);
				if(questState == null || questState != BeastQuestState.CompleteAndRewarded)
				{
					currentTier = questDef.Tier;
				}
			}
			
			if(!found)
			{
				return CMS.Quest.QuestTier.None;
			}
			else
			{
				return currentTier;
			}
		}

		/// <summary>
		/// Returns null at each missing level: no case on the quest, no Cases map, no stored case,
		/// or no stored quest.
		/// </summary>
		public BeastQuestState? GetQuestState(CMS.Quest questDef)
		{
			if(questDef.Case == null)
			{
				return null;
			}

			string caseId = questDef.Case.Id;

			if(_persistentSnapshot.Cases == null)
			{
				return null;
			}
			
			if(!_persistentSnapshot.Cases.ContainsKey(caseId))
			{
				return null;
			}

			if(_persistentSnapshot.Cases[caseId].BeastQuests == null || !_persistentSnapshot.Cases[caseId].BeastQuests.ContainsKey(questDef.Id))
			{
				return null;
			}

			return _persistentSnapshot.Cases[caseId].BeastQuests[questDef.Id].State;
		}

		/// <summary>
		/// Unlike GetQuestState, it reads questDef.Case and the Cases map without null checks, so
		/// callers must pass a quest with a case and have a Cases map. Missing case or quest
		/// records give 0.
		/// </summary>
		public int GetQuestProgress(CMS.Quest questDef)
		{
			string caseId = questDef.Case.Id;
			
			if(!_persistentSnapshot.Cases.ContainsKey(caseId))
			{
				return 0;
			}
			
			if(_persistentSnapshot.Cases[caseId].BeastQuests == null || !_persistentSnapshot.Cases[caseId].BeastQuests.ContainsKey(questDef.Id))
			{
				return 0;
			}
			
			return _persistentSnapshot.Cases[caseId].BeastQuests[questDef.Id].ConditionMetCount;
		}

		public int GetMailboxMessageCount()
		{
			if(_persistentSnapshot.MailboxMessages == null)
			{
				return 0;
			}
			return _persistentSnapshot.MailboxMessages.Count;
		}

		public List<MailboxMessage> GetMailboxMessages()
		{
			return _persistentSnapshot.MailboxMessages;
		}

		/// <summary>
		/// Returns the first message in list order whose template has the given type, or null when
		/// none does.
		/// </summary>
		public MailboxMessage GetNextMessage(MailboxMessageType type)
		{
			MailboxMessage ret = null;
			if(_persistentSnapshot.MailboxMessages != null)
			{
				for(int i = 0, iLen = _persistentSnapshot.MailboxMessages.Count; i < iLen; ++i)
				{
					MailboxMessage message = _persistentSnapshot.MailboxMessages[i];
					CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);
					if(template.Type == type)
					{
						ret = message;
						break;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Picks the matching message with the greatest Timestamp, and on equal timestamps keeps
		/// the earlier one in the list. messageCount counts every matching message.
		/// </summary>
		public MailboxMessage GetLatestMessage(MailboxMessageType type, out int messageCount)
		{
			messageCount = 0;

			MailboxMessage ret = null;
			if(_persistentSnapshot.MailboxMessages != null)
			{
				for(int i = 0, iLen = _persistentSnapshot.MailboxMessages.Count; i < iLen; ++i)
				{
					MailboxMessage message = _persistentSnapshot.MailboxMessages[i];
					CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);

					if(template.Type == type)
					{
						if(ret == null || message.Timestamp > ret.Timestamp)
						{
							ret = message;
						}

						++messageCount;
					}
				}
			}
			return ret;
		}

		public int GetMessageCount(MailboxMessageType type)
		{
			int totalMessages = 0;
		
			if(_persistentSnapshot.MailboxMessages != null)
			{
				for(int i = 0, iLen = _persistentSnapshot.MailboxMessages.Count; i < iLen; ++i)
				{
					MailboxMessage message = _persistentSnapshot.MailboxMessages[i];
					CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);

					if(template.Type == type)
					{
						++totalMessages;
					}
				}
			}

			return totalMessages;
		}

		/// <summary>
		/// A missing message list leaves totalMessages at 0, so the loop is skipped and 0 is
		/// returned.
		/// </summary>
		public int GetViewableMessageCount()
		{
		    int viewableMessage = 0;
		    var totalMessages = 0;
		    if(_persistentSnapshot.MailboxMessages != null)
                totalMessages = _persistentSnapshot.MailboxMessages.Count;
		
			for(int i = 0; i < totalMessages; ++i)
			{
			    if (MailboxUtils.IsMessageViewable(_persistentSnapshot.MailboxMessages[i]))
			        viewableMessage++;
			}

		    return viewableMessage;

        }
	}
}
