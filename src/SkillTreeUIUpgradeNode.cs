/*
 * Drives one node of the skill-tree upgrade UI: it shows an upgrade's status through icons, glow
 * and a purchase animation, and slides and scales the node while it is highlighted. Status comes
 * in through ChangeRepresentedUpgradeAndAppearance, which picks a NodeStatus and hands it to
 * ChangeNodeAppearance. ToggleHighlight tweens the scale with LeanTween and runs one of the two
 * move coroutines, and each coroutine calls the onMoveNode callback every frame.
 */
using System;
using UnityEngine;
using System.Collections;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;

public class SkillTreeUIUpgradeNode : MonoBehaviour
{
    /// <summary>
    /// Scale of a node that is not highlighted. Init and every appearance change reset the scale to
    /// this value, and unhighlighting tweens back to it.
    /// </summary>
    private const float _shrinkDownScale = 0.9f;
    private const float _growUpScale = 1.3f;
    private const float _hoverXStartRange = 0.5f;
    /// <summary>
    /// Besides its name, this value (0.25) is also the dimmed alpha for the glow and for the
    /// not-purchased icon.
    /// </summary>
    private const float _hoverXWidth = 0.25f;
    private const float _hoverDuration = 5f;

    private const float _centerScrollDuration = 1f;
    private const float _originalScrollDuration = 0.5f;

    [SerializeField] private tk2dUIItem UpgradeButton;

    [SerializeField] private tk2dSprite UpgradePurchasedIcon;
    [SerializeField] private tk2dSprite UpgradeNotPurchasedIcon;
    
    [SerializeField] private tk2dSprite MetalBG;
    [SerializeField] private tk2dSprite UpgradeGlow;
    [SerializeField] private tk2dSprite UpgradeBG;

    [SerializeField] private Transform TransformToScale;

    [SerializeField] private Animator PurchaseAnimator;

    private UpgradeDefinition _representedUpgrade;
    /// <summary>
    /// Id of the running scale tween, or -1 before the first one has started.
    /// </summary>
    private int _tweenId = -1;

    public string RepresentedUpgradeId
    {
        get { return _representedUpgrade.Id; }
    }

    public UpgradeDefinition UpgradeDefinition
    {
        get { return _representedUpgrade; }
    }

    public NodeStatus CurrentNodeStatus
    {
        get { return _currentNodeStatus; }
    }


    private NodeStatus _currentNodeStatus;
    
    private bool _highlighted;

    private tk2dSpriteCollectionData _skillSpriteCollection;

    /// <summary>
    /// Rest x position. The node returns here when unhighlighted and snaps here in StartHovering
    /// and StopHovering.
    /// </summary>
    private float _originalXPosition;
    private float _centerXPosition;
    private float _rightXPosition;
    private float _leftXPosition;

    /// <summary>
    /// True while the node is in the purchased, hovering state. OnEnable re-applies this state, and
    /// status changes set or clear it.
    /// </summary>
    private bool _hovering;

    private Action _onMoveNode;

    private NodeStatus _previousNodeStatus;

    /// <summary>
    /// Must run before ChangeNodeAppearance, because that method sets sprites from the collection
    /// loaded here. The click lambda reads _representedUpgrade at click time, so a press reports
    /// whichever upgrade the node shows at that moment.
    /// </summary>
    public void Init(Action<UpgradeDefinition> onUpgradeButtonPressed, Action onMoveNode)
    {
        TransformToScale.localScale = Vector3.one * _shrinkDownScale;

        PurchaseAnimator.enabled = false;

        UpgradeGlow.color = new Color(UpgradeGlow.color.r, UpgradeGlow.color.g, UpgradeGlow.color.b, _hoverXWidth);

        _skillSpriteCollection = (Resources.Load("SkillSpriteCollection Data/SkillSpriteCollection") as GameObject).GetComponent<tk2dSpriteCollectionData>();

        UpgradeButton.OnClick += () => onUpgradeButtonPressed.Invoke(_representedUpgrade);

        _onMoveNode = onMoveNode;
    }

    private void OnEnable()
    {
        if(_hovering)
            StartHovering();
    }

    /// <summary>
    /// Call this after the node is placed, because its current world x becomes the rest position.
    /// </summary>
    public void SetOriginalAndPossibleXPositions(float centerXPosition, float rightXPosition, float leftXPosition)
    {
        _originalXPosition = transform.position.x;
        _centerXPosition = centerXPosition;
        _rightXPosition = rightXPosition;
        _leftXPosition = leftXPosition;
    }

    /// <summary>
    /// Only changes where the node will return to. The node does not move until StopHovering,
    /// StartHovering or MoveNodeToOriginalPosition runs.
    /// </summary>
    public void ChangeOriginalXToRightXPosition()
    {
        _originalXPosition = _rightXPosition;
    }

    public void ChangeOriginalXToLeftXPosition()
    {
        _originalXPosition = _leftXPosition;
    }

