/*
 * Runs the beast-identification screen. It shows the case's identifiers in a 3-, 4- or 5-slot
 * layout with one button per candidate beast, and lets the player open a detail card, move between
 * beasts by swipe or arrow, close the card or confirm a match. An Animator drives the flow:
 * state-enter events from StateTransitionHandler behaviours, registered in Start, open the card or
 * run the caller's completion action after a fixed delay. Init must supply the data before any
 * input. _currentBeastIndex (-1 when no card is open) and _selectedBeast are shared by clicks,
 * swipes and the match. Swipes slide a second copy of the card, the dummy, over the real one while
 * tk2d UI input is off.
 */
using Rennelor;
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using UnityEngine;
using Unicorn.UI;
using Galsatix.UI;
using Rennelor.Tools.Extensions;
using Unicorn.Animation;

using CaseDefinition = CMS.Case;
using Identifier = CMS.Identifier;
using BeastDefinition = CMS.Beast;
using BeastEntry = CMS.BeastEntry;

public class BookOfBeasts : MonoBehaviour
{
    /// <summary>
    /// World z given to the paper backing copy before it is parented to the dummy card.
    /// </summary>
    private const float _kZPaperPanelOffset = 4f;
	private const float _kTweenDuration = 0.3f;
    
    /// <summary>
    /// World z set on the dummy card so it sits at a different depth from the real card.
    /// </summary>
    private const float _kZDummyPanelDiff = -5f;
    /// <summary>
    /// Local x the dummy slides out to on a right swipe, and its starting x on a left swipe.
    /// </summary>
    private const float _kPanelTweenOffscreenXPosition = 20f;
    
    private const int _kMaxAllowedIdentifiers = 5;
    private const int _kMaxAllowedBeasts = 4;
    
    [SerializeField]
	private GameObject ThreeIdentifierSetHolder;
	[SerializeField]
	private GameObject FourIdentifierSetHolder;
	[SerializeField]
    private GameObject FiveIdentifierSetHolder;
    [SerializeField]
    private IdentifierUI[] ThreeIdentifierArray;
    [SerializeField]
    private IdentifierUI[] FourIdentifierArray;
    [SerializeField]
    private IdentifierUI[] FiveIdentifierArray;
    [SerializeField]
    private GameObject BeastUIHolder;
    [SerializeField]
    private BeastUI[] BeastUIArray;
    [SerializeField]
    private GameObject PossibleBeasts;
    
    [SerializeField]
    private BeastInfoPanel BeastInfoPanel;
    [SerializeField]
    private Animator TransitionAnimator;
    [SerializeField]
    private tk2dUIItem LeftArrowButton;
    [SerializeField]
    private tk2dUIItem RightArrowButton;
    
    
    private IdentifierUI[] _identifierUIArray;
    private Identifier[] _identifiers;
	private BeastEntry[] _beastEntries;
    private Action<BeastEntry> _beastGuessCallback;
    
	/// <summary>
	/// These three hashes are chosen per identifier count in GetIdentifierAndBeastPanels and
	/// compared with state-enter ids in OnAnimationStateEntered.
	/// </summary>
	private int _beastSelectedHash;
	private int _incorrectBeastSelectedHash;
	private int _correctBeastSelectedHash;
    /// <summary>
    /// Stored by ShowCorrectBeastAnimation and ShowIncorrectBeastAnimation, and invoked once the
    /// matching animator state has been entered and its fixed wait has passed.
    /// </summary>
    private Action _onCorrectBeastAnimationFinished;
    private Action _onIncorrectBeastAnimationFinished;
    /// <summary>
    /// One-shot: cleared after its first call in OnBeastClick.
    /// </summary>
    private Action _onBeastClicked;
    private BeastEntry _selectedBeast;
    /// <summary>
    /// Particles on the beast buttons. They are stopped while a card is open and played again when
    /// it closes.
    /// </summary>
    private List<ParticleSystem> _beastButtonFXList;

	private DirectionalSwipeHelper _directionalSwipeHelper;
	private BeastInfoPanel _beastInfoPanelDummy;
	private bool _swipeTweenInProgress = false;
	
	private readonly int _mainMenuStateHash = Animator.StringToHash("BeastIdentifiedStart3");
	
	/// <summary>
	/// -1 means no card is open; while it is 0 or more, OnBeastClick ignores button clicks.
	/// </summary>
	private int _currentBeastIndex;

