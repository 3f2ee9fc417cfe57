/*
 * Shows a vertically scrolling skill tree using a fixed pool of node objects that are recycled as
 * the user scrolls, with an info panel for the selected upgrade. Init must run first: it sizes the
 * pool, spaces the nodes, creates them and adds the close and buy callbacks. OnEnable resets the
 * panel and, once Init has set the tier array, DisplayUpgrades binds tiers to nodes and scrolls to
 * a target node. While scrolling, UpdateSkillNodeOrder moves one end node to the opposite end and
 * rebinds it; Update auto-selects the centre node once scrolling settles; LateUpdate rebuilds a
 * spline mesh through the nodes. HighlightUpgrade fills the panel, sets the arrow states, animates
 * the scroll and invokes the upgrade-pressed callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;
using Unicorn;
using Unicorn.Store;
using Unicorn.Scenes.CaseHub;

public class SkillTreeUI : MonoBehaviour
{
	#region Constants
	
	/// <summary>
	/// Background sprite names for the selected-node display, chosen by whether the node at
	/// _screenCenterNodeIndex is purchased.
	/// </summary>
	private const string _purchasedSkillBGName = "info_metal_icon_png";
	private const string _notPurchasedSkillBGName = "Skill_Background_Png";
	/// <summary>
	/// Local Y of SelectedNodeDisplay for the purchased and not-purchased backgrounds.
	/// </summary>
	private const float _purchasedSkillY = 2.145f;
	private const float _notPurchasedSkillY = 2.28f ;
	/// <summary>
	/// Seconds the highlight coroutine takes to ease the scroll to a selected node.
	/// </summary>
	private const float _scrollDuration = 1.0f;

	#endregion
	#region Inspector Variables

	[SerializeField] private GameObject SkillButtonPrefab;
	[SerializeField] private Transform ScrollContentHolder;
	[SerializeField] private Transform ScrollCenterTransform;
	[SerializeField] private Transform TopLineConnector;
	[SerializeField] private Transform BottomLineConnector;
	[SerializeField] private Transform TopScrollLimit;
	[SerializeField] private Transform BottomScrollLimit;
	[SerializeField] private tk2dUIScrollableArea ScrollArea;

	[SerializeField] private tk2dUIItem CloseButton;

	[SerializeField] private TextMeshPro SelectedLevelLabel;
	[SerializeField] private TextMeshPro SelectedUpgradeNameLabel;
	[SerializeField] private TextMeshPro SelectedUpgradeDescriptionLabel;

	[SerializeField] private tk2dUIItem BuyButton;
	[SerializeField] private TextMeshPro CostValueLabel;
	[SerializeField] private GameObject SelectedNodeDisplay;
	[SerializeField] private tk2dSprite SelectedNodeBGIcon;
	[SerializeField] private tk2dSprite SelectedNodeDisplayIcon;
	[SerializeField] private GameObject UpgradedLabel;
	[SerializeField] private GameObject LockedLabel;

	[SerializeField] private tk2dUIItem UpArrowButton;
	[SerializeField] private tk2dUIItem DownArrowButton;

	[SerializeField] private AbstractButtonGlowFX BuyButtonFX;
	[SerializeField] private MeshFilter ConnectingLineFilter;

	/// <summary>
	/// Visible length divided by this gives the node spacing, and the buffer adds that many extra
	/// nodes at each end; with the defaults the pool is 4 + 2*2 = 8 nodes.
	/// </summary>
	[SerializeField] private int UpgradesToShowAtOnce = 4;
	[SerializeField] private int UpgradeBufferSize = 2;
	[SerializeField] private float UpgradeDistanceFromCenter = 1.0f;
	/// <summary>
	/// Number of tiers the up and down arrows move the selection, clamped to the first and last
	/// tier.
	/// </summary>
	[SerializeField] private int ArrowSkipAmount = 4;

    #endregion

    #region Private Members

    /// <summary>
    /// Tiers ordered bottom to top; each node shows only UpgradesForTier[0] of its tier.
    /// </summary>
    private UpgradeTier[] _skillTreeArray;
    
    private Action<UpgradeDefinition> _onUpgradePressed;
    private Action _updateUpgradesNotification;

	/// <summary>
	/// _skillNodeSpawnCount is the pool size. _centeredUpgradeIndex is the reference tier for
	/// recycling: with 8 nodes the pool holds tiers from it minus 3 to it plus 4. _centerNodeIndex
	/// is ceil(pool/2), 4 for 8 nodes.
	/// </summary>
	private int _skillNodeSpawnCount;
	private float _distanceBetweenNodes;
	private int _centeredUpgradeIndex;
	private int _centerNodeIndex;
	/// <summary>
	/// Position in _skillNodes of the node nearest ScrollCenterTransform, or of the last
	/// highlighted node.
	/// </summary>
	private int _screenCenterNodeIndex;
	/// <summary>
	/// Tier index of the current selection, read by the arrow handlers.
	/// </summary>
	private int _highlightedSkillTreeUpgradeIndex;
	
	/// <summary>
	/// _nodeHighlighted blocks Update's auto-select until a scroll clears it.
	/// _nodeHighlightAnimPlaying stops scroll events raised by the highlight animation itself from
	/// clearing the selection.
	/// </summary>
	private bool _nodeHighlighted;
	private bool _nodeHighlightAnimPlaying;

    /// <summary>
    /// Overwritten in Init with half the visible length; it is the margin above the top tier and
    /// below the bottom tier inside the content.
    /// </summary>
    private float _offsetFromScrollLimit = 1.2f;
    private float _unloadUnusedAssetsInterval = 8.0f;

	private List<SkillTreeUIUpgradeNode> _skillNodes;
    /// <summary>
    /// Spline control points: the bottom connector, one per node, then the top connector, so its
    /// count is the pool size plus 2.
    /// </summary>
    private List<Vector3> _skillNodePositions;
    private Vector3[] _splinePositions;
    private tk2dSpriteCollectionData _skillSpriteCollection;
    private AbstractBackground _abstractBackground;
    private tk2dBaseSprite _upArrowSprite;
    private tk2dBaseSprite _downArrowSprite;
    /// <summary>
    /// _previousScrollValue gives the scroll direction per scroll event; _previousUpdateScrollValue
    /// detects per frame that scrolling has stopped.
    /// </summary>
    private float _previousScrollValue, _previousUpdateScrollValue;
    private float _unloadUnusedAssetsTimer;

    #endregion

	#region Monobehaviour callbacks

	/// <summary>
	/// Handlers added here are removed in OnDisable, so each enable leaves exactly one subscription
	/// per handler.
	/// </summary>
	private void OnEnable()
    {
		ResetDisplay();

		if (_skillTreeArray != null)
        {
			DisplayUpgrades();
			MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
        }
        ScrollArea.OnScroll += UpdateSkillNodeOrder;
        UpArrowButton.OnClick += OnUpArrowPressed;
        DownArrowButton.OnClick += OnDownArrowPressed;
    }

    private void OnDisable()
    {
        StoreUI storeUI = FindObjectOfType<StoreUI>();
        PotionBrewingPopupUi potionBrewUi = FindObjectOfType<PotionBrewingPopupUi>();
        // The settings icon is faded back in only in the CaseSelect scene while neither a store
        // nor a potion brewing popup is active.
        if (SceneManager.DetermineCurrentScene() == SceneManager.SceneName.CaseSelect && 
            (storeUI == null || !storeUI.gameObject.activeSelf)  &&
            (potionBrewUi == null || !potionBrewUi.gameObject.activeSelf))
        {
            if (MainController.Instance != null)
            {
                MainController.Instance.GetUserStatUI().FadeSettingsIcon(true);
            }
        }
        ScrollArea.OnScroll -= UpdateSkillNodeOrder;
        UpArrowButton.OnClick -= OnUpArrowPressed;
        DownArrowButton.OnClick -= OnDownArrowPressed;

        // Runs on every disable, so both Hide methods trigger it.
        if (_updateUpgradesNotification != null)
        {
            _updateUpgradesNotification();
        }
    }

    public enum ScrollDirections
	{
		None,
		Right,
		Left,
	}
	/// <summary>
	/// Recycles at most one node per scroll event. Node 0 is the lowest node and the last node the
	/// highest; when the midpoint between them drifts past ScrollCenterTransform in the scroll
	/// direction, the node at the far end is moved one spacing beyond the other end and rebound to
	/// the next tier.
	/// </summary>
	private void UpdateSkillNodeOrder(tk2dUIScrollableArea scrolledArea)
	{
		// Keeps the content inside 0 to ContentLength - VisibleAreaLength.
		ScrollContentHolder.localPosition = ScrollContentHolder.localPosition.WithY(Mathf.Clamp(ScrollContentHolder.localPosition.y, 0, ScrollArea.ContentLength - ScrollArea.VisibleAreaLength));
		
		// A user scroll drops the current selection and hides the buy button, so Update can
		// auto-select again once scrolling stops.
		if (_nodeHighlighted && !_nodeHighlightAnimPlaying)
		{
			BuyButton.gameObject.SetActive(false);
			_nodeHighlighted = false;
		}


		float closestNodeToCenterDistance = Mathf.Infinity;
		int closestNodeIndex = 0;
		for(int i = 0; i < _skillNodes.Count; ++i)
		{
			float thisNodeDistance = Mathf.Abs((ScrollCenterTransform.position.y) - _skillNodes[i].transform.position.y);
            if (thisNodeDistance < closestNodeToCenterDistance)
            {
                closestNodeToCenterDistance = thisNodeDistance;
                closestNodeIndex = i;
            }
		}
		_screenCenterNodeIndex = closestNodeIndex;

		float centerOffset = _skillNodes[0].transform.position.y + (_skillNodes[_skillNodes.Count - 1].transform.position.y - _skillNodes[0].transform.position.y)*0.5f;
		
		if(ScrollArea.Value > _previousScrollValue)
		{
			// With 6 nodes this is _centeredUpgradeIndex - 3; a negative result means no lower
			// tier exists and nothing is recycled.
			int upgradeIndexToPullIn = _centeredUpgradeIndex - _skillNodeSpawnCount/2;
			if((centerOffset > ScrollCenterTransform.position.y) && upgradeIndexToPullIn >= 0)
			{
				// The top node moves one spacing below node 0 and takes the opposite side of
				// centre from node 0, keeping the left-right zigzag.
				Vector3 newNodePosition = _skillNodes[_skillNodes.Count-1].transform.position.WithY(_skillNodes[0].transform.position.y - _distanceBetweenNodes);

				if(_skillNodes[0].transform.position.x > ScrollCenterTransform.position.x)
				{
					newNodePosition.x = ScrollCenterTransform.position.x - UpgradeDistanceFromCenter;
					_skillNodes[_skillNodes.Count-1].ChangeOriginalXToLeftXPosition();
				}
				else
				{
					newNodePosition.x = ScrollCenterTransform.position.x + UpgradeDistanceFromCenter;
					_skillNodes[_skillNodes.Count-1].ChangeOriginalXToRightXPosition();
				}

				_skillNodes[_skillNodes.Count-1].transform.position = newNodePosition;
				_skillNodes.Insert(0,_skillNodes[_skillNodes.Count-1]);
				_skillNodes.RemoveAt(_skillNodes.Count-1);

				bool isUpgradeUnlocked;

				// Tier 0 is always unlocked; any other tier counts as unlocked only when the
				// previous tier's first upgrade is purchased and is not a customisation item.
				if(upgradeIndexToPullIn > 0)
				{
					isUpgradeUnlocked =  (_skillTreeArray[Mathf.Max(upgradeIndexToPullIn-1, 0)].UpgradesForTier[0].TypeSettings.Type != UpgradeDefinition.Types.customisation_item) && (MainController.Instance.User.IsUpgradePurchased(_skillTreeArray[Mathf.Max(upgradeIndexToPullIn-1, 0)].UpgradesForTier[0]));
				}
				else
				{
					isUpgradeUnlocked = true;
				}
				_skillNodes[0].ChangeRepresentedUpgradeAndAppearance(_skillTreeArray[Mathf.Max(upgradeIndexToPullIn, 0)].UpgradesForTier[0],upgradeIndexToPullIn, isUpgradeUnlocked);

				--_centeredUpgradeIndex;
			}
		}
		else if(ScrollArea.Value < _previousScrollValue)
		{
			// With 8 nodes this is _centeredUpgradeIndex + 5; for example, a centre of 3 pulls in
			// tier 8, one above the pool's top tier 7.
			int upgradeIndexToPullIn = _centeredUpgradeIndex + (_centerNodeIndex + 1);
			if((centerOffset < ScrollCenterTransform.position.y) && upgradeIndexToPullIn <= _skillTreeArray.Length-1)
			{
				// Node 0 moves one spacing above the current top node and takes the opposite side
				// from it.
				Vector3 newNodePosition = _skillNodes[0].transform.position.WithY(_skillNodes[_skillNodes.Count-1].transform.position.y + _distanceBetweenNodes);

				if(_skillNodes[_skillNodes.Count-1].transform.position.x > ScrollCenterTransform.position.x)
				{
					newNodePosition.x = ScrollCenterTransform.position.x - UpgradeDistanceFromCenter;
					_skillNodes[0].ChangeOriginalXToLeftXPosition();
				}
				else
				{
					newNodePosition.x = ScrollCenterTransform.position.x + UpgradeDistanceFromCenter;
					_skillNodes[0].ChangeOriginalXToRightXPosition();
				}

				_skillNodes[0].transform.position = newNodePosition;
				_skillNodes.Add(_skillNodes[0]);
				_skillNodes.RemoveAt(0);

				bool isUpgradeUnlocked = (_skillTreeArray[Mathf.Min(upgradeIndexToPullIn-1, _skillTreeArray.Length-1)].UpgradesForTier[0].TypeSettings.Type != UpgradeDefinition.Types.customisation_item) && (MainController.Instance.User.IsUpgradePurchased(_skillTreeArray[Mathf.Min(upgradeIndexToPullIn-1, _skillTreeArray.Length-1)].UpgradesForTier[0]));
				_skillNodes[_skillNodes.Count-1].ChangeRepresentedUpgradeAndAppearance(_skillTreeArray[Mathf.Min(upgradeIndexToPullIn, _skillTreeArray.Length-1)].UpgradesForTier[0],upgradeIndexToPullIn,isUpgradeUnlocked);
				++_centeredUpgradeIndex;
			}
		}

		// Stored so the next scroll event can compare values and tell the direction.
		_previousScrollValue = ScrollArea.Value;
	}

	/// <summary>
	/// Moves the selection up ArrowSkipAmount tiers; for example, tier 2 with a skip of 4 in a
	/// 5-tier tree selects tier 4. Ignored while the scroll animation runs or when nothing is
	/// selected.
	/// </summary>
	private void OnUpArrowPressed()
	{
		if(_highlightedSkillTreeUpgradeIndex < _skillTreeArray.Length-1 && !_nodeHighlightAnimPlaying && _nodeHighlighted)
		{
			int nextUpgradeToHighlightIndex = Mathf.Min(_highlightedSkillTreeUpgradeIndex + ArrowSkipAmount, _skillTreeArray.Length-1);
			HighlightUpgrade(_skillTreeArray[nextUpgradeToHighlightIndex].UpgradesForTier[0]);
		}
	}

	private void OnDownArrowPressed()
	{
		if(_highlightedSkillTreeUpgradeIndex > 0 && !_nodeHighlightAnimPlaying && _nodeHighlighted)
		{
			int nextUpgradeToHighlightIndex = Mathf.Max(_highlightedSkillTreeUpgradeIndex - ArrowSkipAmount, 0);
			HighlightUpgrade(_skillTreeArray[nextUpgradeToHighlightIndex].UpgradesForTier[0]);
		}
	}

	/// <summary>
	/// Once the scroll value changes by no more than 0.0005 between frames, nothing is selected and
	/// the scroll background isn't pressed, every node highlight is cleared and the node nearest
	/// the centre is selected.
	/// </summary>
	private void Update()
	{
		if (_skillNodes != null)
		{
			if (Mathf.Abs(ScrollArea.Value - _previousUpdateScrollValue) <= 0.0005f && !_nodeHighlighted && !ScrollArea.backgroundUIItem.IsPressed)
			{
				for (int j = 0; j < _skillNodes.Count; ++j)
				{
					_skillNodes[j].ToggleHighlight(string.Empty);
				}
				HighlightUpgrade(_skillNodes[_screenCenterNodeIndex].UpgradeDefinition);
			}
			_previousUpdateScrollValue = ScrollArea.Value;
		}
	}


	/// <summary>
	/// Rebuilds the connecting line after all scrolling for the frame; every 8 seconds of
	/// accumulated frame time, unused assets are also unloaded.
	/// </summary>
	private void LateUpdate()
	{
		UpdateLineRenderer();

		_unloadUnusedAssetsTimer += Time.deltaTime;
		if(_unloadUnusedAssetsTimer >= _unloadUnusedAssetsInterval)
		{
			Resources.UnloadUnusedAssets();
			_unloadUnusedAssetsTimer = 0;
		}
	}

	/// <summary>
	/// Index i + 1 is used because slot 0 holds the bottom connector. The previous line mesh is
	/// destroyed before each rebuild, since a new mesh is generated every call.
	/// </summary>
	private void UpdateLineRenderer()
	{
		if (_skillNodes != null && gameObject.activeInHierarchy)
		{
			for (int i = 0; i < _skillNodes.Count; ++i)
			{
				_skillNodePositions[i + 1] = (_skillNodes[i].transform.position + Vector3.back * transform.position.z);
			}

			_splinePositions = LineRendererUtils.CreateSplineFromWayPoints(_skillNodePositions);
			Destroy(ConnectingLineFilter.mesh);
			ConnectingLineFilter.mesh = LineRendererUtils.GenerateLineMeshFromPositions(_splinePositions,0.18f);
		}
	}
	#endregion
	#region Public Functions

	/// <summary>
	/// Spacing, pool size and _offsetFromScrollLimit must be set before CreateSkillNodes reads
	/// them. For example, limits 4 units apart with 4 visible upgrades give a spacing of 1 and an
	/// offset of 2, and 8 nodes give a _centerNodeIndex of 4.
	/// </summary>
	public void Init(UpgradeTier[] skillTreeArray, Action<UpgradeDefinition> onUpgradePressed, Action onUpgradePurchasePressed, Action onBackPressed = null, bool immediatelyHide = false, Action updateUpgradesNotification = null)
    {
	    _updateUpgradesNotification = updateUpgradesNotification;
        _skillTreeArray = skillTreeArray;
		
        _onUpgradePressed = onUpgradePressed;

		_skillNodeSpawnCount = UpgradesToShowAtOnce + UpgradeBufferSize*2;
		_distanceBetweenNodes = (TopScrollLimit.position.y - BottomScrollLimit.position.y)/(UpgradesToShowAtOnce);

		_centerNodeIndex = Mathf.CeilToInt((float)_skillNodeSpawnCount/2.0f);
		
		// Setup Scroll Area
		ScrollArea.VisibleAreaLength = TopScrollLimit.position.y - BottomScrollLimit.position.y;
 		_offsetFromScrollLimit = ScrollArea.VisibleAreaLength/2;


		CreateSkillNodes();

		// Make sure this is well managed, as adding things to Action will make subsequent lesson do callbacks also fire
		CloseButton.OnClick += onBackPressed;
		BuyButton.OnClick += onUpgradePurchasePressed;
		
		// Hidden only after CreateSkillNodes, so the clones made from it were created active.
		SkillButtonPrefab.SetActive(false);

		_skillSpriteCollection = (Resources.Load("SkillSpriteCollection Data/SkillSpriteCollection") as GameObject).GetComponent<tk2dSpriteCollectionData>();

		// The background starts inactive; ShowSkillTreeWithBGFade activates it and fades it in.
		_abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2f);
		//make sure its off so I can fade it on.

		_abstractBackground.gameObject.SetActive(false);

		_downArrowSprite = DownArrowButton.GetComponentInChildren<tk2dBaseSprite>();
		_upArrowSprite = UpArrowButton.GetComponentInChildren<tk2dBaseSprite>();

		if(immediatelyHide)
		{
			gameObject.SetActive(false);
		}
	}

	public AbstractBackground GetAbstractBackgroundReference()
	{
		return _abstractBackground;
	}

	/// <summary>
	/// One-shot: the captured callback is nulled after its first call, so later buy clicks run the
	/// lambda but do nothing.
	/// </summary>
	public void AddCallbacksForTutorial(Action onUpgradePurchased)
	{
		BuyButton.OnClick += () =>
			{
				if(onUpgradePurchased != null)
				{
					onUpgradePurchased();
					onUpgradePurchased = null;
				}
			};
	}

	public void AutoSelectFirstNodeTutorial()
	{
		HighlightUpgrade(_skillNodes[0].UpgradeDefinition);
	}

	/// <summary>
	/// Node i is placed spacing * (pool - i - 1) below the start point, so node 0 is lowest.
	/// ContentLength is spacing * (tiers - 1) plus both margins; for example, 10 tiers with spacing
	/// 1 and offset 2 give 13. Each node calls HighlightUpgrade when pressed.
	/// </summary>
	private void CreateSkillNodes()
	{
		_skillNodes = new List<SkillTreeUIUpgradeNode>();
		_skillNodePositions = new List<Vector3>();

		// Have to add an extra position to the spline definition inorder to close the circle
		_skillNodePositions.Add(BottomLineConnector.position + Vector3.back * transform.position.z);
		
		Vector3 originalNodePosition = new Vector3(ScrollCenterTransform.position.x,ScrollContentHolder.position.y - _offsetFromScrollLimit, ScrollCenterTransform.position.z);

		
		for(int i = 0; i < _skillNodeSpawnCount; ++i)
		{
			GameObject newSkillNode = Instantiate(SkillButtonPrefab) as GameObject;
			newSkillNode.transform.parent = ScrollContentHolder;

			Vector3 offsetBetweenNodes = Vector3.down * (_distanceBetweenNodes*((_skillNodeSpawnCount - (i + 1))));
			newSkillNode.transform.position = originalNodePosition + offsetBetweenNodes;


			_skillNodePositions.Add(newSkillNode.transform.position);
			_skillNodes.Add(newSkillNode.GetComponent<SkillTreeUIUpgradeNode>());
			_skillNodes[i].Init(HighlightUpgrade, null);
		}
		
		_skillNodePositions.Add(TopLineConnector.position + Vector3.back * transform.position.z);

		ScrollArea.ContentLength = _distanceBetweenNodes* (_skillTreeArray.Length-1) + (_offsetFromScrollLimit*2);
		UpdateLineRenderer();
	}

	/// <summary>
	/// Finds the tier whose first upgrade matches by Id; unlockedUpgradeLevel is that tier's index
	/// plus 1, or stays 0 if none matches. The first tier dims and disables the down arrow and the
	/// last tier dims and disables the up arrow. The status text and scroll animation only happen
	/// if a pooled node currently shows the upgrade.
	/// </summary>
	private void HighlightUpgrade(UpgradeDefinition pressedUpgrade)
	{
		int unlockedUpgradeLevel = 0;
		for (int i = 0; i < _skillTreeArray.Length; ++i)
		{
			if (_skillTreeArray[i].UpgradesForTier[0].Id.Equals(pressedUpgrade.Id))
			{
				unlockedUpgradeLevel = i + 1;
				_highlightedSkillTreeUpgradeIndex = i;
				break;
			}
		}

		if(unlockedUpgradeLevel == 1)
		{
			_upArrowSprite.color = _upArrowSprite.color.WithA(1);
			_downArrowSprite.color = _downArrowSprite.color.WithA(0.25f);
			UpArrowButton.enabled = true;
			DownArrowButton.enabled = false;
		}
		else if(unlockedUpgradeLevel == _skillTreeArray.Length)
		{
			_upArrowSprite.color = _upArrowSprite.color.WithA(0.25f);
			_downArrowSprite.color = _downArrowSprite.color.WithA(1);
			UpArrowButton.enabled = false;
			DownArrowButton.enabled = true;
		}
		else
		{
			_upArrowSprite.color = _upArrowSprite.color.WithA(1);
			_downArrowSprite.color = _downArrowSprite.color.WithA(1);
			UpArrowButton.enabled = true;
			DownArrowButton.enabled = true;
		}

		Localiser.ReassignMeshMaterial(SelectedUpgradeNameLabel);
		SelectedUpgradeNameLabel.text = pressedUpgrade.Name;
		// Cost is shown with culture-specific digit grouping and no decimals.
		CostValueLabel.text = String.Format(Locale.Culture, "{0:n0}", pressedUpgrade.Cost);
		
		for (int i = 0; i < _skillNodes.Count; ++i)
	    {
			_skillNodes[i].ToggleHighlight(pressedUpgrade.Id);
			if (_skillNodes[i].RepresentedUpgradeId.Equals(pressedUpgrade.Id))
			{
				ToggleNodeDisplayInfo(_skillNodes[i].CurrentNodeStatus,pressedUpgrade, unlockedUpgradeLevel);
				HighlightSelectedNode(_skillNodes[i].transform);
				_screenCenterNodeIndex = i;
			}
		}

		// A sprite is swapped in only if the collection defines it; otherwise the previous icon
		// stays.
		if (_skillNodes[_screenCenterNodeIndex].CurrentNodeStatus == SkillTreeUIUpgradeNode.NodeStatus.Purchased)
		{
			SelectedNodeBGIcon.SetSprite(_purchasedSkillBGName);
			SelectedNodeDisplay.transform.localPosition = SelectedNodeDisplay.transform.localPosition.WithY(_purchasedSkillY);
			if (_skillSpriteCollection.GetSpriteDefinition(pressedUpgrade.PurchasedSpriteID) != null)
			{
				SelectedNodeDisplayIcon.SetSprite(_skillSpriteCollection, pressedUpgrade.PurchasedSpriteID);
			}
		}
		else
		{
			SelectedNodeBGIcon.SetSprite(_notPurchasedSkillBGName);
			SelectedNodeDisplay.transform.localPosition = SelectedNodeDisplay.transform.localPosition.WithY(_notPurchasedSkillY);
			if (_skillSpriteCollection.GetSpriteDefinition(pressedUpgrade.NotYetPurchasedSpriteID) != null)
			{
				SelectedNodeDisplayIcon.SetSprite(_skillSpriteCollection, pressedUpgrade.NotYetPurchasedSpriteID);
			}
		}

		SelectedNodeDisplay.SetActive(true);

		// Fires for every selection, including the automatic ones from Update and DisplayUpgrades.
		if (_onUpgradePressed != null)
		{
			_onUpgradePressed.Invoke(pressedUpgrade);
		}

		_nodeHighlighted = true;
	}

	/// <summary>
	/// Only AvailableForPurchase shows the buy button; each title replaces "{0}" with the 1-based
	/// tier level. A status not listed leaves the panel unchanged.
	/// </summary>
	private void ToggleNodeDisplayInfo(SkillTreeUIUpgradeNode.NodeStatus pressedNodeStatus, UpgradeDefinition pressedUpgrade, int tierLevel)
	{
		Localiser.ReassignMeshMaterial(SelectedUpgradeDescriptionLabel);
		Localiser.ReassignMeshMaterial(SelectedLevelLabel);

		switch (pressedNodeStatus)
		{
			case SkillTreeUIUpgradeNode.NodeStatus.Purchased:
				{
					BuyButton.gameObject.SetActive(false);
					UpgradedLabel.SetActive(true);
					LockedLabel.SetActive(false);
					SelectedUpgradeDescriptionLabel.text = pressedUpgrade.Description;
					SelectedLevelLabel.text = Localiser.Localise("skill_tree_purchased_title").Replace("{0}", tierLevel.ToString());
				}
				break;
			case SkillTreeUIUpgradeNode.NodeStatus.AvailableForPurchase:
				{
					BuyButton.gameObject.SetActive(true);
					UpgradedLabel.SetActive(false);
					LockedLabel.SetActive(false);
					SelectedUpgradeDescriptionLabel.text = pressedUpgrade.Description;
					SelectedLevelLabel.text = Localiser.Localise("skill_tree_available_for_purchase_title").Replace("{0}", tierLevel.ToString());
				}
				break;
			case SkillTreeUIUpgradeNode.NodeStatus.UnavailableDueToLevel:
				{
					BuyButton.gameObject.SetActive(false);
					UpgradedLabel.SetActive(false);
					LockedLabel.SetActive(true);
					SelectedUpgradeDescriptionLabel.text = string.Format(Localiser.Localise("skill_tree_insufficient_level"),tierLevel);
					SelectedLevelLabel.text = Localiser.Localise("skill_tree_insufficient_level_title").Replace("{0}", tierLevel.ToString());
				}
				break;
			case SkillTreeUIUpgradeNode.NodeStatus.UnavailableDueToIncompleteTier:
				{
					BuyButton.gameObject.SetActive(false);
					UpgradedLabel.SetActive(false);
					LockedLabel.SetActive(true);
					SelectedUpgradeDescriptionLabel.text = Localiser.Localise("skill_tree_complete_previous_tiers");
					SelectedLevelLabel.text = Localiser.Localise("skill_tree_complete_previous_tiers_title").Replace("{0}", tierLevel.ToString());
				}
				break;
		}
	}

	/// <summary>
	/// Unity's string form of StopCoroutine only stops coroutines started by name, so starting it
	/// by name here keeps a single scroll animation running.
	/// </summary>
	private void HighlightSelectedNode(Transform selectedNode)
	{
		StopCoroutine("HighlightSelectedNodeCoroutine");
		StartCoroutine("HighlightSelectedNodeCoroutine", selectedNode);
	}

	/// <summary>
	/// Waits for end of frame before reading positions. The target value maps the node's depth
	/// below the content holder to the scroll range: for example, a local Y of -6 with visible
	/// length 4 and content length 13 gives (6 - 2) / 9, about 0.44. SmoothStep clamps, so the
	/// final step lands exactly on the target.
	/// </summary>
	private IEnumerator HighlightSelectedNodeCoroutine(Transform selectedNode)
	{
		_nodeHighlightAnimPlaying = true;
		yield return new WaitForEndOfFrame();

		float scrollValueStart = ScrollArea.Value;
		float scrollValueFinish = (Mathf.Abs(selectedNode.localPosition.y) - ScrollArea.VisibleAreaLength/2)/(ScrollArea.ContentLength - ScrollArea.VisibleAreaLength);
		float timer = 0.0f;
		while (timer < _scrollDuration)
		{
			timer += Time.deltaTime;
			ScrollArea.Value = Mathf.Lerp(scrollValueStart, scrollValueFinish, Mathf.SmoothStep(0.0f, 1.0f, timer / _scrollDuration));
			yield return null;
		}

		_nodeHighlightAnimPlaying = false;
	}

	public void HideSkillTreeWithBGFade()
	{
		// Captured before deactivation so the cancel sound only plays if the tree was visible;
		// deactivating triggers OnDisable.
		bool selfActive = gameObject.activeInHierarchy;

		gameObject.SetActive(false);
		_abstractBackground.FadeOutAbstractBackground(.5f,null,1.0f);

		if (selfActive)
		{
			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
		}
	}

	public void HideSkillTreeWithoutBGFade()
	{
		bool selfActive = gameObject.activeInHierarchy;

		gameObject.SetActive(false);

		if (selfActive)
		{
			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
		}
	}

	/// <summary>
	/// The tree itself is activated only in the fade-in callback, so OnEnable and DisplayUpgrades
	/// run after the fade completes.
	/// </summary>
	public void ShowSkillTreeWithBGFade(Action onShown = null)
	{
		_abstractBackground.gameObject.SetActive(true);

		_abstractBackground.FadeInAbstractBackground(.5f, () =>
				{
					gameObject.SetActive(true);

					if (onShown != null)
					{
						onShown();
					}
				},1.0f);
	}

	public void ShowSkillTreeWithoutBGFade()
	{
		gameObject.SetActive(true);
	}
	
	/// <summary>
	/// Chooses a starting tier, binds consecutive tiers to the pool, positions the nodes and
	/// scrolls to a target node before selecting it. pool/2 - 1 (3 for 8 nodes) serves as a "no
	/// base found" marker.
	/// </summary>
	public void DisplayUpgrades(int skillTreeIndexOverride = -1)
	{
		//we want to center it on the latest upgrade we HAVENT bought
		int baseIndex = _skillNodeSpawnCount/2-1;


		//We want to find the first unpurchased upgrade
		if(skillTreeIndexOverride == -1)
		{
			// Finds the first tier with any unpurchased upgrade that is not a customisation item,
			// scanning every upgrade in each tier.
			for (int i = 0; i < _skillTreeArray.Length; i++)
			{
				for (int j = 0; j < _skillTreeArray[i].UpgradesForTier.Length; j++)
				{
					UpgradeDefinition upgradeDef = _skillTreeArray[i].UpgradesForTier[j];
					if (upgradeDef.TypeSettings.Type != UpgradeDefinition.Types.customisation_item && !MainController.Instance.User.IsUpgradePurchased(upgradeDef))
					{
						baseIndex = Mathf.Clamp(UpgradeBufferSize + i - (_skillNodeSpawnCount / 2 - 1), 0, _skillTreeArray.Length - 1);
						break;
					}
				}

				//just break if we've selected a base level.
				if(baseIndex != _skillNodeSpawnCount/2-1) break;
			}
		}
		else
		{
			UpgradeDefinition upgradeDef = _skillTreeArray[skillTreeIndexOverride].UpgradesForTier[0];

			if(upgradeDef.TypeSettings.Type != UpgradeDefinition.Types.customisation_item && !MainController.Instance.User.IsUpgradePurchased(upgradeDef))
			{
				baseIndex = Mathf.Clamp(UpgradeBufferSize + skillTreeIndexOverride - (_skillNodeSpawnCount/2-1), 0, _skillTreeArray.Length-1);
			}
		}

		



		// No base was chosen (everything is purchased, or the override tier is already bought), so
		// the view starts near the top: 20 tiers and 8 nodes give max(0, 19 - 4) = 15.
		if(baseIndex == _skillNodeSpawnCount/2-1)
		{
			baseIndex = Mathf.Clamp(_skillTreeArray.Length-1 - (_skillNodeSpawnCount/2), 0 , 1000);
		}

		
		
		
		// The first bound tier is baseIndex - 3 (for 8 nodes), clamped so the pool doesn't run
		// past the last tier; for example, a baseIndex of 5 gives a start of 2 and a centre of 5.
		_centeredUpgradeIndex = (Mathf.Clamp(baseIndex - (_skillNodeSpawnCount/2-1), 0, _skillTreeArray.Length-_skillNodes.Count)) + (_skillNodeSpawnCount/2-1);
		//iterate through the skill nodes, get the relevant upgrade tier and give that to the nodes
		int upgradeIndexOfTargetNode = -1;
		for(int i = 0; i < _skillNodes.Count; ++i)
		{
			int upgradeTierDefinitionArrayIndex = (Mathf.Clamp(baseIndex - (_skillNodeSpawnCount/2-1), 0, _skillTreeArray.Length-_skillNodes.Count))+i;

			// Nodes beyond the last tier are left as they were.
			if(upgradeTierDefinitionArrayIndex < _skillTreeArray.Length)
			{
				if(upgradeTierDefinitionArrayIndex == skillTreeIndexOverride && upgradeIndexOfTargetNode == -1)
				{
					upgradeIndexOfTargetNode = i;
				}


				bool isUpgradeUnlocked = true;
				// search whole tier to see if player has unlocked upgrade

				if (upgradeTierDefinitionArrayIndex > 0)
				{
					// A tier is unlocked only if every non-customisation upgrade in the tier below
					// is purchased. Without an override, the first node whose lower tier is
					// incomplete makes the node below it, holding that incomplete tier, the
					// target; this can be -1, which later calls treat as node 0.
					for (int j = 0; j < _skillTreeArray[upgradeTierDefinitionArrayIndex-1].UpgradesForTier.Length; j++)
					{
						UpgradeDefinition upgradeDef = _skillTreeArray[upgradeTierDefinitionArrayIndex - 1].UpgradesForTier[j];
						if (upgradeDef.TypeSettings.Type != UpgradeDefinition.Types.customisation_item && !MainController.Instance.User.IsUpgradePurchased(upgradeDef))
						{
							isUpgradeUnlocked = false;
							if (upgradeIndexOfTargetNode == -1 && skillTreeIndexOverride == -1)
							{
								upgradeIndexOfTargetNode = i-1;
							}

							break;
						}
					}
				}
				// Tier 0 sits one margin above the content bottom and the last tier one margin
				// below the holder, spaced evenly in between.
				_skillNodes[i].transform.position = _skillNodes[i].transform.position.WithY(ScrollContentHolder.position.y - ScrollArea.ContentLength + (_offsetFromScrollLimit + upgradeTierDefinitionArrayIndex * _distanceBetweenNodes));
				
				// Even tiers start right of centre and odd tiers left; UpdateSkillNodeOrder keeps
				// this alternation when recycling.
				if(upgradeTierDefinitionArrayIndex%2 == 0)
				{
					// Depending on which side of the "center" it is, we want to start it off to one side or the other
					_skillNodes[i].transform.position = _skillNodes[i].transform.position.WithX(ScrollCenterTransform.position.x + UpgradeDistanceFromCenter);
				}
				else
				{
					// Depending on which side of the "center" it is, we want to start it off to one side or the other
					_skillNodes[i].transform.position = _skillNodes[i].transform.position.WithX(ScrollCenterTransform.position.x - UpgradeDistanceFromCenter);
				}

				_skillNodes[i].SetOriginalAndPossibleXPositions(ScrollCenterTransform.position.x, ScrollCenterTransform.position.x + UpgradeDistanceFromCenter, ScrollCenterTransform.position.x - UpgradeDistanceFromCenter);

				_skillNodes[i].ChangeRepresentedUpgradeAndAppearance(_skillTreeArray[upgradeTierDefinitionArrayIndex].UpgradesForTier[0], upgradeTierDefinitionArrayIndex , isUpgradeUnlocked);
			}
		}

		// With no target found, the top pooled node is selected.
		if(upgradeIndexOfTargetNode == -1)
		{
			upgradeIndexOfTargetNode = _skillNodes.Count-1;
			_centeredUpgradeIndex = Mathf.Clamp(baseIndex, 0, _skillTreeArray.Length-_skillNodes.Count)+ (_skillNodeSpawnCount/2-1);
		}
		
		// Jumps straight to the target using the same mapping as the highlight coroutine; both
		// stored values are then synced so neither the next scroll event nor Update sees a jump.
		ScrollArea.Value = (Mathf.Abs(_skillNodes[Mathf.Max(upgradeIndexOfTargetNode,0)].transform.localPosition.y) - ScrollArea.VisibleAreaLength/2)/(ScrollArea.ContentLength - ScrollArea.VisibleAreaLength);
		
		
		_previousScrollValue = ScrollArea.Value;
		_previousUpdateScrollValue = ScrollArea.Value;

		UpdateLineRenderer();
		
		// Clears that node's highlight before selecting it so HighlightUpgrade reapplies it.
		_skillNodes[Mathf.Max(upgradeIndexOfTargetNode, 0)].ToggleHighlight(string.Empty);
		HighlightUpgrade(_skillNodes[Mathf.Max(upgradeIndexOfTargetNode, 0)].UpgradeDefinition);

		
	}

	/// <summary>
	/// Restores the prompt text and hides the selection widgets; clearing _nodeHighlighted lets
	/// Update auto-select again.
	/// </summary>
	private void ResetDisplay()
	{
		SelectedLevelLabel.text = string.Empty;
		Localiser.LocaliseMesh(SelectedUpgradeNameLabel, "skill_tree_tap_to_start_header");
		Localiser.LocaliseMesh(SelectedUpgradeDescriptionLabel, "skill_tree_tap_to_start");
		
		BuyButton.gameObject.SetActive(false);
		SelectedNodeDisplay.SetActive(false);
	    UpgradedLabel.SetActive(false);
        LockedLabel.SetActive(false);

		_nodeHighlighted = false;
	}

	public void DisableBuyButton()
	{
		BuyButton.gameObject.SetActive(false);
	}

	public void SetBuyButtonFXEnabled(bool enabled)
	{
		BuyButtonFX.SetFXEnabled(enabled);
	}
	#endregion
}
