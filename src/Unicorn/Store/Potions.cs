/*
 * Builds the potion section of the store and keeps each potion button's look in step with the
 * player's progress. PotionsPanel.Init clones one PotionButton per icon placeholder, pairing icon
 * i with the i-th offer of the potions section; SetButtonState then derives a state from potion
 * unlock levels, purchased skill-tree upgrades and the upgrades tutorial, and
 * PotionButton.SetState shows it. Clicks open the skills popup for a readyToUnlock button or offer
 * a gem purchase otherwise, and states are worked out again whenever clicks are unblocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rennelor;
using Localisation;
using Rennelor.Tools.Extensions;
using TMPro;

namespace Unicorn.Store
{
    public class PotionButton : ShopItemButton
    {
        public enum State
        {
            unlocked,
            locked,
            readyToUnlock,
        }

        [SerializeField]
        protected TextMeshPro UnlockedAtLabel;
        [SerializeField]
        protected TextMeshPro GetUpgradeButtonLabel;
        [SerializeField]
        protected tk2dSprite GlowSprite;
        [SerializeField]
        protected tk2dSprite PriceButtonBGSprite;

        public State CurrentState { get; protected set; }
        /// <summary>
        /// Every tk2dSprite under PriceButtonHolder plus Icon, gathered once in Awake; SetState
        /// tints them as a group.
        /// </summary>
        protected List<tk2dSprite> _greyOutSprites;

        protected override void Awake()
        {
            base.Awake();

            var priceButtonHolderSprites = PriceButtonHolder.GetComponentsInChildren<tk2dSprite>();
            _greyOutSprites = priceButtonHolderSprites.ToList();
            _greyOutSprites.Add(Icon);

            Localiser.LocaliseMesh(GetUpgradeButtonLabel, "potion_brewing_get_button");
        }

        /// <summary>
        /// Each call first restores the shared defaults (glow off, level label shown, get-button
        /// label hidden, price and gem shown, collider on) so nothing from an earlier state carries
        /// over; requiredLevel is read only when locked and hasSeenUpgradeTutorial only when
        /// readyToUnlock.
        /// </summary>
        public void SetState(State state, int requiredLevel = 0, bool hasSeenUpgradeTutorial = true)
        {
            CurrentState = state;
            GlowSprite.gameObject.SetActive(false);
            UnlockedAtLabel.gameObject.SetActive(true);
            GetUpgradeButtonLabel.gameObject.SetActive(false);
            PriceLabel.gameObject.SetActive(true);
            GemIconSprite.gameObject.SetActive(true);
            _collider.enabled = true;

            Localiser.ReassignMeshMaterial(UnlockedAtLabel);

            switch (state)
            {
                // A locked button takes no clicks, names the level needed and has its tinted
                // sprites dimmed to black at 0.3 alpha.
                case State.locked:
                    _collider.enabled = false;
                    UnlockedAtLabel.text = Localiser.Localise("unlocked_at_level", requiredLevel.ToString()).ToUpper();
                    for (int i = 0, totalGreyOutSprites = _greyOutSprites.Count; i < totalGreyOutSprites; i++)
                    {
                        var sprite = _greyOutSprites[i];
                        sprite.color = new Color(0, 0, 0, 0.3f);
                    }
                    break;
                // Price and gem icon are hidden and the sprites darkened at 0.5 alpha.
                case State.readyToUnlock:
                    PriceLabel.gameObject.SetActive(false);
                    GemIconSprite.gameObject.SetActive(false);
                    for (int i = 0, totalGreyOutSprites = _greyOutSprites.Count; i < totalGreyOutSprites; i++)
                    {
                        var sprite = _greyOutSprites[i];
                        sprite.color = new Color(0, 0, 0, 0.5f);
                    }

                    // With the tutorial seen the button offers the upgrade and stays clickable;
                    // without it the label says the upgrade is not yet taught and the collider
                    // goes off.
                    if (hasSeenUpgradeTutorial)
                    {
                        UnlockedAtLabel.text = Localiser.Localise("potion_brewing_upgrade_available").ToUpper();
                        GetUpgradeButtonLabel.gameObject.SetActive(true);
                        // Set after the tint loop, so this colour wins if the background is also
                        // one of the tinted sprites.
                        PriceButtonBGSprite.color = new Color(1, 1, 1, 1);
                    }
                    else
                    {
                        UnlockedAtLabel.text = Localiser.Localise("potion_brewing_upgrade_not_taught").ToUpper();
                        GetUpgradeButtonLabel.gameObject.SetActive(false);
                        _collider.enabled = false;
                        PriceButtonBGSprite.color = new Color(0, 0, 0, 0.3f);
                    }
                    break;
                // unlocked, the only other member, restores full colour, shows the glow and hides
                // the level label.
                default:
                    for (int i = 0, totalGreyOutSprites = _greyOutSprites.Count; i < totalGreyOutSprites; i++)
                    {
                        var sprite = _greyOutSprites[i];
                        sprite.color = new Color(1, 1, 1, 1);
                    }
                    GlowSprite.gameObject.SetActive(true);
                    UnlockedAtLabel.gameObject.SetActive(false);
                    break;
            }
        }
    }

    public class PotionsPanel : StorePanel
    {
        [SerializeField]
        private PotionButton BluePrintButton;
        [SerializeField]
        private tk2dSprite[] ButtonIcons;

        private StoreUI _storeUI;
        private Dictionary<string, PotionButton> _itemButtons;
        private PotionButton[] _potionButtons;

        /// <summary>
        /// Must run before clicks or BlockClicks, which use the dictionary and array filled here;
        /// offers are read by icon index, so the section needs at least as many offers as
        /// ButtonIcons.
        /// </summary>
        public void Init(StoreUI storeUI)
        {
            _storeUI = storeUI;
            var potionSection = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopSectionData["potions"];
            var inGameOffers = potionSection.InGameOffers;

            _itemButtons = new Dictionary<string, PotionButton>(ButtonIcons.Length);
            _potionButtons = new PotionButton[ButtonIcons.Length];

            for (int i = 0, totalButtonsCount = ButtonIcons.Length; i < totalButtonsCount; i++)
            {
                var buttonIcon = ButtonIcons[i];
                var newButton = Instantiate(BluePrintButton);
                _potionButtons[i] = newButton;

                var buttonTransform = newButton.transform;
                buttonTransform.parent = this.transform;
                // Only x comes from the icon; y and z stay the blueprint's, and the icon's y goes
                // to SetIconYPosition below.
                buttonTransform.position = new Vector3(buttonIcon.transform.position.x, buttonTransform.position.y, buttonTransform.position.z);

                var inGameOffer = inGameOffers[i];
                var shopItems = inGameOffer.ShopItems;
                // The amount shown is the first shop item's, also for offers holding several.
                var potionAmount = shopItems[0].ShopItemAction.Amount;
                // The name is split at its last space: "Big Red Flask" gives potion name FLASK and
                // description BIG RED, and a one-word name leaves the description empty.
                var splitName = inGameOffer.Name.Split(' ');
                var potionName = splitName.Last();
                var potionDescription = string.Empty;

                if (splitName.Length > 1)
                {
                    var lastSpace = inGameOffer.Name.LastIndexOf(" ");
                    potionDescription = inGameOffer.Name.Substring(0, lastSpace >= 0 ? lastSpace : 0);
                }

                // Amount and price are formatted with group separators for Locale.Culture, e.g.
                // 1500 as 1,500 under an English culture.
                newButton.Init(inGameOffer.Id, buttonIcon.spriteId, null, potionDescription.ToUpper(), potionName.ToUpper(),
                    inGameOffer.ShortDescription, potionAmount.ToString("N0", Locale.Culture), inGameOffer.HardCurrencyPrice.ToString("N0", Locale.Culture), ItemButtonClicked);
                newButton.SetIconYPosition(buttonIcon.transform.position.y);

                // Dictionary.Add throws on a repeated key, so offer ids in the section must be
                // unique.
                _itemButtons.Add(inGameOffer.Id, newButton);

                SetButtonState(newButton, shopItems);

                // Placeholders are destroyed as they are replaced, and the blueprint after the
                // loop, leaving only clones.
                Destroy(buttonIcon.gameObject);
            }

            Destroy(BluePrintButton.gameObject);
        }

        /// <summary>
        /// Counts the offer's potions that are fully unlocked (player at their level and owning
        /// every upgrade of that tier) and those not yet at their level, keeping the highest level
        /// any needs. Once the tutorial is seen, a locked potion gives locked and all unlocked
        /// gives unlocked; everything else, and every case before the tutorial, gives
        /// readyToUnlock.
        /// </summary>
        private void SetButtonState(PotionButton button, CMS.ShopItem[] offerItems)
        {
            var potionsUnlocked = 0;
            var potionsLocked = 0;
            var levelRequired = 0;
            for (int j = 0, totalOfferItems = offerItems.Length; j < totalOfferItems; j++)
            {
                var potion = offerItems[j].ShopItemAction.Potion;
                var level = MonoBehaviourSingleton<MainController>.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id);
                if (level > levelRequired)
                {
                    levelRequired = level;
                }

                if (MonoBehaviourSingleton<MainController>.Instance.User.AtLevelRequiredForPotionUnlock(potion.Id))
                {
                    var tiers = MonoBehaviourSingleton<MainController>.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
                    // Tiers are 1-based levels, so level - 1 indexes the array. It uses
                    // the current potion's own level.
                    var upgrades = tiers[level - 1].UpgradesForTier;

                    // Starts false, so a tier with no upgrades leaves the potion uncounted; the
                    // loop stops at the first upgrade not bought.
                    var allUpgradesPurchased = false;
                    for (int k = 0, totalUpgrades = upgrades.Length; k < totalUpgrades; k++)
                    {
                        var upgrade = tiers[level - 1].UpgradesForTier[k];
                        allUpgradesPurchased = MonoBehaviourSingleton<MainController>.Instance.User.IsUpgradePurchased(upgrade);

                        if (!allUpgradesPurchased)
                        {
                            break;
                        }
                    }

                    if (allUpgradesPurchased)
                    {
                        potionsUnlocked++;
                    }
                }
                else
                {
                    potionsLocked++;
                }
            }

            var hasSeenUpgradeTutorial = MonoBehaviourSingleton<MainController>.Instance.User.HasSeenUpgradesTutorial() || MonoBehaviourSingleton<Cheats>.Instance.DisableTutorial;

            // Example: of three potions needing levels 4, 6 and 8, if only the level-8 one is not
            // yet at its level, the button shows locked at level 8.
            if (potionsLocked > 0 && hasSeenUpgradeTutorial)
            {
                button.SetState(PotionButton.State.locked, levelRequired, true);
            }
            else if (potionsUnlocked == offerItems.Length && hasSeenUpgradeTutorial)
            {
                button.SetState(PotionButton.State.unlocked);
            }
            else
            {
                button.SetState(PotionButton.State.readyToUnlock, 0, hasSeenUpgradeTutorial);
            }
        }

        /// <summary>
        /// Ignored while swiping blocks buttons. A readyToUnlock button opens the skills popup with
        /// UpdateSkillsPopup and UpdateAllButtonStates as its callbacks; other states try a gem
        /// purchase. The click sound plays on every path past the swipe check.
        /// </summary>
        private void ItemButtonClicked(string buttonId)
        {
            if (ButtonsBlockedBySwiping())
                return;

            var buttonToClick = _itemButtons[buttonId];

            if (buttonToClick.CurrentState == PotionButton.State.readyToUnlock)
            {
                _storeUI.OpenSkillsPopup(buttonId, (skillsPopup) => UpdateSkillsPopup(skillsPopup, buttonId), UpdateAllButtonStates);
            }
            else
            {
                var offer = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopInGameOfferData[buttonId];

                if (offer.HardCurrencyPrice <= MonoBehaviourSingleton<MainController>.Instance.User.GetHardCurrency())
                {
                    // The potion_bundle offer is named alone; others read as amount, x and name,
                    // e.g. 5x followed by the offer name.
                    var buyStuffString = offer.Id == "potion_bundle" ? offer.Name : string.Format("{0}x {1}", offer.ShopItems[0].ShopItemAction.Amount, offer.Name);

                    // On confirmation the purchase is recorded and the energy and gem counters are
                    // refreshed.
                    _storeUI.ShowBuyPrompt(buyStuffString, offer.Description, offer.HardCurrencyPrice, () =>
                        {
                            MonoBehaviourSingleton<MainController>.Instance.User.InGameStoreOfferPurchased(offer);
                            MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdateEnergy();
                            MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdateHardCurrency();
                        }, false);
                }
                else
                {
                    _storeUI.ShowNotEnoughGemsPopup();
                }
            }

            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        }

        /// <summary>
        /// Finds the clicked button in _potionButtons, whose order matches the offers, and picks
        /// the skill-tree tier to display for its offer.
        /// </summary>
        private void UpdateSkillsPopup(SkillTreeUI skillsPopup, string buttonId)
        {
            var potionsOffers = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopSectionData["potions"].InGameOffers;
            for (int i = 0; i < ButtonIcons.Length; i++)
            {
                if (_potionButtons[i].Id.Equals(buttonId))
                {
                    if (potionsOffers[i].ShopItems.Length == 1)
                    {
                        var potion = potionsOffers[i].ShopItems[0].ShopItemAction.Potion;
                        //potions are unlocked one tier before they can be bought
                        skillsPopup.DisplayUpgrades(MonoBehaviourSingleton<MainController>.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id) - 1);
                    }
                    else
                    {
                        //packages of potions
                        //work out the potion with the lowest unlock level that the user doesn't have
                        var tiers = MonoBehaviourSingleton<MainController>.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
                        // tiers.Length is the start value and drops to the lowest unlock level
                        // among potions the player has no recipe for; if every recipe is held it
                        // stays, so the last tier shows. Example: potions at levels 3 and 5 with
                        // only the first recipe held pass 4 to DisplayUpgrades.
                        var lowestTierThatUserDoesntHaveTeachableUpgradesFor = tiers.Length;
                        for (int j = 0; j < potionsOffers[i].ShopItems.Length; j++)
                        {
                            var potion = potionsOffers[i].ShopItems[j].ShopItemAction.Potion;
                            var tierOfPotion = MonoBehaviourSingleton<MainController>.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id);
                            if (!MonoBehaviourSingleton<MainController>.Instance.User.HasPotionReceipe(potion) && tierOfPotion < lowestTierThatUserDoesntHaveTeachableUpgradesFor)
                            {
                                lowestTierThatUserDoesntHaveTeachableUpgradesFor = tierOfPotion;
                            }
                        }
                        skillsPopup.DisplayUpgrades(lowestTierThatUserDoesntHaveTeachableUpgradesFor - 1);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Re-runs SetButtonState for every button against its offer, with the same index pairing
        /// as Init.
        /// </summary>
        private void UpdateAllButtonStates()
        {
            var potionsOffers = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopSectionData["potions"].InGameOffers;
            for (int i = 0, totalPotionButtons = ButtonIcons.Length; i < totalPotionButtons; i++)
            {
                var button = _potionButtons[i];
                var inGameOffer = potionsOffers[i];
                var shopItems = inGameOffer.ShopItems;
                SetButtonState(button, shopItems);
            }
        }

        /// <summary>
        /// Switches each button's collider; destroyed buttons compare equal to null and are
        /// skipped. Unblocking turns on every collider, including those SetState had turned off, so
        /// the states are reapplied afterwards to switch those off again.
        /// </summary>
        protected override void BlockClicks(bool clicksBlocked)
        {
            foreach (var button in _itemButtons.Values)
            {
                if (button != null)
                {
                    var collider = button.GetComponent<Collider>();

                    if (collider != null)
                    {
                        collider.enabled = !clicksBlocked;
                    }
                }
            }

            if (!clicksBlocked)
            {
                UpdateAllButtonStates();
            }
        }
    }
}