	private GameObject _paperPanel;

	private AudioClip _correctIconsSmooshIntoBeast;
	private AudioClip _wrongBeastIdentifiersBlack;
	private AudioClip _wrongBeastTurnsBlack;
	
	private void Start()
	{
		RegisterStateHandlers();
		InitAnimationSounds();
	}

	private void OnDisable()
	{
		// Turns tk2d UI input back on, since a swipe coroutine cut short by disabling this object
		// would otherwise leave it off.
		tk2dUIManager.Instance.enabled = true;
	}

	private void OnDestroy()
	{
		// The gesture event is reached through its type, so without this line the handler would
		// still be called after destruction.
		IT_Gesture.onSwipeEndE -= OnSwipe;
	}

    public void Init(CaseDefinition caseDef, Identifier[] identifiers, BeastEntry[] beastEntries, tk2dSpriteCollectionData identifierSpriteCollectionData,  Dictionary<string, tk2dSpriteCollectionData> beastCollections, Action<BeastEntry> callback, Action onBeastClicked = null)
    {
        _identifiers = identifiers;
		_beastEntries = beastEntries;
        _beastGuessCallback = callback;
        _onBeastClicked = onBeastClicked;
		
		_currentBeastIndex = -1;

        // Exactly two beast entries are treated as the tutorial layout.
        bool isTutorial = beastEntries.Length == 2;

        GetIdentifierAndBeastPanels(isTutorial);

        for (int i = 0; i < _identifierUIArray.Length; ++i)
        {
            if (i < identifiers.Length)
            {
                _identifierUIArray[i].Init(identifierSpriteCollectionData, identifiers[i].SpriteId, identifiers[i].Name);
            }
            else
            {
                _identifierUIArray[i].gameObject.SetActive(false);
            }
        }

        _beastButtonFXList = new List<ParticleSystem>();

        int arrayIndexOffset = 0;
        // In the tutorial, button 0 is hidden and entries start at button 1: with two entries,
        // buttons 1 and 2 show entries 0 and 1 and any later buttons are hidden. The hidden
        // button's particles still go into the list.
        if (isTutorial)
        {
            ++arrayIndexOffset;
            BeastUIArray[0].gameObject.SetActive(false);
            _beastButtonFXList.AddRange(BeastUIArray[0].GetComponentsInChildren<ParticleSystem>(true));
        }

        for (int i = arrayIndexOffset; i < BeastUIArray.Length; ++i)
		{
            var beastIndex = i - arrayIndexOffset;
			if (beastIndex < beastEntries.Length)
			{
                var beastCollection = beastCollections[beastEntries[beastIndex].Beast.Id];
                // beastIndex, not i, is stored, so a click maps straight to _beastEntries whatever
                // the offset.
                BeastUIArray[i].Init(beastCollection, "beast", beastEntries[beastIndex].Beast.Name, beastIndex);
                BeastUIArray[i].GetComponent<tk2dUIItem>().OnClickUIItem += OnBeastClick;
                _beastButtonFXList.AddRange(BeastUIArray[i].GetComponentsInChildren<ParticleSystem>(true));
            }
			else
			{
				BeastUIArray[i].gameObject.SetActive(false);
			}
		}

        // The dummy is cloned from the real panel before either is initialized. Both are
        // initialized separately, and the dummy gets null callbacks because it is only shown
        // during swipes.
        _beastInfoPanelDummy = Instantiate(BeastInfoPanel) as BeastInfoPanel;
        BeastInfoPanel.Init(caseDef, beastCollections, identifierSpriteCollectionData, OnBeastMatch, OnBeastInfoPanelClose);
        BeastInfoPanel.gameObject.SetActive(false);
        _beastInfoPanelDummy.Init(caseDef, beastCollections, identifierSpriteCollectionData, null, null);
        _beastInfoPanelDummy.gameObject.SetActive(false);

        // A copy of the paper background is parented to the dummy, keeping its world position, so
        // it moves with the dummy.
        _paperPanel = Instantiate(MainController.Instance.BackgroundController.CaseHubBG.GetPaperSprite());
        _paperPanel.transform.position = _paperPanel.transform.position.WithZ(_kZPaperPanelOffset);
        _paperPanel.transform.SetParent(_beastInfoPanelDummy.transform, true);
        
        _beastInfoPanelDummy.transform.position = _beastInfoPanelDummy.transform.position.WithZ(_kZDummyPanelDiff);

        _directionalSwipeHelper = new DirectionalSwipeHelper();
        
        // Arrow taps start the same coroutines as swipe gestures.
        LeftArrowButton.OnClick += SwipeLeft;
        RightArrowButton.OnClick += SwipeRight;
    }

