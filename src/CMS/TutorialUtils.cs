using System;
using System.Collections.Generic;

namespace CMS
{
	public class TutorialUtils
	{
		// Tutorials can be disabled at run time through debug Cheat settings
		public static Tutorial GetCurrentTutorial(TutorialData tutorialData, Unicorn.SceneManager.SceneName sceneName, Unicorn.User user, Case caseDef)
		{
			if (Cheats.Instance.DisableTutorial)
				return null;

			// Returns the first match in dictionary order, so when several tutorials qualify,
			// which one is shown depends on that order.
			foreach (Tutorial tutorial in tutorialData.Values)
			{
				bool sceneCondition = tutorial.SceneName == sceneName;

				bool tutorialSequenceViewed;
				// Repeatable tutorials only need the parent viewed; one-shot tutorials also must
				// not be viewed themselves.
				if (tutorial.CanBeShownMoreThanOnce)
					tutorialSequenceViewed = tutorial.Parent == null || user.IsTutorialSequenceViewed(tutorial.Parent.Id);
				else
					tutorialSequenceViewed = (tutorial.Parent == null || user.IsTutorialSequenceViewed(tutorial.Parent.Id)) && !user.IsTutorialSequenceViewed(tutorial.Id);

				// Only set when viewing Tutorial for a particular Case, like for a Single-minigame Case
				bool dependentCaseElementCondition = true;
				// With no case given, the case element condition is skipped and stays true.
				if (tutorial.CaseElementParent != null && caseDef != null)
				{
					bool parentCompleted = tutorial.CaseElementParent == null || user.HasCompletedCaseElement(caseDef, tutorial.CaseElementParent);
					
					bool forwardChainCompleted = false;

					if (tutorial.CaseElementParent != null)
					{
						CaseElement childCaseElement = GetChildCaseElement(caseDef, tutorial.CaseElementParent);
						forwardChainCompleted = childCaseElement != null && user.HasCompletedCaseElement(caseDef, childCaseElement);
					}

					// Shown only in the window after the parent element is completed and before
					// the element that depends on it is completed.
					dependentCaseElementCondition = parentCompleted && !forwardChainCompleted;
				}

				// HACK: This is a special case for the first hint use, where we need to ensure none of the upgrades was purchased to 
				// show the first hint related tutorial. 
				bool noUpgradesPurchased = true;
				if (tutorial.Id == "upgrades")
				{
					noUpgradesPurchased = !user.AnyUpgradePurchased();
				}

				if (sceneCondition && tutorialSequenceViewed && dependentCaseElementCondition && noUpgradesPurchased)
				{
					return tutorial;
				}
			}

			return null;
		}

		// Given a single CaseElement (eg. a HOS Minigame in a Case, walk the CaseFlow of a selected caseDef
		// to find the CaseElement that has a dependency to this one. This is used when finding Tutorials 
		// that have dependencies on the second element in a Case (which does not have multiple selections, per Case Design).
		public static CaseElement GetChildCaseElement(Case caseDef, CaseElement caseElement)
		{
			if (caseDef == null)
				return null;

			// Returns the first element in CaseFlow that depends on the given one; others are
			// ignored.
			foreach (CaseElement childCaseElement in caseDef.CaseFlow)
			{
				foreach (CaseElement dependency in childCaseElement.Dependencies)
				{
					if (dependency.Id == caseElement.Id)
					{
						return childCaseElement;
					}
				}
			}

			return null;
		}

		public static void CheckForTutorialsToEnd(CaseElement finishedCaseElement, Unicorn.User user, Dictionary<string, CMS.Tutorial> tutorialData)
		{
			foreach (KeyValuePair<string, Tutorial> tutorialKvp in tutorialData)
			{
				Tutorial tutorial = tutorialKvp.Value;

				// Several tutorials may end on the same element, and each is marked viewed.
				if (tutorial.CaseElementThatEndsTutorial != null && tutorial.CaseElementThatEndsTutorial.Id == finishedCaseElement.Id)
				{
					user.TutorialSequenceViewed(tutorialKvp.Value.Id);
				}
			}
		}
	}
}
