using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CMS;
using Popups;
using Prime31;
using TMPro;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Store;
using UnityEngine;
using Xunit;

// The store and energy as the player reaches them: the stats bar's buttons open the store, whose
// pages build their offer buttons from the content; gem offers go through the billing stand-in
// (unpaid unless a test pays) and the server's receipt check (refused), energy and potion offers
// are paid in gems; energy regains over time and running out of it offers a refill, guided the
// first time.
[Collection("Engine")]
public class StoreTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();
	private GameServer.Server _server;

	public void Dispose()
	{
		GoogleIABStandIn.PurchasesSucceedForTest = false;
		GoogleIAB.consumeProduct("com.local.game.gems_m");
		if (_server != null) _server.Stop();
		TestGame.EndProcess(_dir);
	}

	// The game booted (offline unless a server is given) to where a scene shows the stats bar,
	// with the store manager started as the startup does once the content is loaded.
	private MainController Boot(bool online = false)
	{
		_server = online ? TestGame.StartServer() : null;
		MainController main = TestGame.Boot(_server, _events);
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);
		EngineHost.RunFrames(5);
		return main;
	}

	// A button, once trails and prompt animations let it take taps (or, where it is locked, takes none).
	private static void Tap(string button, bool takes = true)
	{
		TestGame.RunUntil(() => tk2dUIManager.Instance.enabled && GameObject.Find(button) != null);
		EngineHost.RunFrames(10);
		Assert.True(EngineHost.Click(button) == takes, button);
	}

	// An offer button that a store page built from its template at run time.
	private static void TapOffer<TPanel>(string offerId) where TPanel : Component
	{
		TestGame.RunUntil(() => tk2dUIManager.Instance.enabled && UnityEngine.Object.FindObjectOfType<TPanel>() != null);
		UnityEngine.Object.FindObjectOfType<TPanel>().GetComponentsInChildren<ShopItemButton>().Single(b => b.Id == offerId).GetComponent<tk2dUIItem>().SimulateClick();
	}

	// A private field of a game object's component, as a scene file wires it.
	private static T Field<T>(object component, string name)
	{
		return (T)component.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
	}

	// The game prompt on screen, by the string id of its title (null: none).
	private static void AssertPrompt(string titleId)
	{
		EngineHost.RunFrames(10);
		PopupController.PopupQueue game = MainController.Instance.PopupController.Game;
		string title = game.IsPromptVisible() ? ((TextMeshPro)typeof(PopupUI).GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.CurrentPrompt)).text : null;
		Assert.Equal(titleId == null ? null : Localisation.Localiser.Localise(titleId), title);
	}

	// The store's one panel on show, as its page index (gems, energy, potions, offers).
	private static int Page()
	{
		EngineHost.RunFrames(2);
		string[] panels = { "GemsPanel", "EnergyPanel", "PotionsPanel", "OffersPanel" };
		return Enumerable.Range(0, 4).Single(i => GameObject.Find(panels[i]) != null);
	}

	// Energy spent as starting searches of the first case spends it.
	private static void SpendEnergy(User user, int down)
	{
		Case tutorialCase = MainController.Instance.CMSData.CasesData["hippogriff_01"];
		while (user.CurrentEnergy > down)
		{
			user.HosStarted(tutorialCase, tutorialCase.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition);
		}
	}

	// A search of the first case with that score, which brings its experience (20000: level 2).
	private static void Search(MainController main, int score)
	{
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		HiddenObjectSceneDefinition scene = tutorialCase.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition;
		main.CaseManager.InitChapterCache(tutorialCase);
		main.User.HosStarted(tutorialCase, scene);
		main.User.HosCompleted(tutorialCase, scene, new User.HosStatistics { Score = score, ItemsFound = new ItemFound[0], LocalTime = DateTime.Now, PotionsUsed = new string[0], MaxSecondsInMultiplier = new float[0] });
	}

	// The upgrades of the skill tree's tiers from..to - 1 (0-based) learnt, free as the tree's
	// tutorial buys them.
	private static void Learn(MainController main, int from, int to)
	{
		foreach (UpgradeDefinition upgrade in main.CMSData.SkillTreeData["skill_tree"].SkillTreeArray.Take(to).Skip(from).SelectMany(t => t.UpgradesForTier))
		{
			main.User.BuyUpgrade(upgrade, true);
		}
	}

	// The store paged by its arrows to the next page and back.
	private static void PageAwayAndBack()
	{
		Tap("RightArrow");
		EngineHost.RunFrames(40);
		Tap("LeftArrow");
		EngineHost.RunFrames(40);
	}

	private static void BuyEnergy(string offerId)
	{
		TapOffer<EnergyPanel>(offerId);
		AssertPrompt("are_you_sure");
		Tap("Confirm");
		AssertPrompt("purchase_confirmation_title");
		Tap("SingleConfirm");
	}

	[Fact]
	public void StatsBarButtons_OpenTheStoreAtTheirPage_CloseButtonClosesIt()
	{
		MainController main = Boot();
		Vector3 bar = main.GetUserStatUI().transform.position;

		Tap("ReplenishEnergyButton");
		Assert.True(main.StoreManager.IsOpen());
		Assert.Equal((int)StoreManager.Sections.Energy, Page());
		Assert.Equal(-11f, main.GetUserStatUI().transform.position.z);
		Tap("CloseButton");
		TestGame.RunUntil(() => !main.StoreManager.IsOpen());
		Assert.Equal(bar, main.GetUserStatUI().transform.position);

		Tap("AddHCButton");
		Assert.Equal((int)StoreManager.Sections.Gems, Page());
		Tap("CloseButton");
		TestGame.RunUntil(() => !main.StoreManager.IsOpen());
		Tap("StoreButton");
		Assert.Equal((int)StoreManager.Sections.Offers, Page());
		// The arrows page through the panels, wrapping round.
		Tap("RightArrow");
		EngineHost.RunFrames(40);
		Assert.Equal((int)StoreManager.Sections.Gems, Page());
		Tap("LeftArrow");
		EngineHost.RunFrames(40);
		Assert.Equal((int)StoreManager.Sections.Offers, Page());
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void EnergyPage_ConfirmedOfferIsPaidInGemsOnceThePurchasedPopupIsDismissed()
	{
		MainController main = Boot();
		SpendEnergy(main.User, 10);
		Tap("ReplenishEnergyButton");

		TapOffer<EnergyPanel>("energy_m");
		Tap("Confirm");
		Assert.Equal(10, main.User.CurrentEnergy);
		Tap("SingleConfirm");
		Assert.Equal(40, main.User.CurrentEnergy);
		Assert.Equal(25, main.User.GetHardCurrency());
		InGameStoreOfferPurchased purchase = _events.OfType<InGameStoreOfferPurchased>().Single();
		Assert.Equal(("energy_m", 25, 50), (purchase.StoreOfferId, purchase.HardCurrencySpent, purchase.HardCurrencyPreviousBalance));
		Assert.Equal(30, _events.OfType<EnergyGranted>().Single().Quantity);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void EnergyPage_WithoutEnoughGemsOffersTheGemsPage()
	{
		MainController main = Boot();
		Tap("ReplenishEnergyButton");
		BuyEnergy("energy_l");
		Assert.Equal(5, main.User.GetHardCurrency());

		TapOffer<EnergyPanel>("energy_s");
		AssertPrompt("not_enough_hard_currency_popup_title");
		Tap("Confirm");
		Assert.Equal((int)StoreManager.Sections.Gems, Page());
		Assert.Equal(90, main.User.CurrentEnergy);
		Assert.Single(_events.OfType<InGameStoreOfferPurchased>());
	}

	[Fact]
	public void GemsPage_UnpaidPurchaseShowsTheFailurePopupAndGrantsNothing()
	{
		MainController main = Boot();
		Tap("AddHCButton");

		TapOffer<GemsPanel>("gems_m");
		AssertPrompt("are_you_sure");
		Tap("Confirm");
		AssertPrompt("connection_error");
		Tap("SingleConfirm");
		EngineHost.RunFrames(10);
		Assert.Equal(50, main.User.GetHardCurrency());
		Assert.True(UnityEngine.Object.FindObjectOfType<GemsPanel>().GetComponentsInChildren<GemButton>().All(b => b.GetComponent<Collider>().enabled));
		Assert.Empty(EngineHost.Exceptions);
	}

	// The server's answer 453 (receipt not verified) is final: the purchase is consumed and
	// reported as an invalid receipt, not retried as a connection error.
	[Fact]
	public void GemsPage_PaidPurchaseRefusedByTheServerIsConsumedWithoutGems()
	{
		MainController main = Boot(online: true);
		GoogleIABStandIn.PurchasesSucceedForTest = true;
		Tap("AddHCButton");

		TapOffer<GemsPanel>("gems_m");
		Tap("Confirm");
		EngineHost.RunFrames(10);
		bool consumed = false;
		Action<GooglePurchase> onConsumed = purchase => consumed = purchase.productId == "com.local.game.gems_m";
		GoogleIABManager.consumePurchaseSucceededEvent += onConsumed;
		TestGame.RunUntil(() => consumed || main.PopupController.Game.IsPromptVisible());
		GoogleIABManager.consumePurchaseSucceededEvent -= onConsumed;
		Assert.True(consumed);
		AssertPrompt(null);
		Assert.Equal(50, main.User.GetHardCurrency());
	}

	// The bundle sells only in the state the Potions page shows for it: below the tier of its last
	// recipe (level 6) it is locked and takes no tap, also when its page comes back; at that level
	// with its recipes learnt it is bought with gems, as the energy is.
	[Fact]
	public void OffersPage_PotionBundleTakesNoTapUntilItsRecipesAreLearnt_ThenItAndEnergyAreBoughtWithGems()
	{
		MainController main = Boot();
		Search(main, 20000);
		main.User.TutorialSequenceViewed("upgrades");
		Tap("StoreButton");
		Tap("BundleButton", false);
		AssertPrompt(null);
		PageAwayAndBack();
		Tap("BundleButton", false);
		AssertPrompt(null);

		Search(main, 130000);
		Assert.Equal(6, main.User.GetLevel());
		Learn(main, 0, 6);
		SpendEnergy(main.User, 20);
		PageAwayAndBack();
		Tap("BundleButton");
		Tap("Confirm");
		Tap("SingleConfirm");
		Assert.Equal(15, main.User.GetHardCurrency());
		Assert.All(new[] { "wit_sharpening", "memory_enhancing", "invigoration" }, id => Assert.Equal(1, main.User.GetNumPotions(main.CMSData.PotionData[id])));

		Tap("EnergyForHCButton");
		Tap("Confirm");
		Tap("SingleConfirm");
		Assert.Equal(5, main.User.GetHardCurrency());
		Assert.Equal(30, main.User.CurrentEnergy);
		Assert.Equal(new[] { "potion_bundle", "energy_s" }, _events.OfType<InGameStoreOfferPurchased>().Select(e => e.StoreOfferId));
		Assert.Empty(EngineHost.Exceptions);
	}

	// At level 6 with a bundle recipe still to learn, the bundle opens the upgrade tree at the
	// first recipe not learnt; the other recipes learnt while it is open, closing it sets the
	// bundle's state again and the bundle goes to the buy prompt.
	[Fact]
	public void OffersPage_BundleReadyToUnlockOpensTheTreeAtItsFirstRecipeNotLearnt_ClosingItSetsItsStateAgain()
	{
		MainController main = Boot();
		Search(main, 150000);
		Learn(main, 0, 2);
		main.User.TutorialSequenceViewed("upgrades");
		Tap("StoreButton");

		Tap("BundleButton");
		SkillTreeUI tree = null;
		TestGame.RunUntil(() => (tree = UnityEngine.Object.FindObjectOfType<SkillTreeUI>()) != null && UnityEngine.Object.FindObjectOfType<StoreUI>() == null);
		Assert.Equal(main.CMSData.UpgradeDefinitionsData["potion_recipe_02"].Name, Field<TextMeshPro>(tree, "SelectedUpgradeNameLabel").text);
		Learn(main, 2, 6);
		Field<tk2dUIItem>(tree, "CloseButton").SimulateClick();
		Tap("BundleButton");
		AssertPrompt("are_you_sure");
		Assert.Empty(EngineHost.Exceptions);
	}

	// Potions whose recipe tier is bought can be bought with gems; potions above the player's
	// level take no taps.
	[Fact]
	public void PotionsPage_UnlockedPotionIsBoughtWithGems_LockedOneTakesNoTap()
	{
		MainController main = Boot();
		// Level 2, the first recipe's tier, and that tier learnt.
		Search(main, 20000);
		Assert.Equal(2, main.User.GetLevel());
		Learn(main, 0, 2);
		main.User.TutorialSequenceViewed("upgrades");
		main.StoreManager.Open(StoreManager.Sections.Potions);
		EngineHost.RunFrames(5);

		TapOffer<PotionsPanel>("potion_memory");
		AssertPrompt(null);
		TapOffer<PotionsPanel>("potion_wit");
		Tap("Confirm");
		Tap("SingleConfirm");
		Assert.Equal(1, main.User.GetNumPotions(main.CMSData.PotionData["wit_sharpening"]));
		Assert.Equal(35, main.User.GetHardCurrency());
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void StarterPack_OpensFromItsButtonOnceItsCaseIsStarted_UnpaidPurchaseClosesItAndItStaysOnOffer()
	{
		MainController main = TestGame.Boot(null, _events);
		SpendEnergy(main.User, 29);
		Assert.True(StarterPack.IsStarterPackAvailable());
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);

		Tap("StarterPackStoreButton");
		Tap("StarterPackButton");
		AssertPrompt("are_you_sure");
		Tap("Confirm");
		AssertPrompt("connection_error");
		Tap("SingleConfirm");
		TestGame.RunUntil(() => GameObject.Find("StarterPackUI") == null);
		Assert.True(StarterPack.IsStarterPackAvailable());
		Assert.Equal(50, main.User.GetHardCurrency());
		Assert.Empty(EngineHost.Exceptions);
	}

	// Redeemed elsewhere while its screen is open: Buy tells it is bought, OK closes the screen
	// and hands back the back action that was in place.
	[Fact]
	public void StarterPack_RedeemedWhileOpen_OkOnTheAlreadyBoughtPopupRestoresTheBackAction()
	{
		MainController main = TestGame.Boot(null, _events);
		SpendEnergy(main.User, 29);
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);
		System.Action back = main.AndroidBackButton.GetCurrentAndroidBackButton();

		Tap("StarterPackStoreButton");
		main.User.GetStarterPacks().Add("starter_pack_01");
		Tap("StarterPackButton");
		AssertPrompt("purchase_failed");
		Tap("SingleConfirm");
		TestGame.RunUntil(() => GameObject.Find("StarterPackUI") == null);
		Assert.Equal(back, main.AndroidBackButton.GetCurrentAndroidBackButton());
		Assert.Empty(EngineHost.Exceptions);
	}

	// The case start time is kept in UTC: west of Greenwich the pack is on offer from the start
	// and runs its full three days.
	[Fact]
	public void StarterPack_IsOnOfferForThreeDaysFromTheCaseStartInAnyTimeZone()
	{
		string zone = Environment.GetEnvironmentVariable("TZ");
		Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
		TimeZoneInfo.ClearCachedData();
		try
		{
			MainController main = Boot();
			SpendEnergy(main.User, 29);
			Assert.True(StarterPack.IsStarterPackAvailable());
		}
		finally
		{
			Environment.SetEnvironmentVariable("TZ", zone);
			TimeZoneInfo.ClearCachedData();
		}
	}

	[Fact]
	public void Energy_RegainsAPointPerRechargeIntervalUpToTheMaximum_CommittedWithTheNextEvent()
	{
		MainController main = Boot();
		SpendEnergy(main.User, 25);
		// The profile as it would be 12 minutes later.
		var snapshot = (UserProfileAggregateSnapshot)typeof(User).GetField("_persistentSnapshot", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main.User);
		snapshot.EnergyLastModified = snapshot.EnergyLastModified.AddMinutes(-12);

		Assert.Equal(27, main.User.CurrentEnergy);
		Assert.InRange(main.User.CalculateSecondsUntilNextRecharge(), 178, 180);
		Assert.Equal(900, main.User.CalculateSecondsUntilEnergyFull());
		EngineHost.RunFrames(40);
		Assert.Equal("27/30", ((TextMeshPro)typeof(UserStatUI).GetField("EnergyBarText", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main.GetUserStatUI())).text);

		SpendEnergy(main.User, 26);
		Assert.Equal(2, _events.OfType<EnergyRecharged>().Single().EnergyDelta);
		Assert.Equal(22, main.User.CurrentEnergy);

		snapshot.EnergyLastModified = snapshot.EnergyLastModified.AddHours(-2);
		Assert.Equal(30, main.User.CurrentEnergy);
		Assert.Equal(0, main.User.CalculateSecondsUntilNextRecharge());
	}

	// The first time out of energy, the guided purchase refills energy without charging the
	// gems it shows; later, "buy more" opens the ordinary store, which charges them.
	[Fact]
	public void OutOfEnergy_FirstBuyMoreIsAGuidedFreeRefill_LaterOnesChargeGems()
	{
		MainController main = Boot();
		SpendEnergy(main.User, 4);
		main.PopupController.Game.ShowNotEnoughEnergyPopup("hippogriff_01_scene", null);
		AssertPrompt("not_enough_energy_popup_title");
		Tap("Confirm");
		TestGame.RunUntil(() => main.StoreManager.IsOpen());
		Tap("ContinueButton");
		BuyEnergy("energy_m");
		Assert.Equal(30, main.User.CurrentEnergy);
		Assert.Equal(50, main.User.GetHardCurrency());
		Tap("ContinueButton");
		TestGame.RunUntil(() => !main.StoreManager.IsOpen());
		Assert.True(main.User.IsTutorialSequenceViewed("energy_purchase"));

		SpendEnergy(main.User, 4);
		main.PopupController.Game.ShowNotEnoughEnergyPopup("hippogriff_01_scene", null);
		Tap("Confirm");
		BuyEnergy("energy_m");
		Assert.Equal(25, main.User.GetHardCurrency());
		Assert.Equal(30, _events.OfType<EnergyGranted>().Last().Quantity);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void OutOfEnergy_CancelOffersToAskFriendsForEnergy()
	{
		MainController main = Boot();
		Cheats.Instance.DisableTutorial = true;
		main.PopupController.Game.ShowNotEnoughEnergyPopup("hippogriff_01_scene", null);
		Tap("Cancel");
		AssertPrompt("request_energy_popup_title");
		Assert.False(main.StoreManager.IsOpen());
	}
}
