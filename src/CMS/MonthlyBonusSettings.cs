using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// The monthly login boards: a board runs for DayLimit days and gives one reward a day, with
	/// CoolDownTime minutes between collections.
	/// </summary>
	[CMSKey("monthly_bonus_settings")]
	public class MonthlyBonusSettings : CMSDataGroup
	{
		[CMSField("cool_down_time")]
		public int CoolDownTime { get; private set; }

		[CMSField("day_limit")]
		public int DayLimit { get; private set; }

		[CMSField("monthly_boards")]
		public MonthlyBoard[] MonthlyBoards { get; private set; }
	}

	/// <summary>
	/// A board's rewards, one per day. The player's board is found by type and name.
	/// </summary>
	public class MonthlyBoard : CMSDataCollection
	{
		public enum BoardType
		{
			Basic
		}

		[CMSField("board_type")]
		public BoardType Type { get; private set; }

		[CMSField("name")]
		public string Name { get; private set; }

		[CMSReference]
		[CMSField("monthly_bonus_items")]
		public MonthlyBonusItem[] MonthlyBonusItems { get; private set; }
	}

	public class MonthlyBonusItemData : Dictionary<string, MonthlyBonusItem>
	{
	}

	/// <summary>
	/// One day's reward. A mystery item hides which of its actions the player gets until it is
	/// collected.
	/// </summary>
	[CMSKey("monthly_bonus_items")]
	public class MonthlyBonusItem : CMSDataGroup
	{
		public enum ItemType
		{
			Normal,
			Mystery
		}

		[CMSField("item_type")]
		public ItemType Type { get; private set; }

		[CMSField("actions")]
		public MonthlyBonusItemAction[] MonthlyBonusItemAction { get; private set; }
	}

	/// <summary>
	/// Potion and PotionIngredient are set only for their action types.
	/// </summary>
	public class MonthlyBonusItemAction : CMSDataCollection
	{
		public enum Type
		{
			Energy,
			Experience,
			HardCurrency,
			SoftCurrency,
			Potion,
			PotionIngredient
		}

		[CMSField("action_type")]
		public Type ActionType { get; private set; }

		[CMSField("amount")]
		public int Amount { get; private set; }

		[CMSReference]
		[CMSField("size")]
		public MonthlyBonusItemSize Size { get; private set; }

		[CMSDefault(null)]
		[CMSReference]
		[CMSField("potion")]
		public Potion Potion { get; private set; }

		[CMSDefault(null)]
		[CMSReference]
		[CMSField("potion_ingredient")]
		public PotionIngredient PotionIngredient { get; private set; }
	}

	public class MonthlyBonusItemSizeData : Dictionary<string, MonthlyBonusItemSize>
	{
	}

	/// <summary>
	/// Size picks the reward icon variant, from 0 (smallest).
	/// </summary>
	[CMSKey("monthly_bonus_item_sizes")]
	public class MonthlyBonusItemSize : CMSDataGroup
	{
		[CMSField("size")]
		public int Size { get; private set; }
	}
}