	private void GetIdentifierAndBeastPanels(bool isTutorial = false)
	{
		var numIdentifiers = 0;
		// Counts only the leading non-null identifiers and stops at the first null, so [a, b, c,
		// null, e] gives 3.
		for(int i = 0; i < _identifiers.Length; ++i)
		{
			if(_identifiers[i] != null)
			{
				++numIdentifiers;
			}
			else
			{
				break;
			}
		}
		
		GameObject objectHolder;

		// Picks the layout and animator state hashes for 3, 4 or 5 identifiers; any other count
		// falls back to the five-slot layout.
		switch(numIdentifiers)
		{
			case 3:
				objectHolder = ThreeIdentifierSetHolder;
				FourIdentifierSetHolder.SetActive(false);
                FiveIdentifierSetHolder.SetActive(false);
                
				_identifierUIArray = ThreeIdentifierArray;

				_beastSelectedHash = Animator.StringToHash("BeastIdentifiedCount3");
                _correctBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount3Right");
                _incorrectBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount3Wrong");
			    break;
			case 4:
				objectHolder = FourIdentifierSetHolder;
				ThreeIdentifierSetHolder.SetActive(false);
			    FiveIdentifierSetHolder.SetActive(false);
			    
				_identifierUIArray = FourIdentifierArray;

				_beastSelectedHash = Animator.StringToHash("BeastIdentifiedCount4");
				_correctBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount4Right");
				_incorrectBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount4Wrong");
			    break;
			case 5:
				objectHolder = FiveIdentifierSetHolder;
				ThreeIdentifierSetHolder.SetActive(false);
                FourIdentifierSetHolder.SetActive(false);
				_identifierUIArray = FiveIdentifierArray;
                _beastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5");
				_correctBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5Right");
                _incorrectBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5Wrong");
                break;
			default:
				objectHolder = FiveIdentifierSetHolder;
				ThreeIdentifierSetHolder.SetActive(false);
                FourIdentifierSetHolder.SetActive(false);
    				_identifierUIArray = FiveIdentifierArray;
                _beastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5");
				_correctBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5Right");
                _incorrectBeastSelectedHash = Animator.StringToHash("BeastIdentifiedCount5Wrong");
                break;
        }

        // The animator receives the raw count even when the default layout was chosen, for example
        // 2 or 6.
        TransitionAnimator.SetInteger("IdentifierCount", numIdentifiers);
		TransitionAnimator.enabled = true;
		objectHolder.SetActive(true);
	}
	
	private void RegisterStateHandlers()
	{
		// Each handler then reports the hash of every state it enters to OnAnimationStateEntered.
		var stateHandlers = TransitionAnimator.GetBehaviours<StateTransitionHandler>();
		foreach(var stateObject in stateHandlers)
		{
            stateObject.RegisterHandler(StateTransitionHandler.Handler.Enter, OnAnimationStateEntered);
		}
	}

	private void OnAnimationStateEntered(int animId)
	{
		if(animId == _mainMenuStateHash)
		{
			BeastInfoPanel.gameObject.SetActive(false);
		}
		else if(animId == _beastSelectedHash)
		{
			BeastPanelEntered();
		}
        else if (animId == _correctBeastSelectedHash)
        {
	        // The waits are fixed, 7 s for a correct match and 4 s for an incorrect one; the
	        // animation length is not read.
	        StartCoroutine(WaitForBeastAnimationAndExecuteLogic(7.0f, _onCorrectBeastAnimationFinished));
        }
        else if (animId == _incorrectBeastSelectedHash)
        {
	        StartCoroutine(WaitForBeastAnimationAndExecuteLogic(4.0f, _onIncorrectBeastAnimationFinished));
            
        }
    }

    private IEnumerator WaitForBeastAnimationAndExecuteLogic(float waitDuration, Action onAnimationFinished)
    {
	    yield return new WaitForSeconds(waitDuration);
        
	    if (onAnimationFinished != null) onAnimationFinished();
    }

