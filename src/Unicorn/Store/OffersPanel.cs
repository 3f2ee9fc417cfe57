/*
 * Builds the offers page of the store from the CMS "offers" section: external gem offers get one
 * button each, in-game offer 0 drives the potion bundle button and offer 1 the energy-for-gems
 * button, and all their colliders are collected so BlockClicks can toggle them together. External
 * prices start as an unavailable label and are replaced when the Google product query succeeds. A
 * gem purchase blocks clicks until it fails or its reward trail has played for 0.2 seconds, while
 * in-game offers are bought with hard currency through StoreUI prompts. The bundle's locked,
 * ready-to-unlock or unlocked state is recomputed from the user's potion unlock levels and
 * purchased upgrades in Start, whenever clicks resume and as a skills popup callback. Init must
 * run before Start and before any click.
 */
using CMS;
using Rennelor;
using Prime31;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unicorn;
using Unicorn.Gateway.Api;

namespace Unicorn.Store {

    /// <summary>
    /// Init indexes the CMS arrays by position, so there must be at least as many external offers
    /// as ExternalOfferButtons and at least two in-game offers.
    /// </summary>
    public class OffersPanel : StorePanel
    {
        [SerializeField] private GemButton[]            ExternalOfferButtons;
        [SerializeField] private PotionButton           BundleButton;
        [SerializeField] private ShopItemButton         EnergyForHCButton;

        private StoreUI                                 _storeUI;
        private IAPController                           _IAPController;
        private Collider[]                              _buttonColliders;
        private ShopInGameOffer[]                       _cmsInGameOffers;
        private ShopExternalOffer[]                     _cmsExternalOffers;
        /// <summary>
        /// Maps a CMS offer Id to its button; Ids must be distinct, since Dictionary.Add throws on
        /// a duplicate key.
        /// </summary>
        private Dictionary<string, GemButton>           _gemButtons;
        /// <summary>
        /// The gem button whose purchase is running, read by PlayGemAnimation once the purchase
        /// succeeds.
        /// </summary>
        private GemButton                               _currentButton;
        /// <summary>
        /// Set only in Start; until then BlockClicks leaves the bundle state alone.
        /// </summary>
        private bool                                    _started;

