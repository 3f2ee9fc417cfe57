/*
 * Holds one friend's game data and exposes it through IPartner. Most getters return stored fields,
 * while the tier, level and cooldown lookups read shared state from MainController. A portrait
 * comes either as a built-in image name for silhouettes or as a path to a cached file otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using Rennelor;
using Unicorn.Gateway.Api.Dto;

// ===== FacebookFriend.cs =====
public class FacebookFriend : IPartner
{
	public string Id;
	public string FacebookId;
	public string Name;

	public int BeastsIdentified;
	public Dictionary<string, int> SceneScores;
	public bool Silhouette;
	public int StoredHints;
	public IdentityType IdentityType = IdentityType.Unknown;
	public List<string> BeastQuestsCompleted = null;
	public int HighestScore;
	public float LevelProgress = 0.0f;
	public int TotalSceneObjectsFound;

	public int GetScoreForScene(string id)
	{
		if(SceneScores != null && SceneScores.ContainsKey(id))
			{return SceneScores[id];}
		return 0;
	}

	/// <summary>
	/// Returns None when no completed list is held or when no quest of this case has a tier below
	/// Complete, and returns Complete when every such quest is completed. Otherwise the result is
	/// one tier below a quest that is not completed; with a single uncompleted quest at tier T, the
	/// result is T - 1.
	/// </summary>
	public CMS.Quest.QuestTier GetTierForCase(string id)
	{
		if (BeastQuestsCompleted == null) {
			return CMS.Quest.QuestTier.None;
		}

		CMS.CMSData cmsData = MainController.Instance.CMSData;
		CMS.Quest.QuestTier maxTier = CMS.Quest.QuestTier.Complete;

		bool didFindQuest = false;
		foreach(var quest in MainController.Instance.CMSData.QuestsData.Values)
		{
			if (quest.Case == null)
			{
				continue;
			}

			if ((quest.Case.Id != id) || (quest.Tier >= maxTier))
			{
				continue;
			}

			didFindQuest = true;
			
			if(!BeastQuestsCompleted.Contains(quest.Id))
			{
				maxTier = quest.Tier - 1;
			}
		}

		if (!didFindQuest)
		{
			return CMS.Quest.QuestTier.None;
		}

		return maxTier;
	}

	public string GetSceneWithScore(int score)
	{
		if (SceneScores != null && SceneScores.ContainsValue(score))
		{
			// Returns the first matching scene in dictionary enumeration order, since several
			// scenes can share a score.
			foreach (KeyValuePair<string, int> pair in SceneScores)
			{
				if (pair.Value == score)
				{
					return pair.Key;
				}
			}
		}

		return string.Empty;
	}

	public int GetLevel() {
		// A progress of 2.7 gives level 3, and the result is then capped at the configured level
		// cap.
		int level = UnityEngine.Mathf.FloorToInt(LevelProgress) + 1;
		return System.Math.Min(level, MainController.Instance.User.SettingsProvider.PlayerXpSettings.LevelCap);
	}

	public string GetId() {
		return Id;
	}

	public string GetName() {
		return Name;
	}

	public string GetShortName() {
		// Takes the text before the first space; a name with no spaces is returned whole.
		string[] splitName = Name.Split(' ');
		if(splitName != null && splitName.Length >= 1)
			{return splitName[0];}
		return Localisation.Localiser.Localise("facebook_fallback_short_name");
	}

	public float GetCooldownHours() {
		return 8f;
	}

	public System.DateTime GetCooldownTime() {
		return MainController.Instance.User.GetPartnerCooldown(Id);
	}

	public int GetStoredHints() {
		return StoredHints;
	}

	public string GetBakedPortrait() {

		if(Silhouette) {
			// Identity types other than these three fall through to null.
			switch (IdentityType) {
				case IdentityType.Unknown:
					return "neutral_png";
				case IdentityType.Witch:
					return "witch_png";
				case IdentityType.Wizard:
					return "wizard_png";
			}
		}
		return null;
	}

	public string GetWebPortrait() {
		if(Silhouette) {
			return null;
		} else {
			// A friend without a silhouette points at a cached image named by Id in a Friends
			// folder; this method does not check that the file exists.
			return Rennelor.Tools.FileIO.GetCachePath(true) + "/Friends/" + Id + ".jpg";
		}
	}
}
