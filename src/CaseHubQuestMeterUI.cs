/*
 * Shows the user's progress through the quest tiers on one bar split into three equal sections,
 * one per tier. Init computes the bar value and percentage text and shows the holder for the
 * current tier. SetAnimatorAndFillBar runs on enable, or from Init if the object is already
 * active. It fetches the Animator at the end of the frame and fires the tier's idle trigger.
 * FillOutProgressBar then drains the current section and fires "ChangeTier", which needs the
 * Animator already fetched.
 */
using System.Collections;
using CMS;
using Rennelor;
using UnityEngine;

public class CaseHubQuestMeterUI : MonoBehaviour
{
	[SerializeField]
	private GameObject[] ProgressBarHolders;

	[SerializeField]
	private tk2dUIProgressBar ProgressBar;

	[SerializeField]
	private TMPro.TextMeshPro BronzeTextProgressBarValue;

	[SerializeField]
	private TMPro.TextMeshPro SilverTextProgressBarValue;

	[SerializeField]
	private TMPro.TextMeshPro GoldTextProgressBarValue;

	private Animator _questMeterAnimator;

	private tk2dUIProgressBar _progressBarActive;

	private CMS.Quest.QuestTier _tier;

	private void OnEnable()
	{
		StartCoroutine(SetAnimatorAndFillBar());
	}

	public void Init(Case caseDef, CMS.Quest.QuestTier tier)
	{
		_tier = tier;
		_progressBarActive = ProgressBar;
		int questCompletionPercentageByTier = MonoBehaviourSingleton<MainController>.Instance.User.GetQuestCompletionPercentageByTier(caseDef, _tier);
		// tierIndex is the tier's enum value minus one. Holders 0, 1 and 2 are shown only when the
		// index matches, so any other value hides all three.
		int tierIndex = (int)(_tier - 1);
		ProgressBarHolders[0].gameObject.SetActive(tierIndex == 0);
		ProgressBarHolders[1].gameObject.SetActive(tierIndex == 1);
		ProgressBarHolders[2].gameObject.SetActive(tierIndex == 2);
		// Each tier fills a third of the bar. For example, index 1 at 40% gives (1 + 0.4) / 3 ≈
		// 0.467.
		ProgressBar.Value = ((float)tierIndex + (float)questCompletionPercentageByTier * 0.01f) / 3f;
		if (_tier == CMS.Quest.QuestTier.Complete)
		{
			ProgressBar.Value = 1f;
		}
		string text = $"{questCompletionPercentageByTier}%";
		BronzeTextProgressBarValue.text = text;
		SilverTextProgressBarValue.text = text;
		GoldTextProgressBarValue.text = text;
		// When the object is inactive, OnEnable starts the coroutine later instead.
		if (base.gameObject.activeSelf)
		{
			StartCoroutine(SetAnimatorAndFillBar());
		}
	}

	private IEnumerator SetAnimatorAndFillBar()
	{
		yield return new WaitForEndOfFrame();
		_questMeterAnimator = base.gameObject.GetComponent<Animator>();
		switch (_tier)
		{
		case CMS.Quest.QuestTier.Bronze:
			_questMeterAnimator.SetTrigger("BronzeIdleAnim");
			break;
		case CMS.Quest.QuestTier.Silver:
			_questMeterAnimator.SetTrigger("SilverIdleAnim");
			break;
		case CMS.Quest.QuestTier.Gold:
			_questMeterAnimator.SetTrigger("GoldIdleAnim");
			break;
		case CMS.Quest.QuestTier.Complete:
			// Complete fires no trigger and only forces the gold label to read 100%.
			GoldTextProgressBarValue.text = $"{100}%";
			break;
		}
	}

	public void FillOutProgressBar(float fillingOutTime)
	{
		if (!(_progressBarActive != null))
		{
			return;
		}
		// Counts the current section down from full to empty. With index 1 and val 0.5 the bar is
		// (1 + 0.5) / 3 = 0.5, and the labels read floor(50) = 50%.
		LeanTween.value(_progressBarActive.gameObject, 1f, 0f, fillingOutTime).setOnUpdate(delegate(float val)
		{
			int tierIndex = (int)(_tier - 1);
			ProgressBar.Value = ((float)tierIndex + val) / 3f;
			string text = $"{Mathf.Floor(val * 100f)}%";
			BronzeTextProgressBarValue.text = text;
			SilverTextProgressBarValue.text = text;
			GoldTextProgressBarValue.text = text;
		}).setEase(LeanTweenType.easeInOutCubic)
			.setOnComplete((System.Action)delegate
			{
				_questMeterAnimator.SetTrigger("ChangeTier");
			});
	}
}
