using System;
using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Extensions;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Lookup of cases by id; CaseUtils indexes it directly, so an unknown id throws
	/// KeyNotFoundException.
	/// </summary>
	public class CasesData : Dictionary<string,Case>
	{
	}

	/// <summary>
	/// Case Element - è un evento minore dello story principale
	/// Case - è formato di singoli eventi Case Element
	/// Chapter - è formato da indagini (Case)
	/// </summary>
	[CMSKey("cases")]
	public class Case : AssetBundleDefinition
	{
		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		[CMSField("case_display_name")]
		public string DisplayName { get; private set; }

		/// <summary>
		/// If true, this is a placeholder case which is used to prove bundle download without having content implemented. Cases with this set will always be locked. 
		/// </summary>
		/// <value>If can use this case.</value>
		[CMSDefault(false)]
		[CMSField("placeholder")]
		public bool Placeholder { get; private set; }

		/// <summary>
		/// Gets the hidden object scene order.
		/// </summary>
		/// <value>The hidden object scene order.</value>
		[CMSField("hidden_object_scene_order")]
		[CMSReference]
		public HiddenObjectSceneDefinition[] HiddenObjectSceneOrder { get; private set; }

		/// <summary>
		/// Gets the case flow.
		/// </summary>
		/// <value>The case flow.</value>
		[CMSReference]
		[CMSField("case_sequence")]
		public CaseElement[] CaseFlow { get; private set; }

		/// <summary>
		/// Gets the bonus scene definitions.
		/// </summary>
		/// <value>The bonus scene definitions.</value>
		[CMSField("bonus_scenes")]
		public HiddenObjectBonusScene[] BonusScenes { get; private set; }

		/// <summary>
		/// Gets you the placeholder uri for a case asset bundle
		/// </summary>
		/// <returns>The uri string.</returns>
		protected override string GetPlaceholderUri()
		{
			// Throws KeyNotFoundException if "placeholder_case" is missing from the placeholder
			// bundle data.
			return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_case"].GetAssetBundleUri();
		}

		/// <summary>
		/// Called when loading a case. Cherry picks the bundles from the Unity file cache if they are present. This
		/// ensures that Unity is less reluctant to delete bundles we want to keep.
		/// </summary>
		public void TouchBundleCache()
		{
			// Only bundles already in the Unity cache are marked as used; nothing is downloaded
			// here.
			var assetBundlesList = DetermineCaseAssetBundleDependencies();

			foreach(var d in assetBundlesList)
			{
				var url = d.GetAssetBundleUri();
				var version = d.GetAssetBundleCacheVersion();

				if(Caching.IsVersionCached(url, version))
				{
					Caching.MarkAsUsed(url, version);
				}
			}
		}

		/// <summary>
		/// Determines whether this instance has all its asset bundles cached.
		/// </summary>
		/// <returns><c>true</c> if this instance has all bundles cached; otherwise, <c>false</c>.</returns>
		public bool AllAssetsCached()
		{
			// Stays false on an empty dependency list, so such a case reports everything cached.
			var Missing = false;

			var assetBundlesList = DetermineCaseAssetBundleDependencies();

			// Stops at the first bundle that is neither shipped in streaming assets nor cached.
			for(int i = 0, s = assetBundlesList.Count; i < s; i++)
			{
				//Streaming Assets files are in the APK already
				if(!assetBundlesList[i].IsBundleInStreamingAssets() && !assetBundlesList[i].IsBundleCached())
				{
					Missing = true;
					break;
				}
			}

			return !Missing;
		}

		/// <summary>
		/// Determines the case asset bundle dependencies.
		/// </summary>
		/// <returns>The case asset bundle dependencies.</returns>
		public List<AssetBundleDefinition> DetermineCaseAssetBundleDependencies()
		{
			// Keyed by bundle path so a bundle shared by several elements, such as one character
			// in many dialogues, is listed once.
			var dependencyDictionary = new Dictionary<string, AssetBundleDefinition>();

			//Case data has an assetBundleDefinition too
			AddBundleToDictionary(dependencyDictionary, this);

			// Throws if CaseFlow is null; every element is assumed to have a non-null CaseAction.
			for(int i = 0, c = this.CaseFlow.Length; i < c; i++)
			{
				var element = this.CaseFlow[i];

				//Add all Beast Identification beasts to the dictionary
				if(element.CaseAction.BeastIdentificationDefinition != null)
				{
					// Assumes Beasts is non-null whenever the identification definition is set.
					var beasts = element.CaseAction.BeastIdentificationDefinition.Beasts;
					for(int j = 0, e = beasts.Length; j < e; j++)
					{
						AddBundleToDictionary(dependencyDictionary, beasts[j].Beast);
					}
				}

				List<Dialogue> dialogues = new List<Dialogue>();
				if(element.IntroDialogue != null)
					dialogues.Add(element.IntroDialogue);
				// Dialogue actions are assumed to carry DialogueData; a null there would throw
				// when reading its characters below.
				if(element.CaseAction.ActionType == CaseAction.SceneType.Dialogue)
					dialogues.Add(element.CaseAction.DialogueData);
				if(element.OutroDialogue != null)
					dialogues.Add(element.OutroDialogue);

				//Find all the characters and locations in the dialogues
				for(int j = 0, c2 = dialogues.Count; j < c2; j++)
				{
					foreach(var character in dialogues[j].CharacterPositionArray)
					{
						DialogueCharacter DC = character.Character;
						AddBundleToDictionary(dependencyDictionary, DC);
					}

					// Each dialogue's Location is passed on unchecked; AddBundleToDictionary reads
					// its Path, so a null location throws.
					var location = dialogues[j].Location;
					AddBundleToDictionary(dependencyDictionary, location);
				}

				// if this is a minigame, the case file tells us what additional files we'll need
				if(element.CaseAction.ActionType == CaseAction.SceneType.Minigame)
				{
					// A minigame action must have a MinigameDefinition with TypeDefinitions,
					// otherwise this throws.
					MinigameTypeDefinitions typeDefinitions = element.CaseAction.MinigameDefinition.TypeDefinitions;
					
					if(typeDefinitions.CodexDefinition != null)
					{
						AddBundleToDictionary(dependencyDictionary, typeDefinitions.CodexDefinition);
					}

					if(typeDefinitions.JigsawSceneDefinition != null)
					{
						AddBundleToDictionary(dependencyDictionary, typeDefinitions.JigsawSceneDefinition);
					}

					if(typeDefinitions.RubSceneDefinition != null)
					{
						AddBundleToDictionary(dependencyDictionary, typeDefinitions.RubSceneDefinition);
					}
				}
			}

			//Handle Hidden Objects Scenes
			{
				// Scenes in the hidden object order are added with their locations, even when the
				// case flow never references them.
				for(int i = 0, c = HiddenObjectSceneOrder.Length; i < c; i++)
				{
					var hos = HiddenObjectSceneOrder[i];
					AddBundleToDictionary(dependencyDictionary, hos);
					AddBundleToDictionary(dependencyDictionary, hos.Location);
				}
			}

			// Order follows the dictionary and is not guaranteed; callers must not rely on it.
			return new List<AssetBundleDefinition>(dependencyDictionary.Values);
		}

		/// <summary>
		/// Adds the bundle to dictionary.
		/// </summary>
		/// <param name="dictionary">Dictionary.</param>
		/// <param name="def">Definition.</param>
		private void AddBundleToDictionary (Dictionary<string, AssetBundleDefinition> dictionary, AssetBundleDefinition def)
		{
			// Entries with a path replace any earlier entry of that path, so the last definition
			// seen wins.
			if(!string.IsNullOrEmpty(def.Path))
			{
				dictionary[def.Path] = def;
			} 
			else 
			{
				//Placeholder assets have no key, and without the same URL being mapped
				//multiple times we'd download default placeholders more than once.
				dictionary["Placeholder_" + def.GetType().ToString()] = def;
			}
		}

		/// <summary>
		/// Debug output only; sorts by type name so bundles of one kind are grouped together.
		/// </summary>
		public void LogDependencies()
		{
			var dependencyList = DetermineCaseAssetBundleDependencies();

			Debug.Log("\n\n");
			
			Debug.LogFormat("Case {0} Asset Bundle Dependencies\n==================================", this.Id);
			
			dependencyList.Sort ((AssetBundleDefinition a, AssetBundleDefinition b) => {
				return string.Compare(a.GetType().ToString(),b.GetType().ToString());
			});
			
			foreach(var def in dependencyList)
			{
				Debug.LogFormat("{1}: {0}\n{2}", def.Id, def.GetType(), !string.IsNullOrEmpty(def.Path) ? def.Path : "Placeholder Bundle");
			}
		}

		/// <summary>
		/// Validates the data.
		/// </summary>
		public override void ValidateData ()
		{
			//Check 1: We check for case elements that resolve the same clue twice, or case elements that award the same clue twice
			Dictionary<string, string> clues_awardedby = new Dictionary<string, string>();
			// Maps clue id to a readable description of what resolved it, used in the error
			// messages.
			Dictionary<string, string> clues_resolvedby = new Dictionary<string, string>();

			//Beast Identification is the finale, we only want the player to receive one
			int numberOfBeastIdentificationElements = 0;

			//Check 1b: Make sure we don't have two case elements with the same ID
			HashSet<string> caseElementIds = new HashSet<string>();
			// First pass collects every element id so the dependency check below also accepts
			// elements that appear later in the flow.
			foreach(CaseElement element in this.CaseFlow)
			{
				if(caseElementIds.Contains(element.Id) == false)
				{
					caseElementIds.Add(element.Id);
				}
				else
				{
					Debug.LogErrorFormat("CMS VALIDATION: Case flow contains case element '{0}' more than once", element.Id);
				}
			}

			// Validation only logs errors; it never throws or changes the data.
			foreach(CaseElement element in this.CaseFlow)
			{
				// check 2: trigger automatically case elements can't have stars
				if(element.CaseAction.TriggerAutomatically && element.StarsRequired > 0)
				{
					Debug.LogErrorFormat("CMS VALIDATION: Automatically triggering case element '{0}' has an associated cost, this will not be charged", element.Id);
				}

				// check 3: make sure the possible dependencies exist in the flow 
				foreach(CaseElement dependency in element.Dependencies)
				{
					// Dependencies are assumed non-null; an element with a null Dependencies array
					// throws here.
					if(caseElementIds.Contains(dependency.Id) == false)
					{
						Debug.LogErrorFormat("CMS VALIDATION: case element '{0}' has dependency '{1}' which does not exist in the case flow", element.Id, dependency.Id);
					}
				}

				//Check 4: Hidden object scenes generate certain clues, let's check clues that aren't specified are being generated
				if(element.CaseAction.HiddenObjectSceneDefinition != null)
				{
					var clues = element.CaseAction.Clues;
					
					if(clues != null && clues.Length > 0)
					{
						for(int i = 0, c = clues.Length; i < c; i++)
						{
							var clue_id = clues[i].Id;
							var clue_obtained = false;

							// Every clue a hidden object element awards must be one of the scene's
							// own clues.
							var hos_clues = element.CaseAction.HiddenObjectSceneDefinition.Clues;							
							foreach(var hos_clue in hos_clues)
							{
								if(hos_clue.Clue != null && hos_clue.Clue.Id == clue_id)
								{
									clue_obtained = true;
									break;
								}
							}

							if(!clue_obtained)
							{
								Debug.LogErrorFormat("CMS VALIDATION: Hidden Object Case Element '{0}' awards clue '{1}' but it is not referenced in the hidden object scene items defintion '{2}'", element.Id, clue_id, element.CaseAction.HiddenObjectSceneDefinition.Id);
							}
						}
					}
				}


				// At most one resolve source is taken per element: analysis, then minigame, then
				// dialogue ClueToResolve, then autoresolve clues.
				string clue_id_resolved = null;
				string resolved_by = null;
				Dictionary<string, string> element_resolves = new Dictionary<string, string>();

				//Check 5: Check that we are obtaining each clue, and resolving the clues properly. A case element should either award the clue, or award nothing and resolve it and the player has used the clue already.
				
				if(element.CaseAction.AnalysisDefinition != null)
				{
					//Case Element resolves an Analysis definition
					clue_id_resolved = element.CaseAction.AnalysisDefinition.ClueToAnalyse.Id;
					resolved_by = "Resolved by Analysis Definition: " + element.CaseAction.AnalysisDefinition.Id;
					// element_resolves is new for each element, so Add cannot collide in the
					// single-entry branches.
					element_resolves.Add(clue_id_resolved, resolved_by);
				}
				else if(element.CaseAction.MinigameDefinition != null)
				{
					//Case Element resolves an Minigame definition
					clue_id_resolved = element.CaseAction.MinigameDefinition.ClueResolved.Id;
					resolved_by = "Resolved by Minigame Definition: " + element.CaseAction.MinigameDefinition.Id;
					element_resolves.Add(clue_id_resolved, resolved_by);
				}
				else if(element.CaseAction.ClueToResolve != null && element.CaseAction.ActionType == CaseAction.SceneType.Dialogue)
				{
					//Case Element resolves another clue post-dialogue (exlusive of analysis and minigame)
					clue_id_resolved = element.CaseAction.ClueToResolve.Id;
					resolved_by = "Resolved by Case Element: " + element.Id;
					element_resolves.Add(clue_id_resolved, resolved_by);
				}
				else if(element.CaseAction.Clues != null && element.CaseAction.Clues.Length > 0)
				{
					//Case Element awards a autobobtains clue

					var clues = element.CaseAction.Clues;
					for(int i = 0, c = clues.Length; i < c; i++)
					{
						// Only the autoresolve branch can add several entries; two autoresolve
						// clues with the same id in one element would make Add throw.
						if(clues[i].Autoresolve)
						{
							element_resolves.Add(clues[i].Id, "Autoresolved on obtaining in case element: " + element.Id);
						}
					}
				}
				
				{
					//Check for duplicate resolves
					if(element_resolves.Count > 0)
					{
						// A clue resolved by two elements keeps the first source and logs both.
						foreach(var key in element_resolves.Keys)
						{
							if(clues_resolvedby.ContainsKey(key))
							{
								Debug.LogErrorFormat("CMS VALIDATION: Case '{0}' resolves clue '{1}' more than once\n{2}\n{3}",Id, key, clues_resolvedby[key], element_resolves[key]);
							}
							else 
							{
								clues_resolvedby.Add(key, element_resolves[key]);
							}
						}
					}	

					//Check for a prior award and duplicate awards
					var clues = element.CaseAction.Clues;
					// Awards are recorded for every element, whatever resolve branch it took
					// above.
					var award_source = "Awarded by Case Element: " + element.Id;

					if(clues != null && clues.Length > 0)
					{
						for(int i = 0, c = clues.Length; i < c; i++)
						{
							var key = clues[i].Id;
							
							//Check to see if it has already been awarded
							
							if(clues_awardedby.ContainsKey(key))
							{
								Debug.LogErrorFormat("CMS VALIDATION: Case '{0}' awards clue '{1}' more than once\n{2}\n{3}",Id, key, clues_awardedby[key], award_source);
							}
							else
							{
								clues_awardedby.Add(key, award_source);
							}
						}
					}

					//Check 6: Catch case elements that award multiple Beast identifications and inform us that this shouldn't happen
					if(element.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification)
					{
						// Counted across the whole flow; exactly one is required, and zero is also
						// an error.
						numberOfBeastIdentificationElements++;
					}
				}
			}

			if(numberOfBeastIdentificationElements != 1)
			{
				Debug.LogErrorFormat("CMS VALIDATION: Case '{0}' obtains '{1}' beast identification elements, it should only contain one",Id, numberOfBeastIdentificationElements);
			}

			//Check 5: Did we resolve all the clues we awarded? Did we award all the clues we resolved?

			foreach(var key in clues_awardedby.Keys)
			{
				// Cross-check: every awarded clue must be resolved somewhere in the case, and
				// every resolved clue awarded somewhere, whatever the order.
				if(!clues_resolvedby.ContainsKey(key))
				{
					Debug.LogErrorFormat("CMS VALIDATION: Case '{0}' obtains clue '{1}' but does not resolve it\n{2}",Id, key, clues_awardedby[key]);
				}
			}

			foreach(var key in clues_resolvedby.Keys)
			{
				if(!clues_awardedby.ContainsKey(key))
				{
					Debug.LogErrorFormat("CMS VALIDATION: Case '{0}' resolves clue '{1}' without awarding it\n{2}",Id, key, clues_resolvedby[key]);
				}
			}
		}
	}

	/// <summary>
	/// A bonus hidden object scene paired with how many seals unlock it; the property is named
	/// StarsToUnlock.
	/// </summary>
	public class HiddenObjectBonusScene : CMSDataCollection
	{
		[CMSReference]
		[CMSField("scene_definition")]
		public HiddenObjectSceneBonusDefinition BonusSceneDefinition { get; private set; }

		[CMSField("seals_to_unlock")]
		public int StarsToUnlock { get; private set; }
	}

	public class CaseUtils
	{
		public static List<HiddenObjectSceneDefinition> GetAllHiddenObjectSceneDefinitionsFromCaseFlow(string caseId, bool returnDuplicates = true)
		{
			// Throws KeyNotFoundException for an unknown case id.
			return GetAllHiddenObjectSceneDefinitions( MainController.Instance.CMSData.CasesData[caseId], returnDuplicates );
		}

		/// <summary>
		/// Gets all hidden object scene definitions for a case
		/// </summary>
		/// <returns>The all hidden object scene definitions.</returns>
		public static List<HiddenObjectSceneDefinition> GetAllHiddenObjectSceneDefinitions(Case currentCase, bool returnDuplicates = true)
		{
			var allHiddenObjectsList = new List<HiddenObjectSceneDefinition>();
			
			// Only scenes referenced by case actions are collected; HiddenObjectSceneOrder is not
			// consulted.
			for(int i = 0; i < currentCase.CaseFlow.Length; i++) 
			{
				//Use case flow
				var caseElement = currentCase.CaseFlow[i];
				var hiddenObjectDef = caseElement.CaseAction.HiddenObjectSceneDefinition;
				
				if(hiddenObjectDef != null)
				{
					if(returnDuplicates)
					{
						allHiddenObjectsList.Add (hiddenObjectDef);
					}
					else if(!HOSDefinitionDuplicated(hiddenObjectDef.Id, allHiddenObjectsList))
					{
							allHiddenObjectsList.Add (hiddenObjectDef);
					}
				}
			}
			
			return allHiddenObjectsList;
		}

		/// <summary>
		/// So we don't override multiple hosDef
		/// </summary>
		/// <returns><c>true</c>, if definition duplicated was hosed, <c>false</c> otherwise.</returns>
		/// <param name="definitionId">Definition identifier.</param>
		/// <param name="listToCheckAgainst">List to check against.</param>
		private static bool HOSDefinitionDuplicated (string definitionId, List<HiddenObjectSceneDefinition> listToCheckAgainst)
		{
			for(int i = 0; i < listToCheckAgainst.Count; i++)
			{
				if(definitionId.Equals(listToCheckAgainst [i].Id))
				{
					return true;
				}
			}

			return false;
		}

		public static List<HiddenObjectSceneBonusDefinition> GetAllBonusSceneDefinitions(string caseId) {
			return GetAllBonusSceneDefinitions( MainController.Instance.CMSData.CasesData[caseId] );
		}

		public static List<HiddenObjectSceneBonusDefinition> GetAllBonusSceneDefinitions(Case currentCase)
		{
			List<HiddenObjectSceneBonusDefinition> definitions = new List<HiddenObjectSceneBonusDefinition>();
			// Throws if BonusScenes is null; an empty array gives an empty list.
			foreach(HiddenObjectBonusScene bonusScene in currentCase.BonusScenes)
			{
				definitions.Add(bonusScene.BonusSceneDefinition);
			}

			return definitions;
		}

		/// <summary>
		/// Gets the case index from case identifier.
		/// </summary>
		/// <returns>The case index from case identifier.</returns>
		/// <param name="caseSequence">Case sequence.</param>
		/// <param name="caseId">Case identifier.</param>
		public static int GetCaseIndexFromCaseId(Case[] caseSequence, string caseId) {
			// Stays -1 when the id is absent; with repeated ids the last match wins because the
			// loop does not break.
			int Result = -1;
			
			for(int i = 0, c = caseSequence.Length; i < c; i++) 
			{
				var caseDef = caseSequence[i];
				
				if(caseDef.Id == caseId) 
				{
					Result = i;
				}
			}
			
			return Result;
		}
	}
}