    public void ChangeRepresentedUpgradeAndAppearance(UpgradeDefinition newRepresentedUpgrade, int upgradeTier, bool previousTierComplete)
    {
        _representedUpgrade = newRepresentedUpgrade;

        int playerLevel = MainController.Instance.User.GetLevel();
        // The level check comes first, so a purchased upgrade still shows as UnavailableDueToLevel
        // while the level is too low. A tier needs a level one above its index: tier 2 at level 2
        // gives 3 > 2, so it is locked.
        if ((upgradeTier + 1) > playerLevel)
        {
            ChangeNodeAppearance(NodeStatus.UnavailableDueToLevel);
        }
        else if (MainController.Instance.User.IsUpgradePurchased(_representedUpgrade))
        {
            ChangeNodeAppearance(NodeStatus.Purchased);
        }
        else
        {
            // An unpurchased upgrade can be bought only once the previous tier is complete.
            if (previousTierComplete)
                ChangeNodeAppearance(NodeStatus.AvailableForPurchase);
            else
                ChangeNodeAppearance(NodeStatus.UnavailableDueToIncompleteTier);
        }
    }
    
    public void ChangeNodeAppearance(NodeStatus statusToChangeTo)
    {
        _currentNodeStatus = statusToChangeTo;
        switch (_currentNodeStatus)
        {
            case NodeStatus.Purchased:
                UpgradePurchasedIcon.gameObject.SetActive(true);
                UpgradeNotPurchasedIcon.gameObject.SetActive(false);

                MetalBG.gameObject.SetActive(true);

                UpgradeGlow.gameObject.SetActive(true);

                // _previousNodeStatus holds the status from the prior call, so the purchase
                // animation runs only on a change from buyable to purchased. Showing an already
                // purchased node does not play it.
                if (_previousNodeStatus == NodeStatus.AvailableForPurchase)
                {
                    PurchaseAnimator.enabled = true;
                }
                else
                {
                    PurchaseAnimator.enabled = false;
                }
                    
                if(!_hovering)
                    StartHovering();
                break;
            case NodeStatus.AvailableForPurchase:
                UpgradePurchasedIcon.gameObject.SetActive(false);
                UpgradeNotPurchasedIcon.gameObject.SetActive(true);

                MetalBG.gameObject.SetActive(false);

                UpgradeGlow.gameObject.SetActive(true);
                PurchaseAnimator.enabled = false;

                // Buyable nodes show the not-purchased icon at full alpha, while both unavailable
                // statuses dim it to 0.25.
                UpgradeNotPurchasedIcon.color = new Color(UpgradeNotPurchasedIcon.color.r, UpgradeNotPurchasedIcon.color.g, UpgradeNotPurchasedIcon.color.b, 1f);
                if (_hovering)
                    StopHovering();
                break;
            case NodeStatus.UnavailableDueToLevel:
                UpgradePurchasedIcon.gameObject.SetActive(false);
                UpgradeNotPurchasedIcon.gameObject.SetActive(true);

                MetalBG.gameObject.SetActive(false);

                UpgradeGlow.gameObject.SetActive(false);

                PurchaseAnimator.enabled = false;

                UpgradeNotPurchasedIcon.color = new Color(UpgradeNotPurchasedIcon.color.r, UpgradeNotPurchasedIcon.color.g, UpgradeNotPurchasedIcon.color.b, _hoverXWidth);
                if(_hovering)
                    StopHovering();
                break;
            case NodeStatus.UnavailableDueToIncompleteTier:
                UpgradePurchasedIcon.gameObject.SetActive(false);
                UpgradeNotPurchasedIcon.gameObject.SetActive(true);

                MetalBG.gameObject.SetActive(false);

                UpgradeGlow.gameObject.SetActive(false);

                PurchaseAnimator.enabled = false;

                UpgradeNotPurchasedIcon.color = new Color(UpgradeNotPurchasedIcon.color.r, UpgradeNotPurchasedIcon.color.g, UpgradeNotPurchasedIcon.color.b, _hoverXWidth);
                if(_hovering)
                    StopHovering();
                break;
        }

        _previousNodeStatus = _currentNodeStatus;

        // An empty or null sprite id keeps the sprite the icon already had, which may belong to
        // the previously shown upgrade.
        if(!string.IsNullOrEmpty(_representedUpgrade.PurchasedSpriteID))
            UpgradePurchasedIcon.SetSprite(_skillSpriteCollection, _representedUpgrade.PurchasedSpriteID);
        if (!string.IsNullOrEmpty(_representedUpgrade.NotYetPurchasedSpriteID))
            UpgradeNotPurchasedIcon.SetSprite(_skillSpriteCollection, _representedUpgrade.NotYetPurchasedSpriteID);

        TransformToScale.localScale = Vector3.one * _shrinkDownScale;
    }

    private void StartHovering()
    {
        transform.position = new Vector3(_originalXPosition, transform.position.y, transform.position.z);
        _hovering = true;
    }

