/*
 * Builds the hidden-object scene entries shown for a case and records in SessionState which scenes
 * and bonus scenes the player has unlocked this session. RegisterUnlockedScenesForCase only ever
 * adds to SessionState's UnlockedScenes and UnlockedBonusScenes. The entry builders read those
 * same sets to decide the IsRecentlyUnlocked flag, so the order of calls matters. Building entries
 * before registering marks newly unlocked scenes as recently unlocked. Registering first clears
 * that flag for them, unless the AlwaysShowUnlockAnimations cheat is on. Regular scenes come from
 * the current case's flow, while bonus scenes unlock on the case's total stars.
 */
using System;
using System.Collections.Generic;
using CMS;
using Rennelor;

namespace Unicorn
{
	public class HOSUtils
	{
		/// <summary>
		/// Walks the case flow and adds each scene whose element is unlocked by the case's
		/// completed ids to the session set. A scene used by several flow elements is added by the
		/// first unlocked one and skipped afterwards through the Contains check. Locked scenes are
		/// left out until a later call finds them unlocked.
		/// </summary>
		public static void RegisterUnlockedScenesForCase(Case caseDef)
		{
			for (int i = 0; i < caseDef.CaseFlow.Length; i++) {
				CaseElement element = caseDef.CaseFlow [i];
				HiddenObjectSceneDefinition hosDef = element.CaseAction.HiddenObjectSceneDefinition;

				if (hosDef != null) {
					if (SessionState.Instance.UnlockedScenes.Contains (hosDef)) {
						// Already unlocked this session
						continue;
					}

					HashSet<string> completedIds = MainController.Instance.User.GetCaseProgress (caseDef.Id);
					bool elementIsUnlocked = CaseManagerUtils.IsCaseElementUnlocked (element, completedIds);
					if (elementIsUnlocked) {
						SessionState.Instance.UnlockedScenes.Add (hosDef);
					}
				}
			}

			for (int i = 0; i < caseDef.BonusScenes.Length; i++) {
				HiddenObjectBonusScene bonusScene = caseDef.BonusScenes [i];
				if (SessionState.Instance.UnlockedBonusScenes.Contains (bonusScene)) {
					// Already unlocked bonus scene in this session
					continue;
				}

				// A bonus scene unlocks once the stars earned across the case reach its threshold,
				// or when the cheat forces it. For example, with StarsToUnlock 10, 12 stars earned
				// unlocks it, while 9 leaves it locked.
				bool unlocked = (MainController.Instance.User.GetAllStarsEarnedForCase (caseDef.Id) >= bonusScene.StarsToUnlock) || Cheats.Instance.UnlockAllBonusScenes;
				if (unlocked) {
					SessionState.Instance.UnlockedBonusScenes.Add (bonusScene);
				}
			}
		}

		/// <summary>
		/// Fills in the given entry list using all the HOS scenes belonging to the current case
		/// </summary>
		public static void AddScenesToEntryList (List<HiddenObjectSceneEntry> entryList, CaseElement[] availableTasks)
		{
			Case currentCase = MainController.Instance.CaseManager.GetCurrentCase ();

			// Sets collapse a scene that appears in several flow elements into a single entry.
			HashSet<HiddenObjectSceneDefinition> allSceneDefinitions = new HashSet<HiddenObjectSceneDefinition> ();
			HashSet<HiddenObjectSceneDefinition> unlockedSceneDefinitions = new HashSet<HiddenObjectSceneDefinition> ();

			for (int i = 0; i < currentCase.CaseFlow.Length; i++) {
				CaseElement element = currentCase.CaseFlow [i];
				HiddenObjectSceneDefinition hosDef = element.CaseAction.HiddenObjectSceneDefinition;

				if (hosDef != null) {
					// Every scene goes into the full set, so the later ExceptWith leaves only
					// scenes that no unlocked element uses. A scene shared by a locked and an
					// unlocked element therefore counts as unlocked.
					allSceneDefinitions.Add (hosDef);

					HashSet<string> completedIds = MainController.Instance.User.GetCaseProgress (currentCase.Id);
					bool elementIsUnlocked = CaseManagerUtils.IsCaseElementUnlocked (element, completedIds);
					if (elementIsUnlocked) {
						unlockedSceneDefinitions.Add (element.CaseAction.HiddenObjectSceneDefinition);
					}
				}
			}

			// What remains after removing the unlocked scenes are the locked ones
			allSceneDefinitions.ExceptWith (unlockedSceneDefinitions);

			HashSet<HiddenObjectSceneDefinition> scenesWithNewEvidence = new HashSet<HiddenObjectSceneDefinition>();

			// Hidden-object tasks currently available mark their scenes as having new evidence;
			// other action types are ignored.
			foreach (CaseElement availableTask in availableTasks)
			{
				if (availableTask.CaseAction.ActionType == CaseAction.SceneType.HiddenObject)
				{
					scenesWithNewEvidence.Add(availableTask.CaseAction.HiddenObjectSceneDefinition);
				}
			}

			// Unlocked entries are appended before locked ones; within each group the order
			// follows HashSet enumeration, not flow order.
			AddScenesToEntryList (entryList, unlockedSceneDefinitions, scenesWithNewEvidence, false);
			AddScenesToEntryList (entryList, allSceneDefinitions, scenesWithNewEvidence, true);
		}

