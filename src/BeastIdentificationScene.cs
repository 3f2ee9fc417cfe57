using System;
using System.Collections.Generic;
using CMS;
using Rennelor;
using Tutorial;
using Unicorn;
using Unicorn.Scenes.CaseHub;
using SceneManager = Unicorn.SceneManager;
using UnityEngine;

/// <summary>
/// The Book of Beasts step of a case: the player matches the identifiers found against the
/// candidate beasts. The right beast finishes the step through the case flow; a wrong one plays
/// that beast's answer dialogue and the book opens again.
/// </summary>
public class BeastIdentificationScene : SceneController
{
    #pragma warning disable 0649
    [SerializeField] private BookOfBeasts BookOfBeasts;
    #pragma warning restore 0649

    private BeastIdentificationSceneDefinition _definition;
    private Case _case;
    private Action _onSetupComplete;
    private Action _onFirstBeastSelected;

    protected override void Init()
    {
        MainController main = MainController.Instance;
        main.GetUserStatUI().SetActive(false);
        _definition = SessionState.Instance.BeastIdentificationSceneDefinition;
        _case = main.CaseManager.GetCurrentCase();
        MusicPlayer.Instance.PlayMusic(_definition.Music, 0.5f);

        string caseUri = _case.GetAssetBundleUri();
        var bundles = new Dictionary<string, int>();
        bundles[caseUri] = _case.GetAssetBundleCacheVersion();
        foreach (BeastEntry entry in _definition.Beasts)
        {
            bundles[entry.Beast.GetAssetBundleUri()] = entry.Beast.GetAssetBundleCacheVersion();
        }

        AssetBundleManager.LoadGroupFromCacheOrDownload(bundles, loaded =>
        {
            tk2dSpriteCollectionData identifierSprites = null;
            foreach (UnityEngine.Object asset in loaded[caseUri].LoadAllAssets())
            {
                if (asset.name == "Identifiers")
                {
                    identifierSprites = ((GameObject)Instantiate(asset)).GetComponent<tk2dSpriteCollectionData>();
                }
            }

            // Each beast bundle holds its sprite collection as its first asset.
            var beastSprites = new Dictionary<string, tk2dSpriteCollectionData>();
            foreach (BeastEntry entry in _definition.Beasts)
            {
                UnityEngine.Object asset = loaded[entry.Beast.GetAssetBundleUri()].LoadAllAssets()[0];
                beastSprites[entry.Beast.Id] = ((GameObject)Instantiate(asset)).GetComponent<tk2dSpriteCollectionData>();
            }

            base.Init();
            SetUpTutorialController();
            // The book copies its paper from the case hub background, which went with the hub's scene.
            main.BackgroundController.CreateCaseHubBackgroundAtDepth(CaseHubScene.kZBackground);
            BookOfBeasts.Init(_case, _definition.Identifiers, _definition.Beasts, identifierSprites, beastSprites, OnBeastGuessed, _onFirstBeastSelected);
            MainController.Instance.AndroidBackButton.SetBackButton(() => SceneManager.LoadScene(SceneManager.SceneName.CaseHub));

            if (_onSetupComplete != null)
            {
                _onSetupComplete();
            }
        }, true, true);
    }

    // The tutorial prefab in this scene calls this to hook up its steps.
    public void SetupTutorial(Action onSetupComplete, Action onFirstBeastSelected)
    {
        _onSetupComplete = onSetupComplete;
        _onFirstBeastSelected = onFirstBeastSelected;
    }

    private void SetUpTutorialController()
    {
        CMS.Tutorial tutorial = TutorialUtils.GetCurrentTutorial(MainController.Instance.CMSData.TutorialData, SceneManager.SceneName.BeastIdentification, MainController.Instance.User, _case);
        if (tutorial != null)
        {
            GameObject controllerObject = Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab)) as GameObject;
            BeastIdentificationSceneTutorial controller = controllerObject.GetComponent<BeastIdentificationSceneTutorial>();
            controller.Init(tutorial);
            controller.SetupCustomCallbacks(this);
        }
    }

    private void OnBeastGuessed(BeastEntry guess)
    {
        if (guess.Beast.Id == _definition.CorrectBeast.Id)
        {
            // The case manager completes the element (before its outro, if any) and moves on.
            BookOfBeasts.ShowCorrectBeastAnimation(MainController.Instance.CaseManager.ProgressCaseElement);
        }
        else
        {
            BookOfBeasts.ShowIncorrectBeastAnimation(() => PlayWrongBeastAnswer(guess));
        }
    }

    /// <summary>
    /// The wrong beast's dialogue plays, then this scene loads again; the case flow's dialogue
    /// callbacks are put back first.
    /// </summary>
    private void PlayWrongBeastAnswer(BeastEntry guess)
    {
        if (guess.Dialogue == null)
        {
            SceneManager.LoadScene(SceneManager.SceneName.BeastIdentification);
            return;
        }

        SessionState session = SessionState.Instance;
        Action onFinished = session.OnDialogueFinished;
        Action onInterrupted = session.OnDialogueInterrupted;
        Action<SceneManager.SceneName> restoreAndLoad = scene =>
        {
            session.OnDialogueFinished = onFinished;
            session.OnDialogueInterrupted = onInterrupted;
            SceneManager.LoadScene(scene);
        };
        session.OnDialogueFinished = () => restoreAndLoad(SceneManager.SceneName.BeastIdentification);
        session.OnDialogueInterrupted = () => restoreAndLoad(SceneManager.SceneName.CaseHub);
        session.SetDialogueDefinition(guess.Dialogue, DialogueCostType.Free);
        SceneManager.LoadScene(SceneManager.SceneName.Dialogue);
    }
}
