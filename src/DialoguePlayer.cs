/*
 * Plays a scripted conversation one entry per call. Init queues the entries and records each
 * portrait's start position. Each ShowNextDialogueEntry then either completes the line being
 * typed, shows the next queued entry, or, once the queue is empty, invokes the end callback.
 * Showing an entry places or fades portraits, slides the dialogue box up and starts DisplayText,
 * which reveals characters over time once any portrait fade has finished. Enter and Exit entries
 * show no text of their own and advance straight to the next entry. Fields track which character
 * holds each side, whether it exited, and whether the last speaker was offscreen, and together
 * they decide when a portrait fades in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Extensions;
using TMPro;
using Unicorn;
using UnityEngine;
using Extensions = Rennelor.Tools.Extensions.Extensions;

public class DialoguePlayer : MonoBehaviour
{
    [SerializeField] private TextMeshPro LeftCharacterName;
    [SerializeField] private TextMeshPro RightCharacterName;
    [SerializeField] private TextMeshPro DialogueText;
    [SerializeField] private GameObject DialogueBoxHolder;

    [SerializeField] private tk2dSprite LeftCharacter;
    [SerializeField] private tk2dSprite RightCharacter;

    [SerializeField] private bool UseInactiveEmotion;

    private AudioClip _characterTweenInSound;
    private AudioClip _characterTweenOutSound;
    private AudioClip _newDialogueLineAppears;
    private AudioClip _tapToContinueSound;

    private Queue<DialogueEntry> _dialogueQueue;
    private Action _dialogueOverCallback;

    private CharacterPositionDefinition[] _characterPositionArray;
    private CharacterPositionDefinition.Position _characterPositionMode;

    private DialogueCharacter _leftCharacter;
    private DialogueCharacter _rightCharacter;
    /// <summary>
    /// True when the last placed speaker was offscreen; a following onscreen speaker on either side
    /// then fades its portrait in.
    /// </summary>
    private bool _mostRecentSpeakerIsOffscreen;
    /// <summary>
    /// Set by an Exit entry; the next onscreen placement on that side fades the portrait in again.
    /// </summary>
    private bool _leftCharacterExited;
    private bool _rightCharacterExited;
    /// <summary>
    /// True while DisplayText is revealing a line; the next tap then completes the line instead of
    /// advancing.
    /// </summary>
    private bool _textDisplayInProgress;
    private string _textToBeDisplayed;
    /// <summary>
    /// Last character to speak a None entry, compared against the next speaker to decide whether to
    /// re-tint the portraits.
    /// </summary>
    private DialogueCharacter _prevCharacter;

    /// <summary>
    /// Set while a portrait alpha tween runs; DisplayText waits on it and TweenCharacter plays no
    /// sound while it is set.
    /// </summary>
    private bool _isCharacterTweening;
    private Func<string, tk2dSpriteCollectionData> _getCharacterCollectionData = null;

    /// <summary>
    /// World positions captured in Init; each portrait fade snaps its sprite back to these first.
    /// </summary>
    private Vector3 _leftCharacterStartPosition = Vector3.zero;
    private Vector3 _rightCharacterStartPosition = Vector3.zero;
    public event Action<DialogueEntry> OnEntryShown = delegate {};

    public void Init(DialogueEntry[] dialogueArray, CharacterPositionDefinition[] characterPositionArray, Func<string, tk2dSpriteCollectionData> getSpriteCollectionDelegate, Action dialogueOverCallback)
    {
        Localiser.ReassignMeshMaterial(DialogueText);
        Localiser.ReassignMeshMaterial(LeftCharacterName);
        Localiser.ReassignMeshMaterial(RightCharacterName);
        _characterTweenInSound = Resources.Load<AudioClip>("sfx_projectunicorn_character_enters");
        _characterTweenOutSound = Resources.Load<AudioClip>("sfx_projectunicorn_character_exits");
        _newDialogueLineAppears = Resources.Load<AudioClip>("sfx_projectunicorn_new_line_dialogue");
        _getCharacterCollectionData = getSpriteCollectionDelegate;

        // Parks the box three units below its rest position so TweenInDialogueBox can slide it up
        // to local Y 0.
        DialogueBoxHolder.transform.localPosition = Vector3.down * 3.0f;
        _characterPositionArray = characterPositionArray;
        _leftCharacterStartPosition = LeftCharacter.gameObject.transform.position;
        _rightCharacterStartPosition = RightCharacter.gameObject.transform.position;

        _dialogueQueue = new Queue<DialogueEntry>();
        _dialogueOverCallback = dialogueOverCallback;
            
        // Entries play in array order; a null array throws here.
        foreach (var entry in dialogueArray) {
            _dialogueQueue.Enqueue(entry);
        }
    }

    public void ShowNextDialogueEntry()
    {
        if (_textDisplayInProgress)
        {
            // Stopping by name only works because DisplayText is started with the string overload
            // of StartCoroutine.
            StopCoroutine("DisplayText"); 
            DialogueText.text = _textToBeDisplayed;
            // Shows the whole line at once, and clearing the flag makes the next call advance
            // instead.
            DialogueText.maxVisibleCharacters = _textToBeDisplayed.Length;
            SetTextInProgress(false);
        }
        else if (_dialogueQueue.Count > 0) {
            ShowDialogueEntry(_dialogueQueue.Dequeue());
        } else {
            // Runs on every call once the queue is empty; DialogueScene sets its own flag in this
            // callback so it stops calling.
            _dialogueOverCallback();
        }
    }

    private void ShowDialogueEntry(DialogueEntry dialogueEntry) {
        OnEntryShown(dialogueEntry);
        MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_newDialogueLineAppears);
        // Side comes from the scene's position table for the character, not from the entry itself.
        CharacterPositionDefinition.Position position = DialogueDataUtils.GetPositionForCharacter(_characterPositionArray, dialogueEntry.Character);
        // None and Enter both place the character and raise the box; Exit only fades out a
        // character already on stage.
        if (dialogueEntry.ActionType == DialogueEntry.ActionTypes.None || dialogueEntry.ActionType == DialogueEntry.ActionTypes.Enter)
        {
            SetCharacterInPosition(dialogueEntry.Character, dialogueEntry.OffScreenSpeaker, dialogueEntry.PortraitIndex, position);
            TweenInDialogueBox();
        }

        if (dialogueEntry.ActionType == DialogueEntry.ActionTypes.Exit) {
            // Exit matches by Id against whichever side holds the character, and the exited flag
            // makes a later return fade in.
            if (_leftCharacter != null && _leftCharacter.Id == dialogueEntry.Character.Id) {
                TweenCharacter(CharacterPositionDefinition.Position.Left, false);
                _leftCharacterExited = true;
            } else if (_rightCharacter != null && _rightCharacter.Id == dialogueEntry.Character.Id) {
                TweenCharacter(CharacterPositionDefinition.Position.Right, false);
                _rightCharacterExited = true;
            } else {
                Debug.LogError("Dialogue entry " + dialogueEntry.Id + " asked for " + dialogueEntry.Character.Id + 
                               " to leave but it was not on stage");
            }
        }

        // Sizes the font from the entry's base Text, even when WitchText is shown or the entry is
        // Enter or Exit.
        CalculateFontSize(dialogueEntry.Text);
        // Clears the measuring text so nothing shows before DisplayText starts.
        DialogueText.text = string.Empty;

        if (dialogueEntry.ActionType == DialogueEntry.ActionTypes.None)
        {
            var user = MonoBehaviourSingleton<MainController>.Instance.User;
            string textToDisplay;
            // The witch identity gets WitchText only when it is non-empty; otherwise it falls back
            // to Text.
            if (user.GetIdentity().IdentityType == Unicorn.Gateway.Api.Dto.IdentityType.Witch &&
                !string.IsNullOrEmpty(dialogueEntry.WitchText))
            {
                textToDisplay = dialogueEntry.WitchText;
            }
            else
            {
                textToDisplay = dialogueEntry.Text;
            }

            _textToBeDisplayed = user.FormatDialogueText(textToDisplay);
            SetTextInProgress(true);
            StartCoroutine("DisplayText");

            // if speaker has an override name, show that instead
            if (dialogueEntry.OverrideName != null) {
                ShowNameForPosition(dialogueEntry.OverrideName, position);
            } else {
                ShowNameForPosition(dialogueEntry.Character.Name, position);
            }

            // tint appropriately if there is a new speaker in a different position
            if (_prevCharacter == null || _prevCharacter.Id != dialogueEntry.Character.Id && 
                (_prevCharacter == null || DialogueDataUtils.GetPositionForCharacter(_characterPositionArray, _prevCharacter) != position))
            {
                if (position == CharacterPositionDefinition.Position.Left) {
                    HighlightSprite(LeftCharacter);
                    DeHighlightSprite(RightCharacter);
                } else {
                    DeHighlightSprite(LeftCharacter);
                    HighlightSprite(RightCharacter);
                }
            }         
            // Updated only for None entries, so Enter and Exit never affect tinting.
            _prevCharacter = dialogueEntry.Character;
        }

        // Enter and Exit chain straight into the next entry recursively, so a run of them is
        // consumed by a single tap.
        if (dialogueEntry.ActionType == DialogueEntry.ActionTypes.Enter || 
            dialogueEntry.ActionType == DialogueEntry.ActionTypes.Exit) {
            ShowNextDialogueEntry();
        }
    }

    private void ShowNameForPosition(string name, CharacterPositionDefinition.Position position) {
        TextMeshPro textToShow;
        TextMeshPro textToHide; 
        // Any position other than Left uses the right-hand label.
        if (position == CharacterPositionDefinition.Position.Left) {
            textToShow = LeftCharacterName;
            textToHide = RightCharacterName;
        } else {
            textToShow = RightCharacterName;
            textToHide = LeftCharacterName;
        }
        textToShow.gameObject.SetActive(true);
        textToShow.text = name;
        textToHide.gameObject.SetActive(false);
    }

    /// <summary>
    /// A portrait fades in only when a different character takes an occupied side, when the side's
    /// character has exited and an on-screen speaker returns there, or when the side was last used
    /// by an offscreen speaker and this one is on screen. A first arrival on an empty side does not fade.
    /// </summary>
    private void SetCharacterInPosition(DialogueCharacter character, bool offscreenSpeaker, int portraitIndex, CharacterPositionDefinition.Position characterPosition) {       
        _characterPositionMode = characterPosition;
        if (_characterPositionMode == CharacterPositionDefinition.Position.Left)
        {
            if (_leftCharacter != null && (_leftCharacter.Id != character.Id || _leftCharacterExited)) {
                // The exited flag stays set only while the returning speaker is offscreen, so a
                // later onscreen line still fades in.
                _leftCharacterExited = _leftCharacterExited && offscreenSpeaker;
                // Offscreen speakers take the side without a fade.
                if (!offscreenSpeaker) {
                    TweenCharacter(characterPosition);                   
                }
            } else if (_mostRecentSpeakerIsOffscreen && !offscreenSpeaker) {
                TweenCharacter(characterPosition);
            }           
            _leftCharacter = character;  
            // For an offscreen speaker the sprite is left unchanged and keeps the previous
            // portrait.
            SetCharacterSpritePortraitsAndVisibility(character, offscreenSpeaker, portraitIndex, LeftCharacter);         
        }
        else
        {
            if(_rightCharacter != null && (_rightCharacter.Id != character.Id || _rightCharacterExited))
            {
                _rightCharacterExited = _rightCharacterExited && offscreenSpeaker;
                _rightCharacter = character;
                if (!offscreenSpeaker) {                 
                    TweenCharacter(characterPosition);
                }
            } else if (_mostRecentSpeakerIsOffscreen && !offscreenSpeaker) {
                TweenCharacter(characterPosition);
            }      
            _rightCharacter = character;      
            SetCharacterSpritePortraitsAndVisibility(character, offscreenSpeaker, portraitIndex, RightCharacter);
        }
        // Recorded on every placement, so only the immediately preceding placement counts.
        _mostRecentSpeakerIsOffscreen = offscreenSpeaker;
    }

    private void TweenCharacter(CharacterPositionDefinition.Position characterPosition, bool tweenIn = true) {
        // Sound plays only if no portrait tween is already running, so overlapping fades are
        // silent.
        if (!_isCharacterTweening)
        {
            if(tweenIn)
            {
                MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_characterTweenInSound);
            }
            else
            {
                MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_characterTweenOutSound);
            }
        }
        _isCharacterTweening = true;
        tk2dBaseSprite targetCharacter;
        Vector3 startPosition;
        if (characterPosition == CharacterPositionDefinition.Position.Left)
        {
            targetCharacter = LeftCharacter;
            startPosition = _leftCharacterStartPosition;
        }
        else
        {
            targetCharacter = RightCharacter;
            startPosition = _rightCharacterStartPosition;
        }
        targetCharacter.transform.position = startPosition; // hack to get around positioning issues when we re-enable gameobject positioning
        float startAlpha = 0.0f;
        float endAlpha = 1.0f;
        if(!tweenIn)
        {
            startAlpha = 1.0f;
            endAlpha = 0.0f;
        }
        // 0.3 second fade that changes alpha only; RGB is read from the current colour, which the
        // highlight tween sets.
        LeanTween.value(gameObject, startAlpha, endAlpha, 0.3f).setEase(LeanTweenType.easeInOutQuad).setOnUpdate( (float value) => {
            targetCharacter.color= new Color(targetCharacter.color.r, targetCharacter.color.g, targetCharacter.color.b, value);
        }).setOnComplete(() => {
            _isCharacterTweening = false;
        });
    }

    private void TweenInDialogueBox() {
        LeanTween.moveLocalY(DialogueBoxHolder, 0.0f, 0.4f).setEase(LeanTweenType.easeInOutCubic);
    }
    
    private void SetCharacterSpritePortraitsAndVisibility(
        DialogueCharacter character, 
        bool offscreenSpeaker, 
        int portraitIndex, 
        tk2dSprite characterShowing
    ) {
        // Looks up the collection by character Id through the delegate, then the portrait name by
        // index; an out-of-range index throws before these checks.
        if (!offscreenSpeaker) {

            var collection = _getCharacterCollectionData(character.Id);
            var portraitId = character.PortraitIds[portraitIndex];
            if (collection == null)
            {
                Debug.LogErrorFormat("Could not find sprite collection for character '{0}'", character.Id);
            }
            else if (collection.GetSpriteIdByName(portraitId) < 0)
            {
                Debug.LogErrorFormat("Sprite Collection '{0}' could not contain sprite id of '{1}'", collection.spriteCollectionName, portraitId);
            }
            else
            {
                characterShowing.SetSprite(collection, portraitId);
            }
            
        }
    }

    private void HighlightSprite(tk2dSprite sprite)
    {
        ApplyHighlightTween(sprite, true);
    }

    private void DeHighlightSprite(tk2dSprite sprite)
    {
        ApplyHighlightTween(sprite, false);
    }

    private void ApplyHighlightTween(tk2dSprite sprite, bool tweenIn)
    {
        if (sprite == null)
        {
            return;
        }

        float startValue = 0.0f;
        float endValue =  1.0f;
        if (!tweenIn)
        {
            startValue = 1.0f;
            endValue = 0.0f;
        }

        // Sprites with no collection get no tween at all.
        if (sprite.Collection != null)
        {
            LeanTween.value(gameObject, startValue, endValue, 0.15f).setOnUpdate((float value) =>
            {
                // Inactive sprites skip updates, so a tween that runs while the sprite is hidden
                // leaves its old tint.
                if (sprite.isActiveAndEnabled)
                {
                    // Value 0 gives grey at 95% scale and 1 gives white at full scale; at 0.5 the
                    // channels are 0.75 and the scale is 0.975. Alpha is kept so the fade tween is
                    // not overridden.
                    var colour = Color.Lerp(Color.gray, Color.white, value);
                    sprite.color = new Color(colour.r, colour.g, colour.b, sprite.color.a);
                    sprite.scale = Vector3.Lerp(Vector3.one * 0.95f, Vector3.one, value);
                }
            });
        }      
    }

    private void SetCharacterSpritesInactive(tk2dSprite characterToDeactivate) {

    }

    private void CalculateFontSize(string textToBeDisplayed) {
        // Lets TextMeshPro auto-size once on the full text, then switches auto-sizing off and
        // keeps that size.
        DialogueText.enableAutoSizing = true;
        DialogueText.text = textToBeDisplayed;
        // Forces the layout now so fontSize holds the auto-sized value before it is read.
        DialogueText.ForceMeshUpdate();
        var fontsize = DialogueText.fontSize;
        DialogueText.enableAutoSizing = false;
        DialogueText.fontSize = fontsize;
    }

    private IEnumerator DisplayText()
    {
        // Seconds per character; for example TextSpeed 40 gives 0.025 s, so a 120-character line
        // takes 3 s.
        float intervalBetweenCharacters = 1.0f / MonoBehaviourSingleton<MainController>.Instance.CMSData.DialogueSettings.TextSpeed;
        int index = 0;
        int numberOfCharacters = _textToBeDisplayed.Length;

        // Typing does not start until any portrait fade has ended.
        while (_isCharacterTweening) {
            yield return new WaitForEndOfFrame();
        }

        float startTime = Time.time;
        float totalTime = numberOfCharacters * intervalBetweenCharacters;
       
        DialogueText.text = _textToBeDisplayed;
        DialogueText.maxVisibleCharacters = 0;
        // An empty line skips the loop, so the zero total time is never divided by.
        while (index < numberOfCharacters)
        {
            yield return new WaitForEndOfFrame();

            var elapsedTime = Time.time - startTime;
            // Index comes from elapsed time, not frame count, so slow frames skip characters
            // rather than slow the line; at 1.5 s of 3 s, 60 of 120 characters show.
            index = (int)(numberOfCharacters * (elapsedTime / totalTime));
            index = Mathf.Min(index, numberOfCharacters);
            DialogueText.maxVisibleCharacters = index;
        }

        DialogueText.maxVisibleCharacters = numberOfCharacters;
        SetTextInProgress(false);
    }

    private void SetTextInProgress(bool isInprogress)
    { 
        _textDisplayInProgress = isInprogress;
    }
}