		/// <summary>
		/// Appends one entry per definition, all with the same locked state; the new-evidence set
		/// is consulted only for unlocked entries.
		/// </summary>
		public static void AddScenesToEntryList (
			List<HiddenObjectSceneEntry> entryList,
			HashSet<HiddenObjectSceneDefinition> sceneDefinitions,
			HashSet<HiddenObjectSceneDefinition> scenesWithNewEvidence,
			bool locked
		)
		{
			// Their score is in the user object
			User user = MainController.Instance.User;

			string caseId = MainController.Instance.CaseManager.GetCurrentCase ().Id;

			foreach (HiddenObjectSceneDefinition sceneDefinition in sceneDefinitions) {
				// Recently unlocked means not yet in the session's unlocked set (or the cheat is
				// on); GetHiddenObjectSceneEntryFlags ignores it for locked scenes.
				HiddenObjectSceneEntry.Flag flags = GetHiddenObjectSceneEntryFlags (
					locked,
					user.IsHiddenObjectScenePlayed (caseId, sceneDefinition.Id),
					false,
					Cheats.Instance.AlwaysShowUnlockAnimations || (!SessionState.Instance.UnlockedScenes.Contains (sceneDefinition))
				);

				if (!locked && scenesWithNewEvidence.Contains (sceneDefinition)) {
					flags |= HiddenObjectSceneEntry.Flag.HasNewEvidence;
				}

				// Star progress and the points needed for the next star are computed per scene, so
				// the UI can show progress for locked scenes as well.
				float starProgress = MainController.Instance.User.GetStarProgress (caseId, sceneDefinition);
				int pointsUntilNextStar = HiddenObjectSceneDefinitionUtils.GetPointsUntilNextStar (sceneDefinition, starProgress);

				// Regular entries carry their definition and a null bonus scene; bonus entries do
				// the opposite.
				entryList.Add (new HiddenObjectSceneEntry (sceneDefinition, flags, starProgress, pointsUntilNextStar, null));
			}
		}

		/// <summary>
		/// Fills in the given entry list using all the bonus scenes belonging to the current case
		/// </summary>
		public static void AddBonusScenesToEntryList (
			List<HiddenObjectSceneEntry> bonusEntries
		)
		{
			Case currentCase = MainController.Instance.CaseManager.GetCurrentCase ();
			for (int j = 0; j < currentCase.BonusScenes.Length; j++) {
				HiddenObjectBonusScene bonusScene = currentCase.BonusScenes [j];

				// Same star threshold rule as in RegisterUnlockedScenesForCase, recomputed here
				// rather than read from the session set.
				bool unlocked = (MainController.Instance.User.GetAllStarsEarnedForCase (currentCase.Id) >= bonusScene.StarsToUnlock) || Cheats.Instance.UnlockAllBonusScenes;

				HiddenObjectSceneEntry.Flag flags = GetHiddenObjectSceneEntryFlags (
					!unlocked,
					MainController.Instance.User.IsHiddenObjectScenePlayed (currentCase.Id, bonusScene.BonusSceneDefinition.Id),
					true,
					Cheats.Instance.AlwaysShowUnlockAnimations || (!SessionState.Instance.UnlockedBonusScenes.Contains (bonusScene))
				);

				HiddenObjectSceneBonusDefinition sceneDefinition = bonusScene.BonusSceneDefinition;

				float starProgress = MainController.Instance.User.GetStarProgress (currentCase.Id, sceneDefinition);
				int pointsUntilNextStar = HiddenObjectSceneBonusDefinitionUtils.GetPointsUntilNextStar (sceneDefinition, starProgress);

				// The entry's definition slot is null; the bonus scene object carries the scene
				// instead.
				HiddenObjectSceneEntry entry = new HiddenObjectSceneEntry (null, flags, starProgress, pointsUntilNextStar, bonusScene);
				bonusEntries.Add (entry);
			}
		}

		/// <summary>
		/// Locked takes precedence over recently unlocked, so the two never appear together; Played
		/// and IsBonus are independent. For example, locked, played and recently unlocked together
		/// give Locked|Played.
		/// </summary>
		static HiddenObjectSceneEntry.Flag GetHiddenObjectSceneEntryFlags (bool isLocked, bool isPlayed, bool isBonus, bool isRecentlyUnlocked)
		{
			HiddenObjectSceneEntry.Flag flags = 0;
			if (isLocked) {
				flags |= HiddenObjectSceneEntry.Flag.Locked;
			} else if (isRecentlyUnlocked) {
				flags |= HiddenObjectSceneEntry.Flag.IsRecentlyUnlocked;
			}

			if (isPlayed) {
				flags |= HiddenObjectSceneEntry.Flag.Played;
			}

			if (isBonus) {
				flags |= HiddenObjectSceneEntry.Flag.IsBonus;
			}

			return flags;
		}
	}
}
