/*
 * Shows one beast's journal page: its description in a scrolling area, case-number labels,
 * identifier icons and a quests button that passes the stored case to a callback. A page change
 * starts from a swipe gesture or an arrow tap. SwipeCoroutine clones DummyHolder with a copy of
 * the paper sprite and places the clone at another depth. It calls the page-change callback so the
 * live panel can load the next beast behind the clone, then slides the clone away and destroys it.
 * SetCallback and SetPaper supply the callback and paper sprite the coroutine uses, and tk2d UI
 * input is switched off while the clone slides.
 */
using System;
using System.Collections;
using CMS;
using Localisation;
using Unicorn.UI;
using Galsatix.UI;
using UnityEngine;

public class BeastInfoJournalPanel : BeastInfoGenericPanel
{
	[SerializeField]
	private TMPro.TextMeshPro TextBeastDescription;

	[SerializeField]
	private tk2dUIScrollableArea ScrollableAreaDescription;

	[SerializeField]
	private TMPro.TextMeshPro TextCaseNumber;

	[SerializeField]
	private TMPro.TextMeshPro TextCaseEncountered;

	[SerializeField]
	private tk2dUIItem ButtonBeastQuests;

	[SerializeField]
	private GameObject SwipeArrowsHolder;

	[SerializeField]
	private tk2dUIItem LeftArrowButton;

	[SerializeField]
	private tk2dUIItem RightArrowButton;

	[SerializeField]
	private GameObject DummyHolder;

	private Action<Case> _callback;

	private Action<int> _changePageCallback;

	private Case _case;

	private DirectionalSwipeHelper _directionalSwipeHelper;

	private bool _swipeTweenInProgress;

	private GameObject _paperSprite;

	public void HideQuestsButton()
	{
		ButtonBeastQuests.gameObject.SetActive(false);
		SwipeArrowsHolder.SetActive(false);
	}

	/// <summary>
	/// Builds the case label by appending the number, zero-padded to three digits by "{0:D3}", to
	/// the localised prefix, so 7 shows as "#007". The encountered line inserts the same number
	/// into its own localised template.
	/// </summary>
	public void SetCaseNumber(int number)
	{
		TextCaseNumber.text = Localiser.Localise("case_hub_case_no_label") + " <size=2.8><#242A33FF>#" + string.Format("{0:D3}", number) + "</size>";
		Localiser.ReassignMeshMaterial(TextCaseEncountered);
		TextCaseEncountered.text = string.Format(Localiser.Localise("beast_info_case_encountered"), number);
	}

	public void SetCallback(Action<Case> callback, Case caseDef, Action<int> changePageCallback)
	{
		_callback = callback;
		_changePageCallback = changePageCallback;
		_case = caseDef;
	}

	public void SetBeast(Beast beast, Identifier[] identifiers, tk2dSpriteCollectionData collection)
	{
		// The description is laid out before it is measured: ForceMeshUpdate refreshes the text
		// bounds, and the scroll content length is the text height plus a 0.1 margin. The scroll
		// position is reset to the top.
		base.SetBeastBase(beast, collection);
		ScrollableAreaDescription.gameObject.SetActive(value: true);
		ScrollableAreaDescription.Value = 0f;
		Localiser.ReassignMeshMaterial(TextBeastDescription);
		TextBeastDescription.text = beast.Description;
		TextBeastDescription.ForceMeshUpdate();
		ScrollableAreaDescription.ContentLength = TextBeastDescription.bounds.size.y + 0.1f;
		// Fills icon slots in order and hides any slot left over. For example, 5 slots and 3
		// identifiers show slots 0 to 2 and hide 3 and 4. Identifiers beyond the number of slots
		// are not shown.
		for (int i = 0; i < _identifierUIArray.Length; i++)
		{
			if (i < identifiers.Length)
			{
				_identifierUIArray[i].gameObject.SetActive(value: true);
				_identifierUIArray[i].Init(_identifierSpriteCollectionData, identifiers[i].SpriteId, identifiers[i].Name);
			}
			else
			{
				_identifierUIArray[i].gameObject.SetActive(value: false);
			}
		}
	}

	/// <summary>
	/// The left arrow's own active flag also decides whether swipe gestures are accepted (see
	/// OnSwipe).
	/// </summary>
	public void AllowSwipeBetweenBeasts(bool allowSwipe)
	{
		LeftArrowButton.gameObject.SetActive(allowSwipe);
		RightArrowButton.gameObject.SetActive(allowSwipe);
	}

	private void Awake()
	{
		// Subscribed once in Awake rather than in OnEnable, so the quest button keeps its handler
		// while the panel is disabled.
		ButtonBeastQuests.OnClick += ButtonBeastQuests_OnClick;
		_directionalSwipeHelper = new DirectionalSwipeHelper();
	}

	private void ButtonBeastQuests_OnClick()
	{
		if (_callback != null)
		{
			_callback(_case);
		}
	}

