/*
 * Holds cross-scene session data in one lazily created instance: scene definitions, options,
 * notification counters, finished-case markers, dialogue callbacks and unlocked-scene sets, which
 * scenes read and write directly. GameOptions groups the per-minigame settings, and each of its
 * parts is created with its defaults when the session starts.
 */
using System;
using System.Collections.Generic;
using CMS;

public class SessionState
{
    private static SessionState _instance;
    public DialogueCostType DialogueCostType;
    public bool IsBonusMode;
    public HiddenObjectSceneDefinition HiddenObjectSceneDefinition;
    public HiddenObjectSceneBonusDefinition HiddenObjectSceneBonusDefinition;
    public BeastIdentificationSceneDefinition BeastIdentificationSceneDefinition;
    public JigsawSceneDefinition JigsawSceneDefinition;
    public RubSceneDefinition RubSceneDefinition;
    public CodexDefinition CodexDefinition;
    public CMS.Spell MinigameSpell;
    public GameOptions GameOptions;
    public bool ShowUpgradeNotifications;
    public bool ShowPotionNotifications;
    public int PreviousNumberOfAvailableUpgrades;
    public int PreviousNumberOfBrewablePotions;
    public CaseElement FinishedTask;
    public CaseElement FinishedCaseElement;
    public bool JustFinishedCase;
    public Action OnDialogueFinished;
    public Action OnDialogueInterrupted;
    public bool SessionJustStarted;
    public HashSet<string> VisitedCaseHubIds;
    public HashSet<HiddenObjectSceneDefinition> UnlockedScenes;
    public HashSet<HiddenObjectBonusScene> UnlockedBonusScenes;
    public Potion[] ActivePotions;
    public IPartner ActivePartner;
    public bool GoStraightToBeastQuests;

    public FacebookFriend FacebookFriendForProfile;
    public Unicorn.HiddenObjectSceneEntry? ScenePopupToReturnTo;

    public bool WasProfileSetupFromProfileButton;

    /// <summary>
    /// Private, so instances come only from Instance. The three sets and GameOptions start
    /// non-null, and SessionJustStarted starts true.
    /// </summary>
    private SessionState()
    {
        GameOptions = new GameOptions();
        SessionJustStarted = true;
        UnlockedScenes = new HashSet<HiddenObjectSceneDefinition>();
        UnlockedBonusScenes = new HashSet<HiddenObjectBonusScene>();
        VisitedCaseHubIds = new HashSet<string>();

        JustFinishedCase = false;
    }

    /// <summary>
    /// Creates the instance on first read and returns that same object afterward, so the state
    /// lasts for the rest of the run.
    /// </summary>
    public static SessionState Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new SessionState();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Sets the dialogue and its cost type together, since DialogueDefinition can only be set here.
    /// </summary>
    public void SetDialogueDefinition(CMS.Dialogue dialogueDef, CMS.DialogueCostType costType)
    {
        DialogueDefinition = dialogueDef;
        DialogueCostType = costType;
    }

    public CMS.Dialogue DialogueDefinition 
    {
        get; 
        private set;
    }
}

public class GameOptions
{
    public HiddenObjectSceneGameOptions HiddenObjectSceneGameOptions;
    public JigsawSceneOptions JigsawSceneOptions;

    /// <summary>
    /// Both option objects are created here, so callers can set their fields without null checks.
    /// </summary>
    public GameOptions()
    {
        HiddenObjectSceneGameOptions = new HiddenObjectSceneGameOptions();
        JigsawSceneOptions = new JigsawSceneOptions();
    }
}

public class HiddenObjectSceneGameOptions
{
    public enum ItemDisplayMode
    {
        Image,
        Text,
        /// <summary>
        /// Count is the last member, so its value, 2, equals the number of members before it.
        /// </summary>
        Count
    }

    public enum MistapPenaltyMode
    {
        TimeOnly,
        MultiplierDropOneLevel,
        MultiplierReset,
        Count
    }

    public enum SearchMode
    {
        FixedObjects,
        FixedTime,
        Count
    }

    /// <summary>
    /// Enum fields left unset take their first member: MistapPenaltyOption is TimeOnly and
    /// ObjectSearchMode is FixedObjects.
    /// </summary>
    public bool AreObjectShuffled = true;
    public ItemDisplayMode ItemDisplayOption = ItemDisplayMode.Text;
    public bool IsMultiplierCapped = true;
    public MistapPenaltyMode MistapPenaltyOption;
    public SearchMode ObjectSearchMode;
    public bool StarChallengeActive;
}

public class JigsawSceneOptions
{
    public enum JigsawTimeOptions
    {
        NoTimer = 0,
        Timed = 1,
        Count = 2
    }

    public enum JigsawOrientation
    {
        Default = 0,
        UpsideDown = 1,
        Count = 2
    }

    public JigsawTimeOptions JigsawTimeOption;
    public JigsawOrientation JigsawOrientationOption;
}
