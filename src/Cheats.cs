/*
 * Holds debug switches and override IDs, set in the inspector, for skipping or forcing parts of
 * the game, and exposes them as a singleton through Rennelor.MonoBehaviourSingleton. The object
 * survives scene loads, so values set once stay in force for the whole session.
 */
using UnityEngine;

public class Cheats : Rennelor.MonoBehaviourSingleton<Cheats>
{
    public bool SkipLogos;
    public bool SkipCountdown;
    public bool SkipMinigames;
    public bool SkipHiddenObjectScenes;
    public bool InfiniteStars;
    public bool UnlockAllBonusScenes;
    public bool InfiniteHiddenObjectTime;
    public bool ShowHiddenObjectCalculationLogs;
    public bool AlwaysShowUnlockAnimations;
    public bool DisableTutorial;
    public bool DisablePartnerCooldown;
    public bool FakeLocalisation;
    public bool ForceAppRating;
    public float AdvanceLoginTime;

    public bool AllCasesUnlocked;

    public string CaseOverrideId;
    public string HiddenObjectSceneOverrideId;
	public string DialogueSceneOverrideId;
	public string ClueDisplayOverrideId;
	public string BeastIdentificationSceneOverrideId;
	public string JigsawSceneOverrideId;
	public string RubSceneOverrideId;
	public string CodexSceneOverrideId;

    public Unicorn.Scenes.HiddenObject.HiddenObjectScene.GameMode HiddenObjectGameMode;

    /// <summary>
    /// Marks the object persistent before the base singleton setup runs.
    /// </summary>
    protected override void Awake()
    {
        DontDestroyOnLoad(gameObject);
        base.Awake();
    }
}
