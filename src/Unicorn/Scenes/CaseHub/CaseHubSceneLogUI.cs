/*
 * Runs the case log screen, which lists the case's tasks, shows the beast image and progress bar,
 * and switches to a beast quest view. Init stores the callbacks and completion stats, loads sounds
 * and prefabs, and builds one task panel per available task. It adds an extra top panel for a
 * just-finished task, builds quest panels for the user's active tier, and then hides the object.
 * Init must run first because every other member reads the panels, case and stats it sets. After a
 * task finishes, DoTaskFinishedAnimations waits for transitions and popups to settle, then chains
 * the stamp-and-slide, the beast ink reveal and the progress bar tween while task input stays off.
 * Update rebuilds the quest panels whenever the quest controller reports a recent completion, and
 * tier changes play a medal coroutine.
 */
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using Tutorial;
using TMPro;
using Unicorn.UI;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	public class CaseHubSceneLogUI : MonoBehaviour
	{
		/// <summary>
		/// Vertical local spacing between task panels. It is also each panel's share of the scroll
		/// content length.
		/// </summary>
		private const float kPanelOffset = 1.47f;
		/// <summary>
		/// Vertical world spacing between stacked quest panels.
		/// </summary>
		private const float kQuestPanelOffset = 1.54f;

		// Animation
		private static readonly int kIsIdentifiedId = Animator.StringToHash("IsIdentified");
		/// <summary>
		/// Animator state that AnimateBeastIdentifiedCoroutine polls for. Reaching it ends the
		/// reveal.
		/// </summary>
		private static readonly string kIdentifiedLoop = "IdentifiedLoop";

		private const string kBeastQuestsStringId = "beast_quests_title";

		[SerializeField] private TextMeshPro CaseNumber;
		[SerializeField] private TextMeshPro TextTitle;

		[SerializeField, Header("Beast Stuff")] private TextMeshPro BeastName;
		[SerializeField] private TextMeshPro UnidentifiedBeastName;
		[SerializeField] private tk2dBaseSprite BeastSprite;
		[SerializeField] private tk2dBaseSprite BeastFadeSprite;
		[SerializeField] private tk2dBaseSprite BeastSketchSprite;
		[SerializeField] private tk2dBaseSprite UnidentifiedBeastSprite;
		[SerializeField] private tk2dBaseSprite MinistryStamp;
		[SerializeField] private Animator BeastAnimator;

		[SerializeField, Header("Progress Bar")] private tk2dUIProgressBar ProgressBar;
		[SerializeField] private TextMeshPro ProgressValue;
		[SerializeField] private TextMeshPro ProgressLabel;
		[SerializeField] private GameObject StarsHolder;
		/// <summary>
		/// Created on first need from _resourceQuestProgressBar in InstantiateQuestPanels.
		/// ResetQuestPanels destroys it and sets it to null so the next build makes a fresh one.
		/// </summary>
		private CaseHubQuestMeterUI QuestProgressBar;

		[SerializeField, Header("Tasks")] private CaseHubSceneLogTaskUI TaskPanel;
		UnityEngine.Object QuestPanel;
		/// <summary>
		/// When a finished task exists it sits at index 0, and the available tasks follow in order
		/// from index 1.
		/// </summary>
		List<CaseHubSceneLogTaskUI> _taskPanels;
		[SerializeField] private tk2dUIScrollableArea ScrollArea;
		[SerializeField] private tk2dUIItem ScrollUpButton;
		[SerializeField] private tk2dUIItem ScrollDownButton;
		private List<CaseHubQuestUI> _questPanels;
		[SerializeField] private Transform QuestHolder;

		[SerializeField, Header("Misc")] private CommonHeader CommonHeader;
		[SerializeField] private tk2dUiMaskScaler MaskScaler;
		[SerializeField] private tk2dUIItem QuestsButton;
		[SerializeField] private tk2dUIItem BeastInfoButton;
		[SerializeField] private GameObject BeastInfoReminder;
		[SerializeField] private GameObject BeastInfoIcon;
		[SerializeField] private GameObject CaseFilesIcon;
		[SerializeField] private TextMeshPro BeastInfoButtonText;
		[SerializeField] private GameObject QuestsCompleteClickMask;

		private AudioClip _newTaskSound;
		private AudioClip _taskCompleteSound;
		private AudioClip _beastInkInTransitionSound;
		private AudioClip _changedBeastQuestTier;

		/// <summary>
		/// One entry per panel, recorded at creation. SetupTasks restores panels to these slots,
		/// and AnimateFinishedElement slides panel i to slot i-1.
		/// </summary>
		private List<Vector3> _originalPanelLocalPositions;

		private bool _animatingFinishTask;

		/// <summary>
		/// The setter also switches input on every task panel, so it needs _taskPanels to exist.
		/// </summary>
		public bool AnimatingFinishTask
		{
			get { return _animatingFinishTask; }
			private set
			{
				SetTaskButtonsInputEnabled(!value);
				_animatingFinishTask = value;
			}
		}

		private IPrimaryScreenControllerAccessors _screenController;
		private ProgressPopupUi _popupController;

		private CMS.Case _caseDef;
		/// <summary>
		/// A non-null value means the log opened right after this task finished. It takes panel 0
		/// and is the reference for detecting newly unlocked tasks.
		/// </summary>
		private CMS.CaseElement _finishedTask;
		private CMS.CaseElement[] _availableTasks;

		private bool _justIdentifiedBeast;

		private Action<CaseHubScene.TaskButtonClickedArgs> _taskButtonCallback;
		private Action<CMS.Quest> _questGoButtonCallback;
		private Action _logViewBackButtonCallback;
		private Action<Action> _onBeastQuestToggle;

		/// <summary>
		/// When a task has just finished, the bar first shows these previous stats and later tweens
		/// to _currentCompletionStats.
		/// </summary>
		private CaseManager.TaskCompletionStats _previousCompletionStats;
		private CaseManager.TaskCompletionStats _currentCompletionStats;

		public void Init(CMS.Case caseDef,
			CMS.CaseElement[] availableTasks,
			CMS.CaseElement finishedTask,
			tk2dSpriteCollectionData beastCollection,
			Action<CaseHubScene.TaskButtonClickedArgs> taskButtonCallback,
			Action<CMS.Quest> questGoButtonCallback,
			Action<Action> onBeastQuestButtonPressed,
			Action onHide,
			IPrimaryScreenControllerAccessors screenController,
			ProgressPopupUi progressPopupController,
			CaseManager.TaskCompletionStats previousChapterStats,
			CaseManager.TaskCompletionStats chapterStats,
			int caseNumber,
			int starCount,
			Transform maskBack,
			Action beastInfoButtonCallback,
			Action logViewBackButton
		)
		{
			_caseDef = caseDef;
			_taskButtonCallback = taskButtonCallback;
			_questGoButtonCallback = questGoButtonCallback;
			_onBeastQuestToggle = onBeastQuestButtonPressed;
			_screenController = screenController;
			_popupController = progressPopupController;
			_previousCompletionStats = previousChapterStats;
			_currentCompletionStats = chapterStats;
			_logViewBackButtonCallback = logViewBackButton;

			_availableTasks = availableTasks;

			// The click mask keeps its x and y but moves to 0.1 less than the user stat UI's z.
			float cameraZ = MainController.Instance.GetUserStatUI().transform.position.z;

			Vector3 position = QuestsCompleteClickMask.transform.position;
			QuestsCompleteClickMask.transform.position = new Vector3(position.x, position.y, cameraZ - 0.1f);

			_newTaskSound = (AudioClip) Resources.Load("sfx_hp_new_task");
			_taskCompleteSound = (AudioClip) Resources.Load("sfx_projectunicorn_task_complete");
			_changedBeastQuestTier = (AudioClip) Resources.Load("sfx_projectunicorn_new_tier_of_beast_quests");

			QuestPanel = Resources.Load("UI/Journal_BeastQuests/UI_Quest Item_1920x1080");
			_resourceQuestProgressBar = Resources.Load("UI/Journal_BeastQuests/UI_Quest Meter_1920x1080");
			_resourceQuestsComplete = Resources.Load("UI/Journal_BeastQuests/UI_Quests Complete_1920x1080");
			
			_finishedTask = finishedTask;
			// Starting from the previous stats lets AnimateProgressBar later tween up to the
			// current ratio.
			if (_finishedTask != null)
			{
				SetProgressBar(_previousCompletionStats);
				_justIdentifiedBeast = _finishedTask.CaseAction.ActionType ==
				                       CMS.CaseAction.SceneType.BeastIdentification;
			}
			else
			{
				SetProgressBar(_currentCompletionStats);
			}

			bool isCaseSolved = CaseManagerUtils.CalculateIsBeastIdentified(caseDef);

			// A beast identified earlier skips the reveal: the animator is disabled, the cutoff is
			// set to 1, and a fade of 1 shows the real name and hides the unidentified name and
			// sprite. A beast identified just now is left for AnimateBeastIdentifiedCoroutine.
			if(isCaseSolved) {
				SetBeastImage(caseDef, beastCollection);
				MinistryStamp.color = MinistryStamp.color.WithA(0.2f);

				if(!_justIdentifiedBeast) {
					BeastAnimator.enabled = false;
					var meshRenderer = BeastFadeSprite.GetComponent<MeshRenderer>();
					meshRenderer.material.SetFloat("_Cutoff", 1.0f);
					SetBeastFade(1.0f);
				}
			} else {
				BeastSprite.gameObject.SetActive(false);
				BeastFadeSprite.gameObject.SetActive(false);
				BeastSketchSprite.gameObject.SetActive(false);
			}

			// The quests button appears only when the user has an active quest tier for this case.
			_questsButtonActive = MainController.Instance.User.GetActiveQuestTier(_caseDef) !=
			                      CMS.Quest.QuestTier.None;
			QuestsButton.gameObject.SetActive(_questsButtonActive);
			QuestsButton.OnClick += OnClickQuests;
			BeastInfoButton.OnClick += () =>
			{
				// Clicks are ignored while the finish animation has set _disableClickQuests.
				if (!_disableClickQuests && beastInfoButtonCallback != null)
				{
					beastInfoButtonCallback();
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
				}
			};
			Localiser.LocaliseMesh(BeastInfoButtonText, kBeastQuestsStringId);

			// The order matters. InstantiateTaskPanels creates the lists that SetupTasks indexes,
			// and InstantiateQuestPanels sets _currentTier, which later code reads.
			InstantiateTaskPanels();
			SetupTasks();
			InstantiateQuestPanels();

			QuestHolder.gameObject.SetActive(false);

			// The log starts hidden, so the caller has to activate it.
			gameObject.SetActive(false);

			CommonHeader.InitCaseNumber(caseNumber, CaseHub.CommonHeader.CaseNumFormat.HashPadded);
			CommonHeader.InitStarCount(starCount);

			MaskScaler.SetBack(maskBack);

			ScrollUpButton.OnClick += ScrollUp;
			ScrollDownButton.OnClick += ScrollDown;
		}

		private bool _isScrolling; 

		/// <summary>
		/// Scrolls by a step of 1/(panel count - 4), clamped at 0. With 8 panels, one click moves
		/// 0.25. _isScrolling blocks a second click until the 0.8 s tween completes.
		/// </summary>
		private void ScrollUp()
		{
			if (_isScrolling == false)
			{
				if (ScrollArea != null && ScrollArea.Value >= 0)
				{
					_isScrolling = true;
					var newValue = Mathf.Max(0, ScrollArea.Value - (1 / (_taskPanels.Count - 4f)));
					LTDescr t = LeanTween.value(gameObject, ScrollArea.Value, newValue, 0.8f);

					t.setEase(LeanTweenType.easeOutCubic);
					t.setOnUpdate((float value) => { ScrollArea.Value = value; })
					 .setOnComplete(() =>
					 {
					 	_isScrolling = false;
					 });
				}
			}
		}

		/// <summary>
		/// Mirrors ScrollUp toward 1. With 6 panels, a value of 0.2 goes to 0.7.
		/// </summary>
		private void ScrollDown()
		{
			if (_isScrolling == false)
			{
				if (ScrollArea != null && ScrollArea.Value < 1)
				{
					_isScrolling = true;
					var newValue = Mathf.Min(1, ScrollArea.Value + (1 / (_taskPanels.Count - 4f)));
					LTDescr t = LeanTween.value(gameObject, ScrollArea.Value, newValue, 0.8f);

					t.setEase(LeanTweenType.easeOutCubic);
					t.setOnUpdate((float value) => { ScrollArea.Value = value; })
					 .setOnComplete(() =>
					 {
					 	_isScrolling = false;
					 });
				}
			}
		}

		/// <summary>
		/// Acts only while the energy_purchase tutorial is unseen and current energy is below the
		/// case's energy cost. If no available task has a star requirement between 1 and the user's
		/// stars, it shows the not-enough-energy popup and returns true. For example, with 3 stars
		/// and tasks needing 0 and 5, no task qualifies and the popup shows.
		/// </summary>
		public bool TryTriggerEnergyTutorial()
		{
			bool shouldDisplay = false;
			if (!MainController.Instance.User.IsTutorialSequenceViewed("energy_purchase"))
			{
				var currentEnergy = MainController.Instance.User.CurrentEnergy;
				var enoughEnergy = MainController.Instance.HappyHourController.GetEnergyCostForCase(MainController.Instance.CaseManager.GetCurrentCase());
				if (currentEnergy < enoughEnergy)
				{
					bool hasTask = false;
					var stars = MainController.Instance.User.GetStarsForCase(
							MainController.Instance.CaseManager.GetCurrentCase().Id
							);

					for (int i = 0; i < _availableTasks.Length; i++)
					{
						var zeTask = _availableTasks[i];
						if (zeTask.StarsRequired > 0 && zeTask.StarsRequired <= stars)
						{
							hasTask = true;
						}
					}

					if (!hasTask)
					{
						MainController.Instance.PopupController.Game.ShowNotEnoughEnergyPopup(null, (success) =>
							{

							});
						shouldDisplay = true;
					}
				}

			}


			return shouldDisplay;
		}

		/// <summary>
		/// The energy tutorial takes precedence. The beast quest tutorial follows only if it is
		/// unseen and the quests button is active, and its controller prefab, named by the tutorial
		/// data, gets this UI for its callbacks.
		/// </summary>
		public void CheckForTutorials()
		{
			if (TryTriggerEnergyTutorial())
			{
				return;
			}
			if (!MainController.Instance.User.IsTutorialSequenceViewed("beast_quest") && _questsButtonActive)
			{
				var tutorial = MainController.Instance.CMSData.TutorialData["beast_quest"];
				var prefab = (GameObject)Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab));
				var c = prefab.GetComponent<BeastQuestTutorial>();
				c.Init(tutorial);
				c.SetupCustomCallbacks(this);
			}
		}

		private void SetTaskButtonsInputEnabled(bool value)
		{
			for (int i = 0; i < _taskPanels.Count; ++i)
			{
				var panel = _taskPanels[i];
				panel.SetInputEnabled(value);
			}
		}

		/// <summary>
		/// The ratio is clamped to 0..1 and cross-fades the two names. A ratio of 0.3 gives the
		/// beast name alpha 0.3 and the unidentified name and sprite alpha 0.7.
		/// </summary>
		private void SetBeastFade(float ratio)
		{
			ratio = Mathf.Clamp01(ratio);
			BeastName.color = BeastName.color.WithA(ratio);
			UnidentifiedBeastName.color = UnidentifiedBeastName.color.WithA(1.0f - ratio);
			UnidentifiedBeastSprite.color = UnidentifiedBeastSprite.color.WithA(1.0f - ratio);
		}

		private void SetProgressBar(CaseManager.TaskCompletionStats stats)
		{
			SetProgressBar(stats.ActNumber, stats.GetCompletionRatio());
		}

		private void SetProgressBar(int act, float ratio)
		{
			ProgressBar.Value = ratio;
			Localiser.ReassignMeshMaterial(ProgressLabel);
			Localiser.ReassignMeshMaterial(ProgressValue);
			ProgressLabel.text = Localiser.Localise("task_log_progress_label_template", act.ToString());
			// The percentage is floored, so a ratio of 0.999 shows 99.
			ProgressValue.text = Localiser.Localise("progress_bar_percentage_format", Mathf.FloorToInt(100.0f * ratio).ToString());
		}

		/// <summary>
		/// Puts the "beast" sprite on the fade sprite at 0.8 scale with cutoff 0. The ink sketch is
		/// shown only when the collection has a "beast_ink" sprite, where -1 means absent.
		/// </summary>
		private void SetBeastImage(CMS.Case caseDef, tk2dSpriteCollectionData beastCollection)
		{
			var beast = CaseManagerUtils.FindBeast(caseDef);

			BeastSprite.gameObject.SetActive(false);
			BeastFadeSprite.SetSprite(beastCollection, "beast");
			BeastFadeSprite.MakePixelPerfect();
			BeastFadeSprite.scale = new Vector3(0.8f, 0.8f, 1.0f);
			
			var meshRenderer = BeastFadeSprite.GetComponent<MeshRenderer>();
			meshRenderer.material.SetFloat("_Cutoff", 0.0f);
			BeastFadeSprite.gameObject.SetActive(true);

			if (beastCollection.GetSpriteIdByName("beast_ink", -1) != -1)
			{
				BeastSketchSprite.SetSprite(beastCollection, "beast_ink");
				BeastSketchSprite.MakePixelPerfect();
				BeastSketchSprite.scale = new Vector3(0.8f, 0.8f, 1.0f);
				var sketchMeshRenderer = BeastSketchSprite.GetComponent<MeshRenderer>();
				sketchMeshRenderer.material.SetFloat("_Cutoff", 0.0f);
				BeastSketchSprite.gameObject.SetActive(true);
			}

			Localiser.ReassignMeshMaterial(BeastName);
			BeastName.text = beast.Name;
		}



		/// <summary>
		/// Panel 0 gets the finished task with no click callback and the completed flag. Panel i
		/// gets available task i - numSkip, and surplus panels are turned off. A panel whose
		/// dependencies include the finished task plays the new-task sound and starts off, so
		/// AnimateJustUnlockedTasks can turn it on later.
		/// </summary>
		private void SetupTasks()
		{
			int numSkip = 0;

			if (_finishedTask != null)
			{
				TaskCostDisplay finishedTaskCost = CalculateTaskCost(_finishedTask);
				_taskPanels[0].Init(_caseDef,
					_finishedTask,
					null,
					finishedTaskCost,
					true);
				_taskPanels[0].transform.localPosition = _originalPanelLocalPositions[0];
				numSkip++;
			}

			// Clearing first keeps a stale beast quests panel from a previous call from surviving
			// when that task is no longer listed.
			_taskBeastQuests = null;
			for (int i = numSkip; i < _taskPanels.Count; ++i)
			{
				_taskPanels[i].transform.localPosition = _originalPanelLocalPositions[i];
				if (i - numSkip < _availableTasks.Length)
				{
					if (_availableTasks[i - numSkip].Id == "system_beast_quests")
					{
						_taskBeastQuests = _taskPanels[i];
					}

					TaskCostDisplay taskCost = CalculateTaskCost(_availableTasks[i - numSkip]);
					_taskPanels[i].Init(_caseDef,
						_availableTasks[i - numSkip],
						OnTaskClicked,
						taskCost,
						false);
					if (PanelJustUnlocked(_availableTasks[i - numSkip].Dependencies))
					{
						AudioLib.Instance.PlayOneShotSFX(_newTaskSound);
						_taskPanels[i].TurnOff();
					}
				}
				else
				{
					_taskPanels[i].TurnOff();
				}
			}
		}

		/// <summary>
		/// Creates one clone per available task, plus one for a finished task, each 1.47 below the
		/// previous. The stored offset subtracts the content container's position from the
		/// template's x and y, which drops z. The scroll buttons hide when everything fits in the
		/// visible area.
		/// </summary>
		private void InstantiateTaskPanels()
		{
			var posVec3 = TaskPanel.transform.localPosition;
			int numPanels = _availableTasks.Length;

			if (_finishedTask != null)
			{
				numPanels++;
			}

			_originalPanelLocalPositions = new List<Vector3>();
			_taskPanels = new List<CaseHubSceneLogTaskUI>();
			for (int i = 0; i < numPanels; ++i)
			{
				_taskPanels.Add(Instantiate(TaskPanel) as CaseHubSceneLogTaskUI);
				var positionVec2 = (Vector2)posVec3 - (Vector2)ScrollArea.contentContainer.transform.position;
				_originalPanelLocalPositions.Add(positionVec2);
				_taskPanels[i].transform.parent = ScrollArea.contentContainer.transform;
				posVec3.y -= kPanelOffset;
			}
			// Content length counts every panel, including the finished one, whose height is
			// removed once it is animated out; with 5 panels the length is 5 * 1.47 = 7.35.
			ScrollArea.ContentLength = numPanels * kPanelOffset;
			if (ScrollArea.VisibleAreaLength >= ScrollArea.ContentLength)
			{
				ScrollUpButton.gameObject.SetActive(false);
				ScrollDownButton.gameObject.SetActive(false);
			}

			// The template is hidden so only its clones appear.
			TaskPanel.gameObject.SetActive(false);
		}

		/// <summary>
		/// With no active tier it returns before touching anything. Otherwise it makes one panel
		/// per quest whose case id and tier match, stacked 1.54 apart, starting 2 units toward -z
		/// from the template. The meter and completion overlay are instantiated once and reused,
		/// but the meter is re-initialised for the current tier on every call.
		/// </summary>
		private void InstantiateQuestPanels()
		{
			_currentTier = MainController.Instance.User.GetActiveQuestTier(_caseDef);
			if (_currentTier == CMS.Quest.QuestTier.None)
			{
				return;
			}
			// Uses the template's world position, unlike the task panels, which use local offsets.
			var posVec = (TaskPanel.transform.position - Vector3.forward * 2);

			// Check if any grind quests have been completed
			// in the case where the nums have changed on app start
			MainController.Instance.QuestController.CheckGrindQuests();

			_questPanels = new List<CaseHubQuestUI>();
			int questCounter = 0;
			foreach (var questKvp in MainController.Instance.CMSData.QuestsData)
			{
				if(questKvp.Value.Case == null) {
					continue;
				}
				if (questKvp.Value.Case.Id != _caseDef.Id || questKvp.Value.Tier != _currentTier)
				{
					continue;
				}

				_questPanels.Add(Instantiate(QuestPanel as GameObject).GetComponent<CaseHubQuestUI>());
				_questPanels[questCounter].transform.parent = QuestHolder;
				_questPanels[questCounter].transform.position = posVec;
				_questPanels[questCounter].Init(questKvp.Value, OnQuestCompleted, OnQuestGo);



				posVec.y -= kQuestPanelOffset;
				questCounter++;
			}

			if (QuestProgressBar == null)
			{
				// the object is a GameObject, so can use the shortened method since its guaranteed to work.
				QuestProgressBar = ((GameObject) Instantiate(_resourceQuestProgressBar)).GetComponent<CaseHubQuestMeterUI>();
				QuestProgressBar.transform.SetParent(transform);
				QuestProgressBar.transform.position = QuestProgressBar.transform.position.WithZ(ProgressBar.transform.position.z - 2);
				QuestProgressBar.gameObject.SetActive(false);
			}

			if (_questsComplete == null)
			{
				_questsComplete = ((GameObject)Instantiate(_resourceQuestsComplete));
				_questsComplete.gameObject.name = "QuestsCompleteAnimationsPrefab";
				_questsComplete.transform.parent = QuestHolder.parent;
				_questsComplete.gameObject.SetActive(false);
			}
			QuestProgressBar.Init(_caseDef, _currentTier);
		}

		/// <summary>
		/// Destroys the meter and every quest panel, then rebuilds both. The meter is shown when
		/// the tier is Complete or the quest view is open. At Complete, the beast quests task panel
		/// is turned off and forgotten.
		/// </summary>
		private void ResetQuestPanels()
		{
			if (QuestProgressBar != null)
			{
				Destroy(QuestProgressBar.gameObject);
				QuestProgressBar = null;
			}

			// Check if any grind quests have been completed
			MainController.Instance.QuestController.CheckGrindQuests();

			if (_questPanels != null)
			{
				foreach (var panel in _questPanels)
				{
					Destroy(panel.gameObject);
				}
				_questPanels.Clear();
			}
			InstantiateQuestPanels();
			var newLevel = MainController.Instance.User.GetActiveQuestTier(_caseDef);
			if (newLevel == CMS.Quest.QuestTier.Complete ||
				QuestHolder.gameObject.activeSelf)
			{
				QuestProgressBar.gameObject.SetActive(true);
			}

			if (newLevel == CMS.Quest.QuestTier.Complete && _taskBeastQuests != null)
			{
				_taskBeastQuests.TurnOff();
				_taskBeastQuests = null;
			}
		}

		private void OnQuestCompleted()
		{
			var questLevelAfterCompletion = MainController.Instance.User.GetActiveQuestTier(_caseDef);

			// _currentTier still holds the tier from before completion here, because
			// InstantiateQuestPanels is what updates it.
			if (questLevelAfterCompletion != _currentTier)
			{
				//Display the pretty UI for getting the next level
				StartCoroutine(HandleQuestsCompleteAnimation(questLevelAfterCompletion));

				if (_changedBeastQuestTier != null)
				{
					AudioLib.Instance.PlayOneShotSFX(_changedBeastQuestTier);
				}
			}
		}

		/// <summary>
		/// The click mask blocks input for the whole sequence, and only one branch matches the new
		/// tier. For Silver or Gold it fills the meter over 0.8 s, waits 1.8 s, plays the previous
		/// tier's medal, rebuilds the panels for the new tier, waits 4 s and then prompts with the
		/// case energy cost. For Complete it plays the gold medal and resets right away, leaving
		/// the overlay shown.
		/// </summary>
		private IEnumerator HandleQuestsCompleteAnimation(CMS.Quest.QuestTier tier)
		{
			float newTierAnimationTime = 4.0f;
			float fillingOutAndChangeIconAnimationTime = 1.8f; // quite arbitrary
			float fillingOutTiming = 0.8f;


			QuestsCompleteClickMask.SetActive(true);

			// Bronze -> Silver
			if (tier == CMS.Quest.QuestTier.Silver)
			{
				QuestProgressBar.FillOutProgressBar(fillingOutTiming);
				yield return new WaitForSeconds(fillingOutAndChangeIconAnimationTime);
				QuestHolder.gameObject.SetActive(false);
				_questsComplete.SetActive(true);
				_questsComplete.GetComponentInChildren<Animator>().SetTrigger("medalBronze");
				if (_questPanels != null)
				{
					foreach (var panel in _questPanels)
					{
						Destroy(panel.gameObject);
					}
					_questPanels.Clear();
				}

				InstantiateQuestPanels();
				yield return new WaitForSeconds(newTierAnimationTime);
				_questsComplete.SetActive(false);
				QuestHolder.gameObject.SetActive(true);
				MainController.Instance.PopupController.Game.ShowPrompt(
					Localiser.Localise("beast_quests_bronze_completed"),
				    Localiser.Localise("beast_quests_completed_bronze", 
				    					MainController.Instance.HappyHourController.GetEnergyCostForCase(_caseDef).ToString()),
				    popupPrefab:"UI/GenericPopup/UI_1920x1080"
					);
			}

			// Silver -> Gold
			if (tier == CMS.Quest.QuestTier.Gold)
			{
				QuestProgressBar.FillOutProgressBar(fillingOutTiming);
				yield return new WaitForSeconds(fillingOutAndChangeIconAnimationTime);
				QuestHolder.gameObject.SetActive(false);
				_questsComplete.SetActive(true);
				_questsComplete.GetComponentInChildren<Animator>().SetTrigger("medalSilver");
				if (_questPanels != null)
				{
					foreach (var panel in _questPanels)
					{
						Destroy(panel.gameObject);
					}
					_questPanels.Clear();
				}

				InstantiateQuestPanels();
				yield return new WaitForSeconds(newTierAnimationTime);
				_questsComplete.SetActive(false);
				QuestHolder.gameObject.SetActive(true);
				MainController.Instance.PopupController.Game.ShowPrompt(
					Localiser.Localise("beast_quests_silver_completed"),
				    Localiser.Localise("beast_quests_completed_silver", 
				    					MainController.Instance.HappyHourController.GetEnergyCostForCase(_caseDef).ToString()),
				    popupPrefab:"UI/GenericPopup/UI_1920x1080"
					);
			}

			// Gold
			if (tier == CMS.Quest.QuestTier.Complete)
			{
				QuestHolder.gameObject.SetActive(false);
				_questsComplete.SetActive(true);
				_questsComplete.GetComponentInChildren<Animator>().SetTrigger("medalGold");
				ResetQuestPanels();
				yield return new WaitForSeconds(newTierAnimationTime);
				MainController.Instance.PopupController.Game.ShowPrompt(
					Localiser.Localise("beast_quests_all_completed"),
				    Localiser.Localise("beast_quests_completed_gold", 
				    					MainController.Instance.HappyHourController.GetEnergyCostForCase(_caseDef).ToString()),
				    popupPrefab:"UI/GenericPopup/UI_1920x1080"
					);
			}

			QuestsCompleteClickMask.SetActive(false);
		}

		private void OnQuestGo(CMS.Quest quest)
		{
			// Dismiss this UI (whichever level it's on) and goto on from whichever level we called it from
			if (_questGoButtonCallback != null)
			{
				_questGoButtonCallback(quest);
			}
		}

		private void OnClickQuests()
		{
			if (_disableClickQuests)
			{
				return;
			}
			// This captures whether the task list is showing before the toggle. When it is, the
			// deferred call switches to quests.
			var quests = ScrollArea.contentContainer.gameObject.activeSelf;
			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
			_onBeastQuestToggle(() => { SetQuestsVisible(quests); });
		}

		/// <summary>
		/// Passing true shows quests and hides the task list, bar and stars, and the Android back
		/// button then returns to tasks. Passing false clears GoStraightToBeastQuests. It restores
		/// the log's back handler only if the quest holder was active before, so hiding quests when
		/// they were already hidden leaves the back button alone.
		/// </summary>
		public void SetQuestsVisible(bool quests)
		{
			if (quests == false)
			{
				SessionState.Instance.GoStraightToBeastQuests = false;
			}
			var prevValue = QuestHolder.gameObject.activeInHierarchy;
			ScrollArea.contentContainer.gameObject.SetActive(!quests);
			ProgressBar.gameObject.SetActive(!quests);
			StarsHolder.SetActive(!quests);
			QuestHolder.gameObject.SetActive(quests);
			if (_currentTier == CMS.Quest.QuestTier.Complete)
			{
				// At the Complete tier there are no quest panels, so the gold medal overlay stands
				// in for them.
				_questsComplete.SetActive(quests);
				if (quests)
				{
					_questsComplete.GetComponentInChildren<Animator>().SetTrigger("medalGold");
				}
			}
			if (QuestProgressBar != null)
			{
				QuestProgressBar.gameObject.SetActive(quests);
			}
			BeastInfoIcon.SetActive(!quests);
			CaseFilesIcon.SetActive(quests);
			BeastInfoReminder.SetActive(quests);
			if (quests)
			{
				Localiser.LocaliseMesh(TextTitle, kBeastQuestsStringId);
				Localiser.LocaliseMesh(BeastInfoButtonText, "case_files_title");
			}
			else
			{
				Localiser.LocaliseMesh(TextTitle, "task_list_header");
				Localiser.LocaliseMesh(BeastInfoButtonText, kBeastQuestsStringId);
			}
			if (quests)
			{
				MainController.Instance.AndroidBackButton.SetBackButton(() => SetQuestsVisible(false));
			}
			else if (prevValue)
			{
				MainController.Instance.AndroidBackButton.SetBackButton(_logViewBackButtonCallback);
			}
		}

		/// <summary>
		/// Adds a second QuestsButton handler next to OnClickQuests. It nulls its captured action
		/// after the first run, so it fires once.
		/// </summary>
		public void RegisterBeastQuestClick(Action onBeastQuestClicked)
		{
			QuestsButton.OnClick += () =>
			{
				if (onBeastQuestClicked != null)
				{
					onBeastQuestClicked();
					onBeastQuestClicked = null;
				}
			};
		}

		/// <summary>
		/// For the beast quests element, it is true only when the finished task was a beast
		/// identification. Other elements defer to the dependency check. It is always false with no
		/// finished task.
		/// </summary>
		private bool PanelJustUnlocked(CMS.CaseElement panelElement)
		{
			if (_finishedTask != null)
			{
				if (panelElement.Id == "system_beast_quests")
				{
					if (_finishedTask.CaseAction.ActionType == CMS.CaseAction.SceneType.BeastIdentification)
					{
						return true;
					}
					return false;
				}
				else
				{
					return PanelJustUnlocked(panelElement.Dependencies);
				}
			}
			return false;
		}

		/// <summary>
		/// True when any dependency id equals the finished task's id. An empty array or no finished
		/// task gives false.
		/// </summary>
		private bool PanelJustUnlocked(CMS.CaseElement[] panelDependencies)
		{
			if (_finishedTask != null)
			{
				for (int i = 0; i < panelDependencies.Length; i++)
				{
					if (panelDependencies[i].Id.Equals(_finishedTask.Id))
					{
						return true;
					}
				}
			}

			return false;
		}

		public struct OnTaskArgs
		{
			public CMS.Case _case;
			public CMS.CaseElement _element;
			public CurrencyLocation _to;
		}

		/// <summary>
		/// Clicks are dropped during screen transitions, popup fades and the finish animation.
		/// Currency flies from the header's star location to the panel's target.
		/// </summary>
		private void OnTaskClicked(OnTaskArgs argsIn)
		{
			if (!AllowInput() || _taskButtonCallback == null)
			{
				return;
			}

			CurrencyLocation source = CommonHeader.GetStarsLocation();

			CaseHubScene.TaskButtonClickedArgs args = new CaseHubScene.TaskButtonClickedArgs()
			{
				_case = argsIn._case,
				_caseElement = argsIn._element,
				_from = source,
				_to = argsIn._to
			};

			_taskButtonCallback(args);
		}

		private bool AllowInput()
		{
			return !_screenController.IsTransitioning() &&
				   !_popupController.Fading &&
				   !AnimatingFinishTask;
		}

		/// <summary>
		/// The default is Free. Hidden object tasks cost case energy, analysis tasks cost minutes,
		/// and star-gated types cost stars. A cost of zero or less stays Free, and unknown action
		/// types throw ArgumentException.
		/// </summary>
		private TaskCostDisplay CalculateTaskCost(CMS.CaseElement task)
		{
            TaskCostDisplay result = new TaskCostDisplay();

            result.Currency = Currency.Free;
			switch (task.CaseAction.ActionType)
			{
				case CMS.CaseAction.SceneType.HiddenObject:
					{
						int energyCost = MainController.Instance.HappyHourController.GetEnergyCostForCase(_caseDef);
						if (energyCost > 0)
						{
                            result.Currency = Currency.Energy;
							result.Cost = energyCost;
						}
						break;
					}
				case CMS.CaseAction.SceneType.Analysis:
					{
						float timeRequired = task.CaseAction.AnalysisDefinition.TimeToAnalyseMins;
						if (timeRequired > 0)
						{
                            result.Currency = Currency.Time;
							result.Cost = timeRequired;
						}
						break;
					}
				case CMS.CaseAction.SceneType.Dialogue:
				case CMS.CaseAction.SceneType.Minigame:
				case CMS.CaseAction.SceneType.BeastIdentification:
				case CMS.CaseAction.SceneType.CompleteCase:
					{
						int starsRequired = task.StarsRequired;
						if (starsRequired > 0)
						{
                            result.Currency = Currency.Stars;
                            result.Cost = starsRequired;
						}
						break;
					}
				case CMS.CaseAction.SceneType.BeastQuests:
					{
						// No cost?
						break;
					}
				default:
					throw new ArgumentException("Unhandled action type '" + task.CaseAction.ActionType + "'!");
			}
            return result;
		}

		/// <summary>
		/// Turns every panel off, moves the current stats to previous, tweens the bar, then reruns
		/// SetupTasks. The panel count is not changed here, so tasks beyond the existing panels get
		/// none. A set _finishedTask still reserves panel 0.
		/// </summary>
		public void UpdateTasks(CMS.CaseElement[] updatedAvailableTasks,
			CMS.CaseElement[] updatedCompletedTasks,
			Action<CaseHubScene.TaskButtonClickedArgs> taskButtonCallback,
			CaseManager.TaskCompletionStats chapterStats)
		{
			for (int i = 0; i < _taskPanels.Count; ++i)
			{
				_taskPanels[i].TurnOff();
			}

			_previousCompletionStats = _currentCompletionStats;
			_currentCompletionStats = chapterStats;
			AnimateProgressBar(null);

			_availableTasks = updatedAvailableTasks;
			SetupTasks();
		}

		/// <summary>
		/// The finish step re-enables input, restores clicks, runs onComplete and may show the
		/// rating prompt. After a beast identification, finish runs once the reveal ends and the
		/// object is active, and the bar tweens on its own. Otherwise finish waits for the bar
		/// tween. An inactive object runs the chain at once without locking input.
		/// </summary>
		public void DoTaskFinishedAnimations(Action onComplete)
		{
			AudioLib.Instance.PlayOneShotSFX(_taskCompleteSound);
			_disableClickQuests = true;

			Action finish = () =>
			{
				AnimatingFinishTask = false;
				for (int i = 0; i < _taskPanels.Count; ++i)
				{
					_taskPanels[i].SetEnergyEffectPoint();
				}
				_disableClickQuests = false;
				if (onComplete != null)
				{
					onComplete();
				}
				if (_justIdentifiedBeast &&
				    MainController.Instance.CMSData.RateAppSettings.TriggerAfterBeastIdentification)
				{
					MainController.Instance.RateAppController.ShowRatingsAppIfAppropriate();
				}
			};

			Action afterTransition = () =>
			{
				AnimateFinishedElement(() => { AnimateBeastIdentified(() =>
				{
					if (_justIdentifiedBeast && gameObject.activeInHierarchy) finish();
					AnimateProgressBar(() => { if (!_justIdentifiedBeast) finish(); });
				});});
			};

			if (!gameObject.activeInHierarchy)
			{
				// Might not be visible if we get task complete notification when
				// coming back from the background i.e. when we actually completed
				// the element prior to backgrounding.
				afterTransition();
			}
			else
			{
				AnimatingFinishTask = true;
				StartCoroutine(WaitForScreenTransitionCoroutine(() => { afterTransition(); }));
			}
		}

		/// <summary>
		/// Polls every frame until no transition, popup display or popup fade is in progress.
		/// </summary>
		private IEnumerator WaitForScreenTransitionCoroutine(Action onComplete)
		{
			while (_screenController.IsTransitioning() || _popupController.Showing || _popupController.Fading)
			{
				yield return null;
			}

			onComplete();
		}

		/// <summary>
		/// After the stamp, panel 0 moves to x 30 over 1 s. It is then turned off and put back in
		/// its slot, and each later panel slides up one slot. onComplete is nulled after the first
		/// slide finishes, so it runs once. A lone panel completes immediately.
		/// </summary>
		private void AnimateFinishedElement(Action onComplete)
		{
			_taskPanels[0].ShowCompleteStamp(() => {
				LTDescr t = LeanTween.moveX(_taskPanels[0].gameObject, 30.0f, 1.0f);
				t.setEase(LeanTweenType.easeInCubic);
				t.onComplete += () => {
					{
						_taskPanels[0].TurnOff();
						_taskPanels[0].transform.localPosition = _originalPanelLocalPositions[0];

						AnimateJustUnlockedTasks();

						if (_taskPanels.Count > 1)
						{
							for (int i = 1; i < _taskPanels.Count; ++i)
							{
								LTDescr t2 = LeanTween.moveLocalY(_taskPanels[i].gameObject, _originalPanelLocalPositions[i - 1].y, 1.0f);
								t2.setEase(LeanTweenType.easeOutCubic);

								t2.onComplete += () =>
								{
									if (onComplete != null)
									{
										onComplete();
										onComplete = null;
									}
								};
							}
						}
						else
						{
							if (onComplete != null)
							{
								onComplete();
							}
						}
					}
				};
			});
		}

		/// <summary>
		/// Available task i sits in panel i+1 because panel 0 holds the finished task. Removing one
		/// panel height shortens the content, for example from 7.35 to 5.88.
		/// </summary>
		void AnimateJustUnlockedTasks()
		{
			if (_finishedTask != null)
			{
				for (int i = 0; i < _availableTasks.Length; i++)
				{
					if (PanelJustUnlocked(_availableTasks[i].Dependencies))
					{
						if (i + 1 < _taskPanels.Count)
						{
							_taskPanels[i + 1].TurnOn();
						}
					}
				}
				ScrollArea.ContentLength -= kPanelOffset;
			}
		}

		private void AnimateBeastIdentified(Action onComplete)
		{
			if (_justIdentifiedBeast)
			{
				StartCoroutine(AnimateBeastIdentifiedCoroutine(onComplete));
			}
			else if (onComplete != null)
			{
				onComplete();
			}
		}

		/// <summary>
		/// Sets the identified flag, plays the ink sound if it loads, and polls layer 0 each frame
		/// until IdentifiedLoop is reached. It then freezes the animator and sets the cutoff to 1,
		/// matching the state Init sets for a beast identified earlier.
		/// </summary>
		private IEnumerator AnimateBeastIdentifiedCoroutine(Action onComplete)
		{
			BeastAnimator.SetBool(kIsIdentifiedId, true);
			bool isFinished = false;

			_beastInkInTransitionSound = (AudioClip) Resources.Load("sfx_projectunicorn_ui_inky_transition");
			if(_beastInkInTransitionSound != null) {
				AudioLib.Instance.PlayOneShotSFX(_beastInkInTransitionSound);
			}

			do
			{
				yield return null;
				isFinished = BeastAnimator.GetCurrentAnimatorStateInfo(0).IsName(kIdentifiedLoop);
			} while (!isFinished);

			BeastAnimator.enabled = false;
			var meshRenderer = BeastFadeSprite.GetComponent<MeshRenderer>();
			meshRenderer.material.SetFloat("_Cutoff", 1.0f);

			if (onComplete != null)
			{
				onComplete();
			}
		}

		/// <summary>
		/// Tweens from the previous ratio to the current one over 1 s. The label always shows the
		/// current act number during the tween.
		/// </summary>
		private void AnimateProgressBar(Action onComplete)
		{
			var fromRatio = _previousCompletionStats.GetCompletionRatio();
			var toRatio = _currentCompletionStats.GetCompletionRatio();

			LTDescr t = LeanTween.value(ProgressBar.gameObject, fromRatio, toRatio, 1.0f);
			t.setOnUpdate(
				(float val) =>
				{
					SetProgressBar(_currentCompletionStats.ActNumber, val);
				})
			 .setEase(LeanTweenType.easeInOutCubic);

			t.onComplete += () =>
			{
				if (onComplete != null)
				{
					onComplete();
				}
			};
		}

		private IEnumerator WaitForCoroutine(float seconds, Action onComplete)
		{
			yield return new WaitForSeconds(seconds);
			if (onComplete != null)
			{
				onComplete();
			}
		}
		// We have timer code for updating the quests at the correct time.
		// At this stage, a save has not come about.
		// So I'll put this update function here
		private GameObject _questsComplete;
		/// <summary>
		/// Polls every frame and rebuilds the quest panels on any frame where the controller
		/// reports a recently completed quest.
		/// </summary>
		void Update()
		{
			if (MainController.Instance.QuestController.HasRecentlyCompletedQuest())
			{
				ResetQuestPanels();
			}
		}

		UnityEngine.Object _resourceQuestProgressBar;
		UnityEngine.Object _resourceQuestsComplete;

		bool _questsButtonActive;

		private CaseHubSceneLogTaskUI _taskBeastQuests;
		private CMS.Quest.QuestTier _currentTier;
		private bool _disableClickQuests;
	}
}