        public void Init(StoreUI storeUI)
        {
            _storeUI = storeUI;
            _IAPController          = MainController.Instance.StoreManager.IAPController;
            _cmsInGameOffers        = MainController.Instance.CMSData.ShopSectionData["offers"].InGameOffers;
            _cmsExternalOffers      = MainController.Instance.CMSData.ShopSectionData["offers"].ExternalOffers;
            _gemButtons             = new Dictionary<string, GemButton>(ExternalOfferButtons.Length);
            // One slot per gem button from index 0, then the bundle and the energy button take
            // the two slots after them.
            _buttonColliders        = new Collider[ExternalOfferButtons.Length + 2];

            string offerName = string.Empty;
            string offerDesc = string.Empty;

            for (int i = 0; i < ExternalOfferButtons.Length; i++)
            {
                ShopExternalOffer offer = _cmsExternalOffers[i];

                offerName = string.Empty;
                offerDesc = offer.Name;
                string desc = offer.Description;
                // offerDesc still holds the whole name here, so a name with no space is shown
                // whole as the remainder with an empty heading.
                string[] splitStrings = offerDesc.Split(' ');

                // Two words give one heading word and one remainder word; three or more put the
                // first two words in the heading and everything after the next space in the
                // remainder, e.g. "Pile of Gems Deal" gives heading "Pile of" and remainder "Gems
                // Deal".
                if (splitStrings.Length > 1)
                {
                    if (splitStrings.Length == 2)
                    {
                        offerName = splitStrings[0];
                        offerDesc = splitStrings[1];
                    }
                    else
                    {
                        offerName = string.Format("{0} {1}", splitStrings[0], splitStrings[1]);
                        offerDesc = offerDesc.Substring(offerName.Length + 1);
                    }
                }

                // Heading and remainder are upper-cased; the price slot holds the localised
                // unavailable text until OnQueryInventorySucceeded replaces it.
                ExternalOfferButtons[i].Init(offer.Id, -1, null, offerName.ToUpper(), offerDesc.ToUpper(), desc, string.Empty, Localisation.Localiser.Localise("shop_price_unavailable"), OnExternalOfferButtonClicked);
                if (!string.IsNullOrEmpty(offer.PromotionalBanner))
                {
                    ExternalOfferButtons[i].SetPromotionalBanner(offer.PromotionalBanner);
                }
                _gemButtons.Add(offer.Id, ExternalOfferButtons[i]);
                _buttonColliders[i] = ExternalOfferButtons[i].GetComponent<Collider>();
            }
            // Starts the asynchronous Google product fetch; a failed fetch leaves the unavailable
            // text on every button.
            SetExternalOffersPriceLabels();


            // Offer 0 is the potion bundle; SetPotionButtonState and UpdateSkillsPopup read this
            // same entry.
            ShopInGameOffer potionOffer = _cmsInGameOffers[0];

            offerName = string.Empty;
            offerDesc = potionOffer.Name;

            // Same heading and remainder split as the gem offers.
            string[] potionSplitStrings = potionOffer.Name.Split(' ');
            if (potionSplitStrings.Length > 1)
            {
                if (potionSplitStrings.Length == 2)
                {
                    offerName = potionSplitStrings[0];
                    offerDesc = potionSplitStrings[1];
                }
                else
                {
                    offerName = string.Format("{0} {1}", potionSplitStrings[0], potionSplitStrings[1]);
                    offerDesc = offerDesc.Substring(offerName.Length + 1);
                }
            }
            // N0 prints the gem price with the locale's group separators and no decimals, e.g.
            // 1500 as "1,500" in an English culture.
            BundleButton.Init(potionOffer.Id, -1, null, offerName.ToUpper(), offerDesc.ToUpper(), potionOffer.ShortDescription, string.Empty, potionOffer.HardCurrencyPrice.ToString("N0", Localisation.Locale.Culture), BundleButtonClicked);
            _buttonColliders[ExternalOfferButtons.Length] = BundleButton.GetComponent<Collider>();

            // Offer 1 is bought with gems through ItemButtonClicked.
            ShopInGameOffer energyOffer = _cmsInGameOffers[1];

            offerName = string.Empty;
            offerDesc = energyOffer.Name;

            string[] energySplitStrings = energyOffer.Name.Split(' ');
            if (energySplitStrings.Length > 1)
            {
                if (energySplitStrings.Length == 2)
                {
                    offerName = energySplitStrings[0];
                    offerDesc = energySplitStrings[1];
                }
                else
                {
                    offerName = string.Format("{0} {1}", energySplitStrings[0], energySplitStrings[1]);
                    offerDesc = offerDesc.Substring(offerName.Length + 1);
                }
            }
            EnergyForHCButton.Init(energyOffer.Id, -1, null, offerName.ToUpper(), offerDesc.ToUpper(), energyOffer.ShortDescription, string.Empty, energyOffer.HardCurrencyPrice.ToString("N0", Localisation.Locale.Culture), ItemButtonClicked);
            _buttonColliders[ExternalOfferButtons.Length + 1] = EnergyForHCButton.GetComponent<Collider>();
        }

        // The bundle's state is first set here, not in Init: the bundle button, a child of this
        // page, wakes after Init and after this page's first OnEnable.
        private void Start()
        {
            _started = true;
            SetPotionButtonState();
        }

        /// <summary>
        /// buttonId is the CMS offer Id, used both as the _gemButtons key and as the product passed
        /// to StartAndroidPurchase. Every button is blocked until OnGemPurchaseFailed or
        /// PlayGemAnimation re-enables them.
        /// </summary>
        private void OnExternalOfferButtonClicked(string buttonId)
        {
            if (ButtonsBlockedBySwiping())  return;

            _currentButton = _gemButtons[buttonId];
            BlockClicks(true);
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
            _IAPController.StartAndroidPurchase(buttonId, OnGemPurchaseSuccess, OnGemPurchaseFailed);            
        }