	private void OnEnable()
	{
		// Gesture and arrow handlers are added here and removed in OnDisable, so a hidden panel
		// ignores swipes and arrow taps.
		IT_Gesture.onSwipeEndE += OnSwipe;
		LeftArrowButton.OnClick += SwipeLeft;
		RightArrowButton.OnClick += SwipeRight;
		// Measures the description again once the frame has ended, using the same
		// height-plus-margin rule as SetBeast.
		StartCoroutine(WaitAndUpdateContentLength());
	}

	private IEnumerator WaitAndUpdateContentLength()
	{
		yield return new WaitForEndOfFrame();
		ScrollableAreaDescription.ContentLength = TextBeastDescription.bounds.size.y + 0.1f;
	}

	private void OnDisable()
	{
		IT_Gesture.onSwipeEndE -= OnSwipe;
		LeftArrowButton.OnClick -= SwipeLeft;
		RightArrowButton.OnClick -= SwipeRight;
		// If the object is deactivated during a swipe, SwipeCoroutine stops before it re-enables
		// input, so input is restored here.
		tk2dUIManager.Instance.enabled = true;
	}

	private void OnSwipe(SwipeInfo swipeInfo)
	{
		// activeSelf reads only the arrow's own flag, which AllowSwipeBetweenBeasts sets. Hiding
		// SwipeArrowsHolder through HideQuestsButton does not block gestures.
		if (_changePageCallback == null || !LeftArrowButton.gameObject.activeSelf)
		{
			return;
		}
		// Ignores gesture swipes while a slide is still running, so only one clone moves at a
		// time.
		if (!_swipeTweenInProgress)
		{
			DirectionalSwipeHelper.SwipeDirection swipeDirection = _directionalSwipeHelper.IsValidSwipe(swipeInfo);
			if (swipeDirection == DirectionalSwipeHelper.SwipeDirection.Left)
			{
				SwipeLeft();
			}
			else if (swipeDirection == DirectionalSwipeHelper.SwipeDirection.Right)
			{
				SwipeRight();
			}
		}
	}

	private void SwipeLeft()
	{
		// A left move passes -1 and a right move passes +1. The sign sets both the page-change
		// direction and the clone's slide direction.
		StartCoroutine(SwipeCoroutine(-1));
	}

	private void SwipeRight()
	{
		StartCoroutine(SwipeCoroutine(1));
	}

	public void SetPaper(GameObject paperSprite)
	{
		_paperSprite = paperSprite;
	}

	private IEnumerator SwipeCoroutine(int dir)
	{
		_swipeTweenInProgress = true;
		tk2dUIManager.Instance.enabled = false;
		// The clone shows the current page while the live panel changes underneath it.
		GameObject beastInfoPanelDummy = UnityEngine.Object.Instantiate(DummyHolder);
		RebuildMasksInClonedPanel(beastInfoPanelDummy);
		GameObject paper = UnityEngine.Object.Instantiate(_paperSprite);
		paper.transform.SetParent(beastInfoPanelDummy.transform);
		Vector3 position = beastInfoPanelDummy.transform.position;
		// Moves the clone 15 units along z so it sits at a different depth from the live panel.
		// The paper copy is then set to local z 2 inside the clone.
		position.z -= 15f;
		beastInfoPanelDummy.transform.position = position;
		position = paper.transform.localPosition;
		position.z = 2f;
		paper.transform.localPosition = position;
		// The live panel is repopulated while the clone still covers it.
		_changePageCallback(dir);
		// Slides the clone 20 units along x in the swipe direction over one second with a cubic
		// ease-out, and destroys it when the tween completes.
		LeanTween.moveLocalX(beastInfoPanelDummy, beastInfoPanelDummy.transform.position.x + (float)dir * 20f, 1f).setEase(LeanTweenType.easeOutCubic).setOnComplete((Action)delegate
		{
			UnityEngine.Object.Destroy(beastInfoPanelDummy);
		});
		// Waits for the same one second as the tween before clearing the busy flag and restoring
		// input.
		yield return new WaitForSeconds(1f);
		_swipeTweenInProgress = false;
		tk2dUIManager.Instance.enabled = true;
	}

	/// <summary>
	/// Each cloned mask's mesh reference is cleared before Build, so the clone builds its own mask
	/// mesh instead of keeping the one copied from the original.
	/// </summary>
	private void RebuildMasksInClonedPanel(GameObject clonedPanel)
	{
		if (!(clonedPanel != null))
		{
			return;
		}
		tk2dUIMask[] componentsInChildren = clonedPanel.GetComponentsInChildren<tk2dUIMask>();
		if (componentsInChildren == null || componentsInChildren.Length <= 0)
		{
			return;
		}
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			tk2dUIMask mask = componentsInChildren[i];
			if (!(mask != null))
			{
				continue;
			}
			MeshFilter meshFilter = mask.GetComponent<MeshFilter>();
			if (meshFilter != null)
			{
				meshFilter.sharedMesh = null;
			}
			mask.Build();
		}
	}
}