    /// <summary>
    /// Sways x by 0.125 either side of startPosition.x while _hovering stays true. PingPong(t, 5) /
    /// 5 rises from 0 to 1 over 5 s and then falls back. For example, with t = 2.75 the factor is
    /// 0.55, so x = start - 0.125 + 0.25 * 0.55 = start + 0.0125.
    /// </summary>
    private IEnumerator PingPongNode(Vector3 startPosition, float startFactor = 0.25f)
    {
        float bottomPositionX = startPosition.x - 0.125f;
        float topPositionX = startPosition.x + 0.125f;
        Transform cachedTransform = transform;
        while (_hovering ) 
        {
            cachedTransform.position = new Vector3(Mathf.Lerp(bottomPositionX, topPositionX, Mathf.PingPong(Time.time + startFactor, _hoverDuration) / _hoverDuration), cachedTransform.position.y, cachedTransform.position.z);
            yield return null;
        }
    }

    public void StopHovering()
    {
        _hovering = false;
        transform.position = new Vector3(_originalXPosition, transform.position.y, transform.position.z);
    }

    public void ToggleHighlight(string upgradeToHighlightID)
    {
        if (_representedUpgrade.Id.Equals(upgradeToHighlightID))
        {
            if (!_highlighted)
            {
                UpgradeGlow.color = new Color(UpgradeGlow.color.r, UpgradeGlow.color.g, UpgradeGlow.color.b, 1f);
                UpgradeGlow.gameObject.SetActive(true);
                _highlighted = true;

                // Cancelling the previous tween first stops two tweens from writing the scale at
                // once. Starting from the current scale lets an interrupted grow or shrink carry
                // on without a jump.
                if(_tweenId>=0)
                    LeanTween.cancel(_tweenId);
                
                LTDescr descr = LeanTween.value(gameObject, TransformToScale.localScale.x, _growUpScale, _originalScrollDuration).setEase(LeanTweenType.easeOutCubic).setOnUpdate((float value) =>
                {
                    TransformToScale.localScale = Vector3.one * value;
                });

                _tweenId = descr.id;

                // StopCoroutine with a string only stops coroutines that were started by that
                // string, so both moves are started by name.
                StopCoroutine("MoveNodeToOriginalPosition");
                StartCoroutine("MoveNodeToCenter");
            }
        }
        else
        {
            if (_highlighted)
            {
                UpgradeGlow.color = new Color(UpgradeGlow.color.r, UpgradeGlow.color.g, UpgradeGlow.color.b, _hoverXWidth);
                // The unavailable statuses hide the glow outside highlighting, so it is hidden
                // again here. Purchased and buyable nodes keep the glow at alpha 0.25.
                if (_currentNodeStatus == NodeStatus.UnavailableDueToIncompleteTier ||
                    _currentNodeStatus == NodeStatus.UnavailableDueToLevel)
                    UpgradeGlow.gameObject.SetActive(false);
                _highlighted = false;

                if (_tweenId >= 0)
                    LeanTween.cancel(_tweenId);

                LTDescr descr = LeanTween.value(gameObject, TransformToScale.localScale.x, _shrinkDownScale, _originalScrollDuration).setEase(LeanTweenType.easeInCubic).setOnUpdate((float value) =>
                {
                    TransformToScale.localScale = Vector3.one * value;
                });

                _tweenId = descr.id;

                StopCoroutine("MoveNodeToCenter");
                StartCoroutine("MoveNodeToOriginalPosition");
            }
        }
    }

    /// <summary>
    /// Eases x from its current value to the center over 1 s with SmoothStep; at 0.5 s the factor
    /// is 0.5, so x is halfway. The start x is captured once, so a move that interrupts another
    /// begins wherever the node stopped.
    /// </summary>
    public IEnumerator MoveNodeToCenter()
    {
        float currentX = transform.position.x;
        float timer = 0f;
        while (timer < _centerScrollDuration)
        {
            timer += Time.deltaTime;
            transform.position = transform.position.WithX(Mathf.Lerp(currentX, _centerXPosition, Mathf.SmoothStep(0f, 1f, timer / _centerScrollDuration)));
            if(_onMoveNode != null)
                _onMoveNode();
            yield return null;
        }
    }

    /// <summary>
    /// The lerp factor is timer / 0.5, which SmoothStep clamps at 1, so x reaches the rest position
    /// after 0.5 s.
    /// </summary>
    public IEnumerator MoveNodeToOriginalPosition()
    {
        float currentX = transform.position.x;
        float timer = 0f;
        while (timer < _centerScrollDuration)
        {
            timer += Time.deltaTime;
            transform.position = transform.position.WithX(Mathf.Lerp(currentX, _originalXPosition, Mathf.SmoothStep(0f, 1f, timer / _originalScrollDuration)));
            if(_onMoveNode != null)
                _onMoveNode();
            yield return null;
        }
    }

    /// <summary>
    /// Turns off the button's BoxCollider so presses stop registering. EnableButtonPress turns it
    /// back on.
    /// </summary>
    public void DisableButtonPress()
    {
        UpgradeButton.GetComponent<BoxCollider>().enabled = false;
    }

    public void EnableButtonPress()
    {
        UpgradeButton.GetComponent<BoxCollider>().enabled = true;
    }

    public enum NodeStatus
    {
        Purchased,
        AvailableForPurchase,
        UnavailableDueToLevel,
        UnavailableDueToIncompleteTier
    }
}
