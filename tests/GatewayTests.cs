/*
 * Exercises the player's profile one job per test: each test boots the game in its own process
 * directory, drives the User through scene runs, levelling, purchases, brewing, analysis, beast
 * quests or saving, and checks balances, progress and the change events raised. Expected numbers
 * come from the loaded CMSData settings rather than fixed values, so the tests follow the content.
 * xUnit builds a new instance for every test, so each gets its own directory, which Dispose hands
 * back to TestGame.EndProcess. The Engine collection runs these tests one at a time with the other
 * engine tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMS;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using UnityEngine;
using Xunit;
using BeastQuestState = Unicorn.Gateway.Api.Dto.BeastQuestState;

// The player's profile as the program keeps it: MainController creates the User, loads it (no
// server), loads the bundled content and initialises it; each job then adds events that the
// gateway handlers apply to the snapshot, and profile.dat keeps it through a restart.
[Collection("Engine")]
public class GatewayTests : IDisposable
{
	/// <summary>
	/// Set once per test instance; Dispose passes this same path to TestGame.EndProcess.
	/// </summary>
	private readonly string _dir = TestGame.NewProcess();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	// Offline (the profile comes from profile.dat or is created new), in the case the scenes below
	// belong to, as entering it from the map sets it up.
	private static MainController Boot()
	{
		MainController main = TestGame.Boot();
		// Every test below works in hippogriff_01, so its chapter cache is set up before the User
		// is driven.
		main.CaseManager.InitChapterCache(main.CMSData.CasesData["hippogriff_01"]);
		return main;
	}

	/// <summary>
	/// Only the score varies between calls: the two found items, the 30 seconds left and the empty
	/// potion and multiplier arrays are fixed, so any difference between runs comes from the score.
	/// </summary>
	private static User.HosStatistics Stats(int score)
	{
		return new User.HosStatistics
		{
			Score = score,
			ItemsFound = new[] { new ItemFound { Id = "feather", TimeSeconds = 2f }, new ItemFound { Id = "saddle", TimeSeconds = 5f } },
			LocalTime = DateTime.Now,
			TimeRemainingSeconds = 30f,
			PotionsUsed = new string[0],
			MaxSecondsInMultiplier = new float[0]
		};
	}

	// A potion recipe the starting coins pay for.
	private static UpgradeDefinition AffordableRecipe(CMSData cms)
	{
		// First throws if no recipe fits the starting coins, which fails the test before anything
		// is bought.
		return cms.UpgradeDefinitionsData.Values.First(u => u.TypeSettings.Type == UpgradeDefinition.Types.potion_recipe && u.Cost <= cms.UserInitialSettings.SoftCurrency);
	}

	[Fact]
	public void NewUser_IsInitialisedFromTheContentsStartingValues()
	{
		MainController main = Boot();
		User user = main.User;
		UserInitialSettings start = main.CMSData.UserInitialSettings;

		// A new process directory has no saved profile, so the user is new and takes its values
		// from UserInitialSettings.
		Assert.True(user.NewUser);
		Assert.True(user.IsInitialised);
		Assert.Equal(start.Energy, user.CurrentEnergy);
		Assert.Equal(start.HardCurrency, user.GetHardCurrency());
		Assert.Equal(start.SoftCurrency, user.GetSoftCurrency());
		Assert.Equal(1, user.GetLevel());
		Assert.False(user.HasPlayerLevelUp());
		// At level 1 the experience a level needs is the first threshold.
		Assert.Equal(main.CMSData.PlayerXpSettings.LevelThresholds[0], user.GetXpInUserLevel());
	}

	[Fact]
	public void HiddenObjectScene_StartAndCompletion_SpendEnergyAndGrantStarsCoinsAndXpWithChangeEvents()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		Case tutorialCase = cms.CasesData["hippogriff_01"];
		HiddenObjectSceneDefinition scene = cms.HiddenObjectSceneDefinitionsData["hos_paddock"];
		UserInitialSettings start = cms.UserInitialSettings;
		// Each list records every firing of one event as old and new values (case id and total for
		// stars), so an assert can look for one exact transition.
		var energy = new List<(int, int)>();
		var coins = new List<(int, int)>();
		var stars = new List<(string, int)>();
		var levels = new List<(float, float)>();
		var processed = new List<DomainEvent>();
		user.OnEnergyChange += (o, n) => energy.Add((o, n));
		user.OnSoftCurrencyChange += (o, n) => coins.Add((o, n));
		user.OnStarTotalChange += (c, t) => stars.Add((c, t));
		user.OnLevelProgressChange += (o, n) => levels.Add((o, n));
		user.OnDomainEventProcessed += processed.Add;

		user.HosStarted(tutorialCase, scene);
		// Only the start charges energy; the check after completion shows that completing costs
		// nothing more.
		int energyAfterStart = start.Energy - cms.EnergySettings.HiddenObjectSceneSearchCost;
		Assert.Equal(energyAfterStart, user.CurrentEnergy);
		Assert.Contains((start.Energy, energyAfterStart), energy);

		const int score = 4000;
		user.HosCompleted(tutorialCase, scene, Stats(score));

		// Progress for this scene starts at 0, so the delta is the whole progress and its integer
		// part the whole stars; a delta of 2.6 would count 2 stars.
		float starProgress = HiddenObjectSceneDefinitionUtils.CalculateStarDeltaForScore(scene, 0f, score);
		int starsEarned = Mathf.FloorToInt(starProgress);
		Assert.True(starsEarned > 0);
		Assert.Equal(starProgress, user.GetStarProgress(tutorialCase.Id, scene));
		Assert.Equal(starsEarned, user.GetStarsForCase(tutorialCase.Id));
		Assert.Equal(score, user.GetHiddenObjectHighScore(tutorialCase.Id, scene));
		// Integer division: with a divisor of 1000, a score of 4000 pays 4 coins, and 4500 would
		// also pay 4.
		int coinsAfter = start.SoftCurrency + score / cms.PlayerSoftCurrencySettings.HiddenObjectScoreRewardDivisor;
		Assert.Equal(coinsAfter, user.GetSoftCurrency());
		// Experience is the integer quotient of score and SearchScoreDivider, then divided as a
		// float by the first threshold to give the fraction of level 1 earned; comparing to 4
		// digits absorbs float rounding.
		float progress = (float)(score / cms.PlayerXpSettings.SearchScoreDivider) / cms.PlayerXpSettings.LevelThresholds[0];
		Assert.Equal(progress, user.GetLevelProgress(), 4);
		Assert.Equal(energyAfterStart, user.CurrentEnergy);

		Assert.Contains((start.SoftCurrency, coinsAfter), coins);
		Assert.Contains((tutorialCase.Id, starsEarned), stars);
		// One completion raises exactly one level-progress change.
		Assert.Single(levels);
		Assert.Equal(progress, levels[0].Item2, 4);
		// Exactly two domain events are processed, the start before the completion.
		Assert.Equal(new[] { typeof(SceneStarted), typeof(SceneCompleted) }, processed.Select(e => e.GetType()));

		// A worse run keeps the high score and adds only the progress its score earns.
		user.HosStarted(tutorialCase, scene);
		user.HosCompleted(tutorialCase, scene, Stats(500));
		Assert.Equal(score, user.GetHiddenObjectHighScore(tutorialCase.Id, scene));
		// CalculateStarDeltaForScore takes the progress already held as input, so the second delta
		// is asked for at starProgress and added to it.
		Assert.Equal(starProgress + HiddenObjectSceneDefinitionUtils.CalculateStarDeltaForScore(scene, starProgress, 500), user.GetStarProgress(tutorialCase.Id, scene), 4);
	}

	[Fact]
	public void Experience_PastALevelThreshold_LevelsUpAndTheLevelUpGrantsEnergy()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		int[] thresholds = cms.PlayerXpSettings.LevelThresholds;
		Case tutorialCase = cms.CasesData["hippogriff_01"];
		HiddenObjectSceneDefinition scene = cms.HiddenObjectSceneDefinitionsData["hos_paddock"];

		// Enough experience for the whole first level and half of the second.
		int xp = thresholds[0] + thresholds[1] / 2;
		user.HosStarted(tutorialCase, scene);
		// Multiplying by SearchScoreDivider makes the score's integer quotient exactly xp. With
		// thresholds 100 and 200, xp is 100 + 100 = 200 and progress is 1 + 100/200 = 1.5.
		user.HosCompleted(tutorialCase, scene, Stats(xp * cms.PlayerXpSettings.SearchScoreDivider));

		Assert.Equal(2, user.GetLevel());
		Assert.Equal(1.5f, user.GetLevelProgress(), 4);
		Assert.Equal(thresholds[1] / 2, user.GetCurrentXpInLevel());
		Assert.Equal(thresholds[1], user.GetXpInUserLevel());
		// The level is already 2, but the level-up stays pending until LevelUserUp is called.
		Assert.True(user.HasPlayerLevelUp());

		int energy = user.CurrentEnergy;
		user.LevelUserUp();
		Assert.False(user.HasPlayerLevelUp());
		// The reward stops at HardCap: energy 95, a reward of 10 and a cap of 100 end at 100.
		Assert.Equal(energy + Math.Min(cms.EnergySettings.EnergyRewardedPerLevelUp, cms.EnergySettings.HardCap - energy), user.CurrentEnergy);
	}

	[Fact]
	public void UpgradePurchase_SpendsCoinsUnlocksTheRecipeAndRefusesWhenCoinsAreShort()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		UserInitialSettings start = cms.UserInitialSettings;
		UpgradeDefinition recipe = AffordableRecipe(cms);
		Potion potion = recipe.TypeSettings.PotionToUnlock;
		var coins = new List<(int, int)>();
		user.OnSoftCurrencyChange += (o, n) => coins.Add((o, n));

		Assert.False(user.HasPotionReceipe(potion));
		// Buying moves the cost into the spent total and unlocks the potion, but leaves the potion
		// and ingredient counts at their starting values.
		user.BuyUpgrade(recipe);

		Assert.True(user.IsUpgradePurchased(recipe));
		Assert.True(user.HasPotionReceipe(potion));
		Assert.Equal(start.SoftCurrency - recipe.Cost, user.GetSoftCurrency());
		Assert.Equal(recipe.Cost, user.TotalSoftCurrencySpent());
		Assert.Equal(start.Potions, user.GetNumPotions(potion));
		foreach (PotionIngredient ingredient in potion.Ingredients)
			Assert.Equal(start.PotionIngredients, user.GetNumPotionIngredients(ingredient));
		Assert.Contains((start.SoftCurrency, start.SoftCurrency - recipe.Cost), coins);

		// An unbought upgrade dearer than the coins left; First fails the test if the content has
		// none.
		UpgradeDefinition tooDear = cms.UpgradeDefinitionsData.Values.First(u => !user.IsUpgradePurchased(u) && u.Cost > user.GetSoftCurrency());
		// Any exception type counts; the asserts after it show a refused purchase changes neither
		// ownership nor the balance.
		Assert.ThrowsAny<Exception>(() => user.BuyUpgrade(tooDear));
		Assert.False(user.IsUpgradePurchased(tooDear));
		Assert.Equal(start.SoftCurrency - recipe.Cost, user.GetSoftCurrency());
	}

	[Fact]
	public void PotionBrew_UsesOneOfEachIngredientAndAddsOnePotion()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		UserInitialSettings start = cms.UserInitialSettings;
		UpgradeDefinition recipe = AffordableRecipe(cms);
		Potion potion = recipe.TypeSettings.PotionToUnlock;
		user.BuyUpgrade(recipe);
		Assert.True(start.PotionIngredients > 0, "the content gives no ingredients with a recipe, so nothing can be brewed");
		// Every ingredient starts at the same count, so the number of brews possible equals that
		// count.
		Assert.Equal(start.PotionIngredients, user.CountBrewablePotions(potion));

		user.BrewPotion(potion);

		Assert.Equal(start.Potions + 1, user.GetNumPotions(potion));
		foreach (PotionIngredient ingredient in potion.Ingredients)
			Assert.Equal(start.PotionIngredients - 1, user.GetNumPotionIngredients(ingredient));
		// One brew takes one of each ingredient, so the brewable count drops by exactly one.
		Assert.Equal(start.PotionIngredients - 1, user.CountBrewablePotions(potion));
	}

	[Fact]
	public void Analysis_RunsItsTimer_SkippingForGemsEndsItAndCompletingRecordsTheTask()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		Case tutorialCase = cms.CasesData["hippogriff_01"];
		// The first analysis element in the case flow; First fails the test if the case has none.
		CaseElement analysis = tutorialCase.CaseFlow.First(e => e.CaseAction.ActionType == CaseAction.SceneType.Analysis);
		UserInitialSettings start = cms.UserInitialSettings;

		// No timer exists before the element is started.
		Assert.Null(user.GetAnalysisTimeRemaining(tutorialCase, analysis));
		user.StartCaseElement(tutorialCase, analysis);
		Assert.True(user.IsAnalysisInProgress(tutorialCase, analysis));
		// Remaining time is in whole seconds, from 1 up to the analysis minutes in seconds rounded
		// up: 1.5 minutes allows up to 90.
		Assert.InRange(user.GetAnalysisTimeRemaining(tutorialCase, analysis).Value, 1, Mathf.CeilToInt(60f * analysis.CaseAction.AnalysisDefinition.TimeToAnalyseMins));
		int cost = user.CalculateSkipCost(tutorialCase, analysis);
		Assert.True(cost > 0);

		// The quoted cost is paid in hard currency.
		user.SkipCaseElement(tutorialCase, analysis, cost);
		Assert.Equal(start.HardCurrency - cost, user.GetHardCurrency());
		// A skipped analysis stays in progress with its time up, to be collected.
		Assert.True(user.IsAnalysisInProgress(tutorialCase, analysis));
		Assert.True(user.GetAnalysisTimeRemaining(tutorialCase, analysis) <= 0);
		// With no time left, skipping costs nothing.
		Assert.Equal(0, user.CalculateSkipCost(tutorialCase, analysis));

		user.CompleteCaseElement(tutorialCase, analysis);
		Assert.True(user.HasCompletedCaseElement(tutorialCase, analysis));
		Assert.False(user.IsCaseElementAvailable(tutorialCase, analysis));
		// Completion pays the element's soft currency once and the element is no longer offered.
		Assert.Equal(start.SoftCurrency + user.GetSoftCurrencyForCaseElement(analysis), user.GetSoftCurrency());
		Assert.False(user.AllCaseElementsComplete(tutorialCase));
	}

	[Fact]
	public void BeastQuest_MetThenCollected_MovesThroughItsStatesAndPaysItsGems()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		// The null check passes over quests that belong to no case.
		Quest quest = cms.QuestsData.Values.First(q => q.Case != null && q.Case.Id == "hippogriff_01");
		Case questCase = quest.Case;
		user.HosStarted(questCase, cms.HiddenObjectSceneDefinitionsData["hos_paddock"]);

		Assert.Null(user.GetQuestState(quest));
		user.StartBeastQuest(questCase, quest);
		Assert.Equal(BeastQuestState.Incomplete, user.GetQuestState(quest));
		// Partial progress is counted, then the reset returns it to 0 before the full count is
		// met.
		user.MetBeastQuestCondition(questCase, quest, 1);
		Assert.Equal(1, user.GetQuestProgress(quest));
		user.ResetBeastQuestConditions(questCase, quest);
		Assert.Equal(0, user.GetQuestProgress(quest));
		user.MetBeastQuestCondition(questCase, quest, quest.Count);
		// The state becomes Complete only through this call, after progress has reached
		// quest.Count.
		user.AllQuestConditionsMet(questCase, quest);
		Assert.Equal(BeastQuestState.Complete, user.GetQuestState(quest));
		// A completed quest counts as unclaimed in its tier until its reward is accepted.
		Assert.Equal(1, user.GetUnclaimedQuests(questCase, quest.Tier));

		int gems = user.GetHardCurrency();
		// Accepting pays quest.Reward in hard currency and takes the quest out of the unclaimed
		// count.
		user.AcceptQuestReward(questCase, quest);
		Assert.Equal(BeastQuestState.CompleteAndRewarded, user.GetQuestState(quest));
		Assert.Equal(gems + quest.Reward, user.GetHardCurrency());
		Assert.Equal(0, user.GetUnclaimedQuests(questCase, quest.Tier));
	}

	[Fact]
	public void Profile_SavedToProfileDat_LoadsBackIntoANewUserUnchanged()
	{
		MainController main = Boot();
		User user = main.User;
		CMSData cms = main.CMSData;
		Case tutorialCase = cms.CasesData["hippogriff_01"];
		HiddenObjectSceneDefinition scene = cms.HiddenObjectSceneDefinitionsData["hos_paddock"];
		// Case progress, star progress, coins, an upgrade and a tutorial flag are all changed, so
		// the saved profile holds each kind of data.
		user.StartCaseElement(tutorialCase, tutorialCase.CaseFlow[0]);
		user.CompleteCaseElement(tutorialCase, tutorialCase.CaseFlow[0]);
		user.HosStarted(tutorialCase, scene);
		user.HosCompleted(tutorialCase, scene, Stats(4000));
		user.BuyUpgrade(cms.UpgradeDefinitionsData.Values.First(u => u.Cost <= user.GetSoftCurrency()));
		user.TutorialSequenceViewed("case_select");

		// The save coroutine writes the profile at the end of the frame.
		EngineHost.RunFrames(2);
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "profile.dat")));

		// A second User reads the saved file; RunUntil drives frames until Load's callback sets
		// loaded.
		var reloaded = new User();
		reloaded.Init(main);
		bool loaded = false;
		reloaded.Load(() => loaded = true);
		TestGame.RunUntil(() => loaded);
		// The content settings are given to the reloaded user after loading and before any getter
		// is read.
		reloaded.SettingsProvider = cms;

		Assert.False(reloaded.NewUser);
		Assert.True(reloaded.IsInitialised);
		// The dump compares the whole stored profile; the asserts after it check values as the
		// getters return them.
		Assert.Equal(user.GetProfileDump(), reloaded.GetProfileDump());
		Assert.Equal(user.GetSoftCurrency(), reloaded.GetSoftCurrency());
		Assert.Equal(user.CurrentEnergy, reloaded.CurrentEnergy);
		Assert.Equal(user.GetStarProgress(tutorialCase.Id, scene), reloaded.GetStarProgress(tutorialCase.Id, scene));
		// Only the one completed element is in the case's progress.
		Assert.Equal(new HashSet<string> { tutorialCase.CaseFlow[0].Id }, reloaded.GetCaseProgress(tutorialCase.Id));
		Assert.True(reloaded.IsTutorialSequenceViewed("case_select"));
	}
}
