/*
 * Runs a dialogue scene. Init spawns the dialogue UI and picks the dialogue: a cheat-selected one
 * in standalone mode, otherwise the session's. It then starts loading the location and character
 * asset bundles and hands the entries to DialoguePlayer. When the bundles arrive, the location is
 * instantiated hidden and each character's sprite collection is stored by Id for the player's
 * portrait lookups. StartScene, passed to WaitForAssetsRoutine with the load check, places the
 * location under Background, wires background taps to advance the dialogue and shows the first
 * entry. The end callback and the back-button pause menu both lead to the session's finished or
 * interrupted callbacks.
 */
using System;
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

public class DialogueScene : SceneController
{
    [SerializeField] private GameObject Background;

    private DialoguePlayer _dialoguePlayer;
    /// <summary>
    /// Set by DialogueOver; once set, taps no longer reach the player.
    /// </summary>
    private bool _dialogueOver;

    private bool _assetBundlesLoaded;

    private GameObject _locationGameObject;
    private string _locationUrl;
    /// <summary>
    /// Keyed by bundle URI so each loaded bundle can be matched back to its character.
    /// </summary>
    private Dictionary<string, DialogueCharacter> _characterUrlsToCharacter;
    /// <summary>
    /// Keyed by character Id and filled only after the bundles load, so earlier lookups return
    /// null.
    /// </summary>
    private Dictionary<string, tk2dSpriteCollectionData> _characterSpriteCollections;

    protected override void Init()
    {
        var dialoguePrefab = (GameObject)Resources.Load("UI/Dialogue/UI_Dialogue_1920x1080");
        GameObject dialogueUI = (GameObject)Instantiate(dialoguePrefab);
        _dialoguePlayer = dialogueUI.GetComponent<DialoguePlayer>();

        MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().SetActive(false);
    
        Dialogue dialogue;
        // In standalone mode an unknown override id returns early, leaving the scene with no
        // dialogue and no loading.
        if(_standaloneMode)
        {
            if (!MonoBehaviourSingleton<MainController>.Instance.CMSData.DialogueDataDictionary.ContainsKey(MonoBehaviourSingleton<Cheats>.Instance.DialogueSceneOverrideId))
            {
                return;
            }
            dialogue = MonoBehaviourSingleton<MainController>.Instance.CMSData.DialogueDataDictionary[MonoBehaviourSingleton<Cheats>.Instance.DialogueSceneOverrideId];
        }
        else
        {
            dialogue = SessionState.Instance.DialogueDefinition;
        }
        Location location = dialogue.Location;
        _assetBundlesLoaded = false;
        // Loading starts before the player is initialised; portraits are only looked up once
        // entries are shown, after the load.
        LoadAssetBundles(location, dialogue.CharacterPositionArray);
        _dialoguePlayer.Init(dialogue.DialogueArray, dialogue.CharacterPositionArray, GetCharacterSpriteCollection, DialogueOver);
        if (dialogue != null)
        {
            MonoBehaviourSingleton<MusicPlayer>.Instance.PlayMusic(dialogue.Music, 0.5f);
        }
        StartCoroutine(WaitForAssetsRoutine(AssetsLoaded, StartScene));
    }

    /// <summary>
    /// Returns null for an unknown id or before the bundles load; DialoguePlayer then logs an error
    /// and keeps the old sprite.
    /// </summary>
    public tk2dSpriteCollectionData GetCharacterSpriteCollection(string id) {
        if (_characterSpriteCollections != null && _characterSpriteCollections.ContainsKey(id)) {
            return _characterSpriteCollections[id];
        }
        return null;
    }

    private void LoadAssetBundles(Location location, CharacterPositionDefinition[] characterList) {
        var assetBundles = new Dictionary<string, int>();

        _locationUrl = location.GetAssetBundleUri();
        // Location and characters share one URI-to-cache-version map, so a repeated URI is
        // requested only once.
        assetBundles[_locationUrl] = location.GetAssetBundleCacheVersion();

        _characterUrlsToCharacter = new Dictionary<string, DialogueCharacter>();
        for (var i = 0; i < characterList.Length; i++)
        {
            var characterData = characterList[i].Character;
            var uri = characterData.GetAssetBundleUri();
            var version = characterData.GetAssetBundleCacheVersion();

            // If two characters share a URI, only the last stays in the map, so only that one gets
            // a sprite collection.
            _characterUrlsToCharacter[uri] = characterData;
            assetBundles[uri] = version;
        }
            
        AssetBundleManager.LoadGroupFromCacheOrDownload(assetBundles, OnAssetBundlesLoaded, true, true);
    }