        /// <summary>
        /// Counts bundle potions as locked when the user is below their unlock level, or as
        /// unlocked when at that level with every upgrade of that tier purchased; a potion at its
        /// level but missing an upgrade counts as neither.
        /// </summary>
        private void SetPotionButtonState()
        {
            ShopItem[] items = _cmsInGameOffers[0].ShopItems;

            int lockedPotions = 0;
            int unlockedPotions = 0;
            int levelRequirement = 0;

            for (int i = 0, count = items.Length; i < count; i++)
            {
                Potion offer = items[i].ShopItemAction.Potion;
                int unlockLevelIndex = MainController.Instance.User.GetLevelRequiredForPotionUnlock(offer.Id);

                if(unlockLevelIndex > levelRequirement)
                {
                    // Keeps the highest required level seen so far for the locked state; the tier
                    // checked below is this potion's own tier.
                    levelRequirement = unlockLevelIndex;
                }

                if (MainController.Instance.User.AtLevelRequiredForPotionUnlock(offer.Id))
                {
                    UpgradeTier[] skillTree = MainController.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
                    // Assumes unlockLevelIndex is 1-based and at least 1; a value of 0 indexes -1
                    // and throws.
                    UpgradeDefinition[] upgrades = skillTree[(unlockLevelIndex-1)].UpgradesForTier;
                    // An empty tier leaves this false, so that potion is not counted as unlocked.
                    bool hasAllUpgrade = false;
                    // Stops at the first upgrade not yet purchased.
                    for(int j = 0, countj = upgrades.Length; j < countj; j++)
                    {
                        var upgrade = skillTree[(unlockLevelIndex - 1)].UpgradesForTier[j];
                        hasAllUpgrade = MainController.Instance.User.IsUpgradePurchased(upgrade);
                        if (!hasAllUpgrade)
                        {
                            break;
                        }
                    }

                    if (hasAllUpgrade)
                    {
                        unlockedPotions++;
                    }
                }
                else
                {
                    lockedPotions++;
                }
            }

            // Locked and unlocked are shown only once the upgrades tutorial is seen or the cheat
            // disables it, and readyToUnlock gets that same flag as its third argument. Example
            // with three potions: one locked gives locked with the highest required level, all
            // three unlocked gives unlocked, and one missing an upgrade gives readyToUnlock.
            if (0 < lockedPotions && (MainController.Instance.User.HasSeenUpgradesTutorial() || MonoBehaviourSingleton<Cheats>.Instance.DisableTutorial))
            {
                BundleButton.SetState(PotionButton.State.locked, levelRequirement);
            }
            else if(unlockedPotions == items.Length && (MainController.Instance.User.HasSeenUpgradesTutorial() || MonoBehaviourSingleton<Cheats>.Instance.DisableTutorial))
            {
                BundleButton.SetState(PotionButton.State.unlocked);
            }
            else
            {
                BundleButton.SetState(PotionButton.State.readyToUnlock, 0, (MainController.Instance.User.HasSeenUpgradesTutorial() || MonoBehaviourSingleton<Cheats>.Instance.DisableTutorial));
            }
        }

        private void SetExternalOffersPriceLabels()
        {
            _IAPController.FetchGoogleProducts((gProds) => 
            {
                OnQueryInventorySucceeded(gProds);
            }, () => 
            {

            });
        }

        /// <summary>
        /// Matches returned products to buttons by the CMS ProductId, not by the offer Id used for
        /// purchase; a button with no match keeps its current label.
        /// </summary>
        private void OnQueryInventorySucceeded(Dictionary<string, GoogleSkuInfo> googleProducts)
        {
            foreach (GoogleSkuInfo pd in googleProducts.Values)
            {
                // set price label
                for (int i = 0; i < ExternalOfferButtons.Length; i++)
                {
                    if (pd.productId == _cmsExternalOffers[i].ProductId)
                    {
                        ExternalOfferButtons[i].SetPriceLabel(pd.price);
                    }
                }
            }
        }

        private void OnGemPurchaseSuccess()
        {
            StartCoroutine(PlayGemAnimation());
        }

