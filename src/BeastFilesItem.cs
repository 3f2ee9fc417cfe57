/*
 * Fills one row of a beast-files list from a case. It shows a two-digit case number, the beast's
 * name, a quest-tier label coloured by tier, one visible progress bar with its percentage, and an
 * icon sprite. Init must run before the row is used: it stores the case and a callback, and the
 * click handler wired in Awake hands that stored case back through the callback. All quest state
 * is read from the user object on the MainController singleton.
 */
using UnityEngine;
using CMS;
using Localisation;
using Rennelor;

public class BeastFilesItem : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshPro TextCaseNumber;
    [SerializeField] private TMPro.TextMeshPro TextBeastName;
    [SerializeField] private TMPro.TextMeshPro TextQuestTier;
    [SerializeField] private TMPro.TextMeshPro TextQuestProgress;
    [SerializeField] private tk2dUIProgressBar[] ProgressBars;
    [SerializeField] private Color[] TierColors;
    [SerializeField] private tk2dUIItem Button;
    [SerializeField] private tk2dBaseSprite Icon;

    /// <summary>
    /// Set by Init and passed back on click; it is null until Init runs.
    /// </summary>
    public Case _caseDef;

    private System.Action<Case> _callback;
    
    private void Awake()
    {
        Button.OnClick += OnClick;
    }

    public void Init(int index, Case caseDef, tk2dSpriteCollectionData collectionIcon ,System.Action<Case> callback)
    {
        _caseDef = caseDef;
        _callback = callback;

        // The 00 format pads to at least two digits, so index 7 shows 07 and index 12 shows 12.
        TextCaseNumber.text = string.Format("{0:00}", index);
        
        // Determine name, quest progress
        var beastDef = Unicorn.CaseManagerUtils.FindBeast(caseDef);
        Localiser.ReassignMeshMaterial(TextBeastName);
        TextBeastName.text = beastDef.Name; // Beast name is english only

        var actualTier = MonoBehaviourSingleton<MainController>.Instance.User.GetActiveQuestTier(caseDef);
        // A Complete tier is drawn with the Gold colour and bar, while the label below still uses
        // the actual tier's name.
        var visualTier = actualTier;
        if (actualTier == CMS.Quest.QuestTier.Complete)
        {
            visualTier = CMS.Quest.QuestTier.Gold;
        }

        // A case without quests is shown as finished: Gold visuals, the tier_complete label and,
        // further down, a full bar reading 100%.
        if (!MonoBehaviourSingleton<MainController>.Instance.User.HasQuests(caseDef)) 
        {
            visualTier = CMS.Quest.QuestTier.Gold;
            Localiser.LocaliseMesh(TextQuestTier, "tier_complete");
        }
        else
        {
            // The label key is built from the lower-cased tier name, so a Gold tier looks up
            // tier_gold.
            Localiser.LocaliseMesh(TextQuestTier, "tier_" +  actualTier.ToString().ToLower());
        }

        // TierColors and ProgressBars are both indexed by the tier's integer value minus one, so a
        // tier whose value is 1 uses element 0; each array needs an entry for every tier that can
        // be shown.
        TextQuestTier.color = TierColors[(int)visualTier - 1];

        // Every bar is hidden first, so only the bar for visualTier is visible afterwards.
        for (int i = 0; i < ProgressBars.Length; ++i)
        {
            ProgressBars[i].gameObject.SetActive(false);
            if (i == (int)visualTier - 1)
            {
                ProgressBars[i].gameObject.SetActive(true);
                if (!MonoBehaviourSingleton<MainController>.Instance.User.HasQuests(caseDef))
                {
                    TextQuestProgress.text = "100%";
                    ProgressBars[i].Value = 1f;
                }
                else
                {
                    var questCompletionPercentage = MonoBehaviourSingleton<MainController>.Instance.User.GetQuestCompletionPercentageByTier(caseDef, visualTier);
                    TextQuestProgress.text = string.Format("{0}%", questCompletionPercentage);
                    // The percentage is scaled to the bar's 0 to 1 range, so 45 fills the bar to
                    // 0.45.
                    ProgressBars[i].Value = questCompletionPercentage * 0.01f;
                }
            }
        }

        Icon.Collection = collectionIcon;
        // Underscores are dropped from the lower-cased id, so an id of Sea_Serpent gives
        // seaserpent, which matches a sprite named icon_SeaSerpent through the case-insensitive
        // Contains test.
        string lowerCaseBeastId = beastDef.Id.ToLower().Replace("_", string.Empty);
        foreach (var spriteDefinition in collectionIcon.spriteDefinitions)
        {
            // The first sprite that matches by exact id or by substring is used, and the loop then
            // stops; if nothing matches, no sprite is set.
            if (spriteDefinition.name == beastDef.Id || spriteDefinition.name.ToLower().Contains(lowerCaseBeastId))
            {
                Icon.SetSprite(collectionIcon, spriteDefinition.name);
                Icon.ForceBuild();

                break;
            }
        }
    }
    private void OnClick()
    {
        if (_callback != null)
        {
            _callback(_caseDef);
        }
    }
}