    public void ShowCorrectBeastAnimation(Action onAnimationFinished = null)
    {
        // Clearing BeastSelected with the trigger moves the animator away from the card state. The
        // action is stored for when the correct-match state is entered.
        TransitionAnimator.SetTrigger("CorrectMatch");
        TransitionAnimator.SetBool("BeastSelected", false);
        _onCorrectBeastAnimationFinished = onAnimationFinished;
    }

    public void ShowIncorrectBeastAnimation(Action onAnimationFinished = null)
    {
        TransitionAnimator.SetTrigger("IncorrectMatch");
        TransitionAnimator.SetBool("BeastSelected", false);
        _onIncorrectBeastAnimationFinished = onAnimationFinished;
    }

    private void OnBeastClick(tk2dUIItem beastUI)
	{
		// A card is already open, so clicks on other beast buttons are ignored.
		if(_currentBeastIndex >= 0)
		{
			return;
		}
		
		if (_onBeastClicked != null)
		{
			_onBeastClicked();
		    _onBeastClicked = null;
		}

		_currentBeastIndex = beastUI.GetComponent<BeastUI>().GetButtonIndex();
        _selectedBeast = _beastEntries[_currentBeastIndex];
        // The card is filled before BeastSelected is set, so its contents are ready when the
        // selected state is entered and BeastPanelEntered shows it and subscribes to swipes.
        BeastInfoPanel.SetBeast(_selectedBeast.Beast, _identifiers);
		TransitionAnimator.SetBool("BeastSelected", true);

		for (int i = 0; i < _beastButtonFXList.Count; ++i)
		{
			_beastButtonFXList[i].Stop();
		}
	}
	
	private void OnBeastInfoPanelClose()
	{
		TransitionAnimator.SetBool("BeastSelected", false);

        IT_Gesture.onSwipeEndE -= OnSwipe;
	    // Resetting to -1 lets the beast buttons respond again.
	    _currentBeastIndex = -1;
		for (int i = 0; i < _beastButtonFXList.Count; ++i)
		{
			_beastButtonFXList[i].Play();
		}
       
	}
	
	private void OnBeastMatch()
	{
        // Swipes stop after a match. _currentBeastIndex stays at 0 or more, so beast buttons keep
        // being ignored.
        _beastGuessCallback(_selectedBeast);

	    IT_Gesture.onSwipeEndE -= OnSwipe;
	}

    private void ShowBeastSelection()
    {
        PossibleBeasts.SetActive(true);
        BeastInfoPanel.gameObject.SetActive(false);
    }

    private void ShowBeastPanel()
    {
        PossibleBeasts.SetActive(false);
        BeastInfoPanel.gameObject.SetActive(true);
    }

    private void BeastPanelEntered()
	{
        BeastInfoPanel.gameObject.SetActive(true);
        // The subscription is removed in OnBeastInfoPanelClose, OnBeastMatch and OnDestroy.
        IT_Gesture.onSwipeEndE += OnSwipe;

	}
	
	private void OnSwipe(SwipeInfo swipeInfo)
	{
		// Gestures are ignored while a card is sliding, and directions other than left or right do
		// nothing.
		if (!_swipeTweenInProgress)
		{
			var swipeResult = _directionalSwipeHelper.IsValidSwipe(swipeInfo);

			switch (swipeResult)
			{
				case DirectionalSwipeHelper.SwipeDirection.Left:
					SwipeLeft();
					break;
				case DirectionalSwipeHelper.SwipeDirection.Right:
					SwipeRight();
					break;
			}
		}
		
	}
	
	private void SwipeLeft()
	{
		StartCoroutine(SwipeLeftCoroutine());
	}

	private void SwipeRight()
	{
		StartCoroutine(SwipeRightCoroutine());
	}