        private IEnumerator PlayGemAnimation()
        {
            // The offer Id "energy_s" trails to the energy counter and every other gem offer to
            // the hard-currency counter; clicks come back 0.2 seconds after the trail starts.
            if(_currentButton.Id == "energy_s")
            {
                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy, _currentButton.Icon.transform.position, MainController.Instance.GetUserStatUI().EnergyEffectPoint);
            }
            else
            {
                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, _currentButton.Icon.transform.position, MainController.Instance.GetUserStatUI().HardCurrencyEffectPoint);
            }
            yield return new WaitForSeconds(0.2f);
            BlockClicks(false);
        }

        private void OnGemPurchaseFailed(IAPController.TransactionError error)
        {
            // Re-enables clicks on any transaction error; the error itself is not shown here.
            BlockClicks(false);
        }

        /// <summary>
        /// Needs Init to have filled _buttonColliders, since every slot is dereferenced.
        /// </summary>
        protected override void BlockClicks(bool clicksBlocked)
        {
            for (int i = 0; i < _buttonColliders.Length; i++)
            {
                _buttonColliders[i].enabled = !clicksBlocked;
            }
            // The loop enables the bundle's collider whatever its state, so the state is set again
            // when clicks resume, once Start has set it.
            if (!clicksBlocked && _started)  SetPotionButtonState();
        }

        private void ItemButtonClicked(string buttonId)
        {
            if (ButtonsBlockedBySwiping())  return;

            // Looks the offer up in the CMS table keyed by offer Id rather than in
            // _cmsInGameOffers.
            ShopInGameOffer offer = MainController.Instance.CMSData.ShopInGameOfferData[buttonId];

            // A price equal to the user's gems passes this check.
            if (offer.HardCurrencyPrice > MainController.Instance.User.GetHardCurrency())
            {
                _storeUI.ShowNotEnoughGemsPopup();
                return;
            }

            int energyCap = MainController.Instance.User.MaximumEnergyHardCap;
            bool capExceeded = false;

            for (int i = 0; i < offer.ShopItems.Length; i++)
            {
                // Any energy grant that would push current energy above the hard cap blocks the
                // purchase; e.g. cap 100, current 80 and a grant of 30 give 110, so the alert
                // names 100.
                if (offer.ShopItems[i].ShopItemAction.ActionType == ShopItemAction.Type.GrantEnergy &&
                    (offer.ShopItems[i].ShopItemAction.Amount + MainController.Instance.User.CurrentEnergy) > energyCap)
                {
                    capExceeded = true;
                    break;
                }
            }

            if (capExceeded)
            {
                _storeUI.ShowErrorPrompt(Localisation.Localiser.Localise("dialogue_heading_error"), Localisation.Localiser.Localise("shop_energy_cap_alert", new [] { energyCap.ToString() }), Localisation.Localiser.Localise("button_ok"), delegate { });
            }
            else
            {
                // The delegate applies the purchase, plays the energy trail and refreshes all
                // three currency counters.
                _storeUI.ShowBuyPrompt(offer.Name, offer.Description, offer.HardCurrencyPrice,
                    delegate {
                        MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy, EnergyForHCButton.Icon.transform.position, MainController.Instance.GetUserStatUI().EnergyEffectPoint);
                        MainController.Instance.User.InGameStoreOfferPurchased(offer);
                        MainController.Instance.GetUserStatUI().ForceUpdateEnergy();
                        MainController.Instance.GetUserStatUI().ForceUpdateHardCurrency();
                        MainController.Instance.GetUserStatUI().ForceUpdateSoftCurrency();
                    },
                    false);
                MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
            }
            return;            
        }

        private void BundleButtonClicked(string buttonId)
        {
            if (ButtonsBlockedBySwiping())  return;

            ShopInGameOffer offer = MainController.Instance.CMSData.ShopInGameOfferData[buttonId];
            // readyToUnlock is checked before the price, so in that state a click opens the skills
            // popup instead of a purchase prompt.
            if (BundleButton.CurrentState == PotionButton.State.readyToUnlock)
            {
                // SetPotionButtonState is handed to OpenSkillsPopup as a callback so the bundle
                // state can be recomputed from the popup.
                _storeUI.OpenSkillsPopup(buttonId, (skillsPopup) => UpdateSkillsPopup(skillsPopup, buttonId), SetPotionButtonState);
            }
            else if (offer.HardCurrencyPrice > MainController.Instance.User.GetHardCurrency())
            {
                _storeUI.ShowNotEnoughGemsPopup();
            }
            else
            {
                _storeUI.ShowBuyPrompt(offer.Name, offer.Description, offer.HardCurrencyPrice,
                    delegate
                    {
                        MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy, BundleButton.Icon.transform.position, MainController.Instance.GetUserStatUI().EnergyEffectPoint);
                        MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.SoftCurrency, BundleButton.Icon.transform.position, MainController.Instance.GetUserStatUI().SoftCurrencyEffectPoint);
                        MainController.Instance.User.InGameStoreOfferPurchased(offer);
                        MainController.Instance.GetUserStatUI().ForceUpdateEnergy();
                        MainController.Instance.GetUserStatUI().ForceUpdateHardCurrency();
                        MainController.Instance.GetUserStatUI().ForceUpdateSoftCurrency();
                    },
                    false);
            }
            // Plays the click sound on every branch, unlike ItemButtonClicked, which stays silent
            // when gems are short.
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
            return;
        }

        /// <summary>
        /// Picks the lowest unlock level among bundle potions whose recipe the user lacks and turns
        /// it into a 0-based tier index, e.g. missing potions at levels 3 and 5 give index 2. The
        /// search starts at the tier count, so when every recipe is owned the popup opens at the
        /// last tier.
        /// </summary>
        private void UpdateSkillsPopup(SkillTreeUI skillsPopup, string buttonId)
        {
            ShopInGameOffer offer = _cmsInGameOffers[0];
            UpgradeTier[] skillTree = MainController.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
            int lowestTierToOpen = skillTree.Length;
            for (int i = 0; i < offer.ShopItems.Length; i++)
            {
                Potion potion = offer.ShopItems[i].ShopItemAction.Potion;
                int potionLevel = MainController.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id);

                if (!MainController.Instance.User.HasPotionReceipe(potion) && potionLevel < lowestTierToOpen)
                {
                    lowestTierToOpen = potionLevel;
                }
            }
            skillsPopup.DisplayUpgrades((lowestTierToOpen - 1));
        }

    }
}
