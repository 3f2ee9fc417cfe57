/*
 * Shows one quest row: description, reward amount, progress and the panel matching the quest
 * state. The Go button is dimmed and its collider disabled unless the quest controller reports the
 * quest as fulfillable. That check runs on Init, on enable and about every 60 seconds of real
 * time. Collect plays a gem trail, and only when the trail finishes does it accept the reward,
 * refresh the currency display, swap to the complete panel and call the completion callback.
 */
using System;
using Rennelor;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	public class CaseHubQuestUI : MonoBehaviour
	{
		[SerializeField]
		private TMPro.TextMeshPro Description;

		[SerializeField]
		private TMPro.TextMeshPro RewardValue;

		[SerializeField]
		private TMPro.TextMeshPro CollectRewardValue;

		[SerializeField]
		private GameObject UIIncomplete;

		[SerializeField]
		private GameObject UICollect;

		[SerializeField]
		private GameObject UIComplete;

		[SerializeField]
		private tk2dUIItem ButtonGo;

		[SerializeField]
		private tk2dUIItem ButtonCollect;

		[SerializeField]
		private tk2dUIProgressBar ProgressBar;

		[SerializeField]
		private TMPro.TextMeshPro ProgressValue;

		[SerializeField]
		private TMPro.TextMeshPro ProgressPercentage;

		[SerializeField]
		private tk2dBaseSprite[] TintedSprites;

		[SerializeField]
		private tk2dBaseSprite ButtonSprite;

		[SerializeField]
		private Shader DesaturateShader;

		[SerializeField]
		private Transform GemOriginPoint;

		private CMS.Quest _quest;

		private Action _onQuestCompleted;

		private Action<CMS.Quest> _onQuestGo;

		private float lastUpdateTime;

		public void Awake()
		{
			ButtonGo.OnClick += OnClickGo;
			ButtonCollect.OnClick += OnClickCollect;
		}

		public void Init(CMS.Quest quest, Action onQuestCompleted, Action<CMS.Quest> onQuestGo)
		{
			_quest = quest;
			Localisation.Localiser.ReassignMeshMaterial(Description);
			Description.text = quest.FormattedDescription;
			RewardValue.text = quest.Reward.ToString("N0", Localisation.Locale.Culture);
			CollectRewardValue.text = quest.Reward.ToString("N0", Localisation.Locale.Culture);
			int questProgress = MonoBehaviourSingleton<MainController>.Instance.User.GetQuestProgress(quest);
			int countRequired = quest.Count;
			Localisation.Localiser.ReassignMeshMaterial(ProgressValue);
			ProgressValue.text = Localisation.Localiser.Localise("task_list_quest_items", questProgress.ToString(), countRequired.ToString());
			// Integer arithmetic truncates the percentage: 3 of 8 gives 300 / 8 = 37%, while the
			// bar gets the fraction 0.375.
			ProgressPercentage.text = $"{questProgress * 100 / countRequired}%";
			ProgressBar.Value = (float)questProgress * 1f / (float)countRequired;
			Unicorn.Gateway.Api.Dto.BeastQuestState? questState = MonoBehaviourSingleton<MainController>.Instance.User.GetQuestState(quest);
			// A missing state counts as incomplete, so exactly one panel is shown for the states
			// checked here.
			UIIncomplete.SetActive(questState == Unicorn.Gateway.Api.Dto.BeastQuestState.Incomplete || !questState.HasValue);
			UICollect.SetActive(questState.HasValue && questState == Unicorn.Gateway.Api.Dto.BeastQuestState.Complete);
			UIComplete.SetActive(questState.HasValue && questState == Unicorn.Gateway.Api.Dto.BeastQuestState.CompleteAndRewarded);
			_onQuestCompleted = onQuestCompleted;
			_onQuestGo = onQuestGo;
			CheckIsFulfillable();
		}

		private void OnEnable()
		{
			tk2dBaseSprite[] tintedSprites = TintedSprites;
			foreach (tk2dBaseSprite tintedSprite in tintedSprites)
			{
				// Setting a shader through .material applies to that renderer's own material, and
				// it is done again on every enable.
				tintedSprite.gameObject.GetComponent<Renderer>().material.shader = DesaturateShader;
			}
			ButtonSprite.gameObject.GetComponent<Renderer>().material.shader = DesaturateShader;
			CheckIsFulfillable();
		}

		private void Update()
		{
			// realtimeSinceStartup ignores time scale. Before Init, _quest is null, so
			// lastUpdateTime is not advanced and the check is retried every frame, returning at
			// once.
			if (Time.realtimeSinceStartup > lastUpdateTime + 60f)
			{
				CheckIsFulfillable();
			}
		}

		private void CheckIsFulfillable()
		{
			if (_quest == null)
			{
				return;
			}
			lastUpdateTime = Time.realtimeSinceStartup;
			bool isFulfillable = MonoBehaviourSingleton<MainController>.Instance.QuestController.IsQuestFulfillable(_quest);
			// When the quest is not fulfillable, the sprite is drawn at half alpha and the
			// collider is turned off so taps are ignored.
			ButtonSprite.color = new Color(1f, 1f, 1f, isFulfillable ? 1f : 0.5f);
			ButtonGo.GetComponent<BoxCollider>().enabled = isFulfillable;
		}

		public void OnClickGo()
		{
			if (_onQuestGo != null)
			{
				_onQuestGo(_quest);
			}
		}

		public void OnClickCollect()
		{
			// Both buttons are unsubscribed at once, so further taps cannot start another trail or
			// a second reward claim.
			ButtonGo.OnClick -= OnClickGo;
			ButtonCollect.OnClick -= OnClickCollect;
			MonoBehaviourSingleton<MainController>.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, GemOriginPoint.position, MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().HardCurrencyEffectPoint, 1f, delegate
			{
				// Runs when the trail finishes, so the reward and currency display update only
				// after the gems arrive.
				MonoBehaviourSingleton<MainController>.Instance.User.AcceptQuestReward(_quest.Case, _quest);
				MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdateHardCurrency();
				UICollect.SetActive(value: false);
				UIComplete.SetActive(value: true);
				if (_onQuestCompleted != null)
				{
					_onQuestCompleted();
				}
			});
			// The sound plays only if the resource loads as an AudioClip. Otherwise collection
			// goes on silently.
			if (Resources.Load("sfx_projectunicorn_beast_quest_reward_collected") is AudioClip screenTransitionClickSfx)
			{
				MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(screenTransitionClickSfx, 1f, 0f);
			}
		}
	}
}
