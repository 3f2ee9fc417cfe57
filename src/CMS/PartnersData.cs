using System;
using System.Collections.Generic;
using Rennelor;
using Rennelor.Tools;

namespace CMS
{
	public class PartnersData : Dictionary<string, Partner>
	{
	}

	/// <summary>
	/// A partner the game supplies (not a social friend): chosen before a hidden object scene for
	/// its stored hints, and shown on leaderboards with its scene scores.
	/// </summary>
	[CMSKey("partners")]
	public class Partner : CMSDataGroup, IPartner
	{
		[CMSField("name")]
		public string Name { get; private set; }

		[CMSField("short_name")]
		public string ShortName { get; private set; }

		[CMSField("cooldown_hours")]
		public float CooldownHours { get; private set; }

		[CMSField("stored_hints")]
		public int StoredHints { get; private set; }

		[CMSField("portrait")]
		public string Portrait { get; private set; }

		[CMSDefault(Quest.QuestTier.None)]
		[CMSField("quest_tier")]
		public Quest.QuestTier QuestTier { get; private set; }

		[CMSField("scene_scores")]
		public PartnerSceneScore[] SceneScores { get; private set; }

		public string GetId()
		{
			return Id;
		}

		public string GetName()
		{
			return Name;
		}

		public string GetShortName()
		{
			return ShortName;
		}

		public float GetCooldownHours()
		{
			return CooldownHours;
		}

		public DateTime GetCooldownTime()
		{
			return MonoBehaviourSingleton<MainController>.Instance.User.GetPartnerCooldown(Id);
		}

		public int GetStoredHints()
		{
			return StoredHints;
		}

		public string GetBakedPortrait()
		{
			return Portrait;
		}

		/// <summary>
		/// Game partners have no web picture.
		/// </summary>
		public string GetWebPortrait()
		{
			return null;
		}

		/// <summary>
		/// Scenes without an entry score 0.
		/// </summary>
		public int GetScoreForScene(string id)
		{
			for (int i = 0; i < SceneScores.Length; i++)
			{
				if (SceneScores[i].SceneId == id)
				{
					return SceneScores[i].Score;
				}
			}
			return 0;
		}

		public Quest.QuestTier GetTierForCase(string id)
		{
			return QuestTier;
		}
	}

	public class PartnerSceneScore : CMSDataCollection
	{
		[CMSField("scene_id")]
		public string SceneId { get; private set; }

		[CMSField("score")]
		public int Score { get; private set; }
	}
}