	/// <summary>
	/// Right swipe: the dummy shows the current beast over the real card, the real card switches to
	/// the next beast underneath, and the dummy slides out to x 20 to reveal it. The index wraps,
	/// so with 4 beasts index 3 goes to 0.
	/// </summary>
	private IEnumerator SwipeRightCoroutine()
	{
		_swipeTweenInProgress = true;
		// tk2d UI input stays off for the 0.3 s slide and is turned back on at the end.
		tk2dUIManager.Instance.enabled = false;

        _beastInfoPanelDummy.gameObject.SetActive(true);
        _beastInfoPanelDummy.SetBeast(_selectedBeast.Beast, _identifiers, false);
        SetDummyCardStarterPosition(true);
        
        int numBeasts = _beastEntries.Length;

        if(_currentBeastIndex + 1 >= numBeasts)
		{
			_currentBeastIndex = 0;
		}
		else
		{
			++_currentBeastIndex;
		}

        
		_selectedBeast = _beastEntries[_currentBeastIndex];
		BeastInfoPanel.SetBeast(_selectedBeast.Beast, _identifiers);
		
		LeanTween.moveLocalX(_beastInfoPanelDummy.gameObject, _kPanelTweenOffscreenXPosition, _kTweenDuration)
			.setEase(LeanTweenType.easeInQuad);

		yield return new WaitForSeconds(_kTweenDuration);
        _beastInfoPanelDummy.gameObject.SetActive(false);
        _swipeTweenInProgress = false;
        tk2dUIManager.Instance.enabled = true;
    }

	/// <summary>
	/// Left swipe: the dummy starts off-screen at x 20, shows the previous beast and slides in over
	/// the real card. Only after the slide is the real card updated and the dummy hidden. The index
	/// wraps, so with 4 beasts index 0 goes to 3.
	/// </summary>
	private IEnumerator SwipeLeftCoroutine()
	{
		_swipeTweenInProgress = true;
        tk2dUIManager.Instance.enabled = false;
        
        SetDummyCardStarterPosition(false);
        _beastInfoPanelDummy.gameObject.SetActive(true);
        
		int numBeasts = _beastEntries.Length;

		if(_currentBeastIndex - 1 < 0)
		{
			_currentBeastIndex = numBeasts - 1;
		}
		else
		{
			--_currentBeastIndex;
		}

		_selectedBeast = _beastEntries[_currentBeastIndex];
        _beastInfoPanelDummy.SetBeast(_selectedBeast.Beast, _identifiers, false);
        
		LeanTween.moveLocalX(_beastInfoPanelDummy.gameObject, BeastInfoPanel.transform.position.x, _kTweenDuration)
			.setEase(LeanTweenType.easeOutQuad);
		
		yield return new WaitForSeconds(_kTweenDuration);
		BeastInfoPanel.SetBeast(_selectedBeast.Beast, _identifiers);
        _beastInfoPanelDummy.gameObject.SetActive(false);
        _swipeTweenInProgress = false;
        tk2dUIManager.Instance.enabled = true;
    }

    private void SetDummyCardStarterPosition(bool isRightSwipe)
    {
        // A right swipe starts the dummy over the real card; a left swipe starts it off-screen.
        float xPosition = isRightSwipe ? BeastInfoPanel.transform.position.x : _kPanelTweenOffscreenXPosition;
        _beastInfoPanelDummy.transform.position = _beastInfoPanelDummy.transform.position.WithX(xPosition);
    }
    
    private void InitAnimationSounds()
    {
		// Clips are loaded by resource name. A missing clip yields null, which PlayAudioClip
		// skips.
		_correctIconsSmooshIntoBeast = Resources.Load("sfx_projectunicorn_brewing_potion") as AudioClip;
		_wrongBeastIdentifiersBlack = Resources.Load("sfx_temp_wrong_beast_icon_sound") as AudioClip;
		_wrongBeastTurnsBlack = Resources.Load("sfx_projectunicorn_portal_key_transition") as AudioClip;
	}
	
	private void PlayAudioClip(AudioClip clip)
	{
		if (clip != null)
		{
			AudioLib.Instance.PlayOneShotSFX(clip, 1f);
		}
	}

    public void PlayCorrectIconSound()
    {
        PlayAudioClip (_correctIconsSmooshIntoBeast);
    }
    
    public void PlayBeastMatchSound()
    {
        // Plays the scene-complete music track rather than a one-shot clip.
        MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.SceneComplete, 0.5f, MusicPlayer.MusicType.Undefined);
    }

    public void PlayWrongIconSound()
    {
        PlayAudioClip (_wrongBeastIdentifiersBlack);
    }

    public void PlayWrongBeastSound()
    {
        PlayAudioClip(_wrongBeastTurnsBlack);
    }
}
