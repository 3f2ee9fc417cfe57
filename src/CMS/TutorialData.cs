/*
 * Declares the CMS shapes for tutorials: reusable tutorial strings, and Tutorial records that are
 * each tied to a scene. A tutorial can be chained to a parent tutorial and to case elements that
 * gate or end it, and it carries an ordered array of TutorialElement steps. Each step is a
 * message, a popup or a grant of upgrade coins, with text given inline or by reference and a
 * screen position and radius that default to zero.
 */
using System.Collections.Generic;
using Unicorn;

namespace CMS
{
	public class TutorialData : Dictionary<string, Tutorial>
	{

    }

	public class TutorialStringData : Dictionary<string, TutorialString>
	{

	}

	[Rennelor.Tools.CMSKey("tutorial_strings")]
	public class TutorialString : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("text")]
		public string Text { get; private set; }
	}


	[Rennelor.Tools.CMSKey("tutorial")]
	public class Tutorial : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("scene")]
		public SceneManager.SceneName SceneName { get; private set; }

		/// <summary>
		/// Parent, CaseElementParent and CaseElementThatEndsTutorial carry no default attribute,
		/// unlike most optional references in these records.
		/// </summary>
		[Rennelor.Tools.CMSField("parent")]
		[Rennelor.Tools.CMSReference]
		public Tutorial Parent { get; private set; }

		[Rennelor.Tools.CMSField("case_element_dependency")]
		[Rennelor.Tools.CMSReference]
		public CaseElement CaseElementParent { get; private set; }

		[Rennelor.Tools.CMSField("can_be_shown_multiple_times")]
		public bool CanBeShownMoreThanOnce { get; private set; }

		[Rennelor.Tools.CMSField("case_element_that_ends_tutorial")]
		[Rennelor.Tools.CMSReference]
		public CaseElement CaseElementThatEndsTutorial { get; private set; }

		[Rennelor.Tools.CMSField("controller_prefab")]
		public string ControllerPrefab { get; private set; }

		[Rennelor.Tools.CMSField("tutorial_data")]
		public TutorialElement[] TutorialElements { get; private set; }
	}

	public class TutorialElement : Rennelor.Tools.CMSDataCollection
	{
		/// <summary>
		/// Values follow declared order: Message 0, Popup 1, GiveUpgradeCoins 2.
		/// </summary>
		public enum MessageType
		{
			Message,
			Popup,
			GiveUpgradeCoins
		}

		[Rennelor.Tools.CMSField("message_type")]
		public MessageType messageType { get; private set; }

		/// <summary>
		/// Text holds inline wording, while TextRef points at a shared TutorialString record.
		/// </summary>
		[Rennelor.Tools.CMSField("text")]
		public string Text { get; private set; }

		[Rennelor.Tools.CMSField("text_ref")]
		[Rennelor.Tools.CMSReference]
		public TutorialString TextRef { get; private set; }
		
		[Rennelor.Tools.CMSField("position_x")]
		[Rennelor.Tools.CMSDefault(0f)]
		public float PositionX { get; private set; }

		[Rennelor.Tools.CMSField("position_y")]
		[Rennelor.Tools.CMSDefault(0f)]
		public float PositionY { get; private set; }

		[Rennelor.Tools.CMSField("radius")]
		[Rennelor.Tools.CMSDefault(0f)]
		public float Radius { get; private set; }
	}
}