    private void OnAssetBundlesLoaded(Dictionary<string, AssetBundle> assetBundlesByUrl)
    {
        // build main location
        AssetBundle locationBundle = assetBundlesByUrl[_locationUrl];
        // Only the first asset of each bundle is instantiated: the location prefab, and per
        // character an object whose tk2dSpriteCollectionData is kept.
        var components = locationBundle.LoadAllAssets();
        _locationGameObject = Instantiate(components[0]) as GameObject;
        // Kept inactive until StartScene parents and shows it.
        _locationGameObject.SetActive(false);

        // build characters
        _characterSpriteCollections = new Dictionary<string, tk2dSpriteCollectionData>();
        foreach(var characterUrl in _characterUrlsToCharacter.Keys)
        {
            var character = _characterUrlsToCharacter[characterUrl];
            var assets = assetBundlesByUrl[characterUrl].LoadAllAssets();
            _characterSpriteCollections[character.Id] = (Instantiate(assets[0]) as GameObject).GetComponent<tk2dSpriteCollectionData>();
        }
        _assetBundlesLoaded = true;
        return;
    }

    private bool AssetsLoaded() {
        return _assetBundlesLoaded;
    }

    private void StartScene()
    {
        _locationGameObject.SetActive(true);
        _locationGameObject.transform.parent = Background.transform;
        _locationGameObject.SetLayerRecursively(Background.layer);
        _locationGameObject.transform.localPosition = Vector3.zero;

        // Gives the first tk2dUIItem under Background a collider so it can take taps; the same
        // item then receives OnScreenTap.
        Background.GetComponentInChildren<tk2dUIItem>().gameObject.AddComponent<BoxCollider>();
        Background.GetComponentInChildren<tk2dUIItem>().OnClick += OnScreenTap;

        // Shows the first entry straight away, without waiting for a tap.
        ProgressDialogue();
        KillLoadingScreen();
        MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnBackButtonInterrupt);
    }

    private void DialogueOver()
    {
        _dialogueOver = true;
        MoveToNextScene();
    }

    private void OnScreenTap()
    {
        ProgressDialogue();
    }

    private void ProgressDialogue()
    {
        if (!_dialogueOver)
        {
            _dialoguePlayer.ShowNextDialogueEntry();
        }
    }
    
    private void MoveToNextScene()
    {
        // In standalone mode nothing follows the end of the dialogue.
        if(!_standaloneMode) {
            SessionState.Instance.OnDialogueFinished.Invoke();
        }
    }

    private void OnBackButtonInterrupt()
    {
        // The pause menu opens only when there is a callback to leave through: finished during an
        // outro dialogue, or interrupted. Otherwise the back press does nothing.
        if((MonoBehaviourSingleton<MainController>.Instance.CaseManager.IsCurrentCaseElementOutroDialogue() && SessionState.Instance.OnDialogueFinished != null)
            || SessionState.Instance.OnDialogueInterrupted != null)
        {
            ShowPausedPopup();
        } 
    }

    private void Unpause() {
        // Puts OnBackButtonInterrupt back as the back-button handler when the pause prompt is
        // resumed or dismissed.
        MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnBackButtonInterrupt);
    }

    private void ShowPausedPopup() {
        MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(
            Localiser.Localise("hidden_object_hud_paused"),
            string.Empty,
            Localiser.Localise("hidden_object_hud_resume"),
            Unpause,
            Localiser.Localise("exit_to_case_files_query_button"),
            ShowExitPopup,
            Unpause);
    }

    private void ShowExitPopup() {
        // Declining or dismissing the exit prompt goes back to the pause prompt, not to the
        // dialogue.
        Action unpause = () => {
            ShowPausedPopup();
        };

        string message = "exit_to_case_files_query_msg";
        // The message key follows the session's cost type; any other type keeps the generic
        // message.
        if(SessionState.Instance.DialogueCostType == DialogueCostType.Free) {
            message = "exit_to_case_files_query_free_msg";
        } else if(SessionState.Instance.DialogueCostType == DialogueCostType.Energy) {
            message = "exit_to_case_files_query_energy_msg";
        }

        MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(
            Localiser.Localise("exit_to_case_files_query_title"),
            Localiser.Localise(message),
            Localiser.Localise("no"),
            unpause,
            Localiser.Localise("yes"),
            ExitOnInterrupt,
            unpause);
    }

    private void ExitOnInterrupt() {
        // Outro dialogues end as if finished; others call the interrupt callback when one is set.
        if(MonoBehaviourSingleton<MainController>.Instance.CaseManager.IsCurrentCaseElementOutroDialogue()) {
            MoveToNextScene();
        } else if (SessionState.Instance.OnDialogueInterrupted != null) {
            SessionState.Instance.OnDialogueInterrupted();
        }
    }
}
