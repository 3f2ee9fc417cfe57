/*
 * Maps quest ids to Quest records read from the quests CMS key. Each quest has a tier, a reward, a
 * target count and an array of QuestCondition entries. The scene, bonus scene and several
 * condition fields reference other CMS records, and most condition fields fall back to zero or
 * null when the data leaves them out. FormattedDescription turns the stored description template
 * into display text by filling its placeholders from those referenced records and from Count.
 */
using System;
using System.Collections.Generic;

namespace CMS
{
	public class QuestsData : Dictionary<string, Quest>
	{
		public QuestsData()
		{
		}
	}
	
	[Rennelor.Tools.CMSKey("quests")]
	public class Quest : Rennelor.Tools.CMSDataGroup
	{
		/// <summary>
		/// The values are written out explicitly, so reordering the members would not change the
		/// number each tier maps to.
		/// </summary>
		public enum QuestTier
		{
			None = 0,
			Bronze = 1,
			Silver = 2,
			Gold = 3,
			Complete = 4,
			Entered = 5
		}

		[Rennelor.Tools.CMSField("description")]
		public string Description { get; private set; }

		[Rennelor.Tools.CMSField("case")]
		[Rennelor.Tools.CMSReference]
		public Case Case { get; private set; }

		[Rennelor.Tools.CMSField("tier")]
		public QuestTier Tier { get; private set; }

		[Rennelor.Tools.CMSField("reward")]
		public int Reward { get; private set; }

		[Rennelor.Tools.CMSField("scene")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public HiddenObjectSceneDefinition Scene { get; private set; }

		[Rennelor.Tools.CMSField("bonus_scene")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public HiddenObjectSceneBonusDefinition BonusScene { get; private set; }

		[Rennelor.Tools.CMSField("count")]
		public int Count { get; private set; }

		[Rennelor.Tools.CMSField("consecutive")]
		public bool Consecutive { get; private set; }

		[Rennelor.Tools.CMSField("conditions")]
		public QuestCondition[] Conditions { get; private set; }

		/// <summary>
		/// A quest counts as a skill quest only when it has exactly one condition and that
		/// condition is GrindSkill. Conditions must not be empty, because Conditions[0] is read
		/// whenever the length is not above one.
		/// </summary>
		public bool IsSkill()
		{
			if (Conditions.Length > 1)
				return false;
			return (Conditions[0].Type == QuestCondition.ConditionType.GrindSkill);
		}

		public string FormattedDescription
		{
			get
			{
				// Each placeholder is replaced only when its source reference is set. Otherwise
				// the tag stays in the text, so a template containing [SCENE_NAME] on a quest with
				// no scene shows the raw tag.
				string result = Description;

				if (Scene != null)
				{
					if (result.Contains("[SCENE_NAME]"))
						result = result.Replace("[SCENE_NAME]", Scene.Location.Name);
				}

				if (BonusScene != null)
				{
					if (result.Contains("[BONUS_SCENE_NAME]"))
						result = result.Replace("[BONUS_SCENE_NAME]", BonusScene.LocationNameOverride);					
				}

				// Only the first GrindObjects condition that has a hidden object supplies
				// [HIDDEN_OBJECT_NAME]. The break ends the search there even when the tag is
				// absent, and any later matching conditions are ignored.
				for (int i = 0; i < Conditions.Length; i++)
				{
					QuestCondition condition = Conditions[i];
					if (condition.Type == QuestCondition.ConditionType.GrindObjects)
					{
						if (condition.HiddenObject != null)
						{
							if (result.Contains("[HIDDEN_OBJECT_NAME]"))
								result = result.Replace("[HIDDEN_OBJECT_NAME]", condition.HiddenObject.DisplayName);
							break;
						}
					}
				}
				
				// Count is written with its default formatting, so a count of 12 turns "Find
				// [COUNT] keys" into "Find 12 keys".
				if (result.Contains("[COUNT]"))
					result = result.Replace("[COUNT]", Count.ToString());
				
				return result;
			}
		}
	}
	
	/// <summary>
	/// One requirement of a quest. Type selects which of the optional fields below matter, and
	/// fields missing from the data take the defaults given here.
	/// </summary>
	public class QuestCondition : Rennelor.Tools.CMSDataCollection
	{
		/// <summary>
		/// Members take implicit values counting up from SkillHos = 0, so inserting a member shifts
		/// every later value; for example, GrindSkill is 19.
		/// </summary>
		public enum ConditionType
		{
			SkillHos = 0,
			SkillHosFast,
			SkillTimeBonus,
			SkillNoMultiplierDrop,
			SkillNoMistap,
			SkillNoHints,
			SkillMultiplierLevel,
			SkillMultiplierSustain,
			SkillScore,
			SkillFindFast,
			SkillFindFastMultiple,
			SkillTime,
			SkillTimeFast,
			ExpHour,
			ExpDay,
			ExpPotion,
			ExpHints,
			GrindLevel,
			GrindScSpend,
			GrindSkill,
			GrindObjects,
			GrindPotions,
			FunHosSlow,
			FunLowTimeBonus,
			FunLowScore,
			FunTimeSlow,

		}

		[Rennelor.Tools.CMSField("type")]
		public ConditionType Type { get; private set; }

		[Rennelor.Tools.CMSField("points")]
		[Rennelor.Tools.CMSDefault(0)]
		public int Points { get; private set; }

		[Rennelor.Tools.CMSField("level")]
		[Rennelor.Tools.CMSDefault(0)]
		public int Level { get; private set; }

		[Rennelor.Tools.CMSField("total")]
		[Rennelor.Tools.CMSDefault(0)]
		public int Total { get; private set; }

		[Rennelor.Tools.CMSField("seconds")]
		[Rennelor.Tools.CMSDefault(0)]
		public float Seconds { get; private set; }

		[Rennelor.Tools.CMSField("start_time")]
		[Rennelor.Tools.CMSDefault(0)]
		public float StartTime { get; private set; }

		[Rennelor.Tools.CMSField("end_time")]
		[Rennelor.Tools.CMSDefault(0)]
		public float EndTime { get; private set; }

		[Rennelor.Tools.CMSField("potion")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public Potion Potion { get; private set; }

		[Rennelor.Tools.CMSField("skill")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public Skill Skill { get; private set; }

		[Rennelor.Tools.CMSField("hidden_object")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public HiddenObjectSceneItem HiddenObject { get; private set; }

		/// <summary>
		/// Defaults to Sunday when the data gives no day.
		/// </summary>
		[Rennelor.Tools.CMSField("day")]
		[Rennelor.Tools.CMSDefault(DayOfWeek.Sunday)]
		public DayOfWeek Day { get; private set; }
	}
}
