/*
 * Builds the screen shown before a hidden-object scene, where the player picks potions and a
 * partner and then continues. Init shows at most one tutorial popup, builds the potion cards on
 * the first call only, rebuilds the partner row on every call and wires the play button.
 * RefreshPotions re-applies potion state later. Partner choice feeds back into the potions: a
 * chosen partner holding five or more stored hints makes the hint potion unavailable. Play hands
 * the selected potions and partner to onContinue, and confirming the exit prompt calls onExit.
 */
using System;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using Tutorial;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    public class HiddenObjectSceneSetup : MonoBehaviour
    {
        [SerializeField]
        private tk2dUIItem PlayButton;

        [SerializeField]
        private HiddenObjectSceneSetupPotion PotionPrefab;

        [SerializeField]
        private float PotionOffset;

        [SerializeField]
        private tk2dSpriteCollectionData PotionSprites;

        [SerializeField]
        private HiddenObjectSceneSetupPotionIcon IconPrefab;

        [SerializeField]
        private float IconOffset;

        [SerializeField]
        private HiddenObjectSceneSetupPartnerSelection PartnerSelectPrefab;

        [SerializeField]
        private HiddenObjectSceneSetupFacebookButton FacebookButtonPrefab;

        [SerializeField]
        private HiddenObjectSceneSetupPartnerSelected PartnerSelected;

        [SerializeField]
        private float PartnerOffset;

        [SerializeField]
        private tk2dUIScrollableArea ScrollableArea;

        // State shit

        private Action<Potion[], IPartner> _onContinue;

        private Action _onExit;

        private Action _onShopClosed;

        /// <summary>
        /// Added to the partner strip's scroll length in SetupPartners, which makes the strip 3.8
        /// units shorter than the partner slots plus one.
        /// </summary>
        private float _contentLengthPadding = -3.8f;

        public Dictionary<Potion, int> potionInfo;

        /// <summary>
        /// Potion definitions in the order of Potion.kAllowedPotionIds. An entry stays null when
        /// the CMS data has no definition for that id. A non-null array also marks that the potion
        /// cards are already built, so Init does not build them again.
        /// </summary>
        private Potion[] _potionDefs;

        /// <summary>
        /// One card per allowed potion id, at the same index as its definition in _potionDefs.
        /// </summary>
        private HiddenObjectSceneSetupPotion[] _potions;

        /// <summary>
        /// Cards at the same index as their partner in _partners; each SetupPartners call destroys
        /// and rebuilds them.
        /// </summary>
        private HiddenObjectSceneSetupPartnerSelection[] _partnerSelections;

        /// <summary>
        /// Created only when Facebook is not linked; destroyed and rebuilt with the partner row.
        /// </summary>
        private HiddenObjectSceneSetupFacebookButton _facebookSelection;

        private bool _isMemoryPotionForbidden = false;

        private List<IPartner> _partners;

        /// <summary>
        /// Index into _partners of the chosen partner, or -1 when none is chosen; both play and the
        /// hint-potion rule read it.
        /// </summary>
        private int _selectedPartner;

        private AudioClip _potionSelectedSound;

        /// <summary>
        /// Potions to show as usable, each mapped to the count passed to its card's Setup; any
        /// potion missing from it gets the locked setup.
        /// </summary>
        private Dictionary<Potion, int> _knownPotions;

        /// <summary>
        /// Removing the handler is harmless even if HandlePlayButtonClicked already unsubscribed,
        /// because removing an absent delegate does nothing.
        /// </summary>
        private void OnDestroy()
        {
            PlayButton.OnClick -= HandlePlayButtonClicked;
        }

        /// <summary>
        /// May be called more than once. Existing potion cards are kept, the partner row is
        /// rebuilt, and the callbacks, flags and known potions are replaced before SetUpPotions
        /// re-applies card state.
        /// </summary>
        public void Init(
            Action<Potion[], IPartner> onContinue,
            Dictionary<Potion, int> knownPotions,
            Action<int> onGetPotionPressed,
            Action onBrewActionPressed,
            Action onExit,
            Action onShopClosed,
            Func<string, bool> canUserBrewPotion,
            bool isMemoryPotionForbidden)
        {
            // At most one tutorial shows per call. The partners tutorial comes first; the potion
            // reminder appears only once that one has been seen and the player owns at least one
            // wit_sharpening potion. Each popup marks its sequence as viewed when it is continued.
            if (!MainController.Instance.User.IsTutorialSequenceViewed("scene_partners"))
            {
                TutorialView.Instance.ShowTutorialElement(MainController.Instance.CMSData.TutorialData["scene_partners"].TutorialElements[0], false);
                TutorialView.Instance.RegisterPopupContinueCallback(() =>
                {
                    MainController.Instance.User.TutorialSequenceViewed("scene_partners");
                    TutorialView.Instance.RemoveCallback();
                });
                MainController.Instance.User.SendSwrveTutorialEvent(MainController.Instance.CMSData.TutorialData["scene_partners"], MainController.Instance.CMSData.TutorialData["scene_partners"].TutorialElements[0]);
            }
            else if (!MainController.Instance.User.IsTutorialSequenceViewed("potion_reminder") && MainController.Instance.User.GetNumPotions(MainController.Instance.CMSData.PotionData["wit_sharpening"]) > 0)
            {
                TutorialView.Instance.ShowTutorialElement(MainController.Instance.CMSData.TutorialData["potion_reminder"].TutorialElements[0], false);
                TutorialView.Instance.RegisterPopupContinueCallback(() =>
                {
                    MainController.Instance.User.TutorialSequenceViewed("potion_reminder");
                    TutorialView.Instance.RemoveCallback();
                });
                MainController.Instance.User.SendSwrveTutorialEvent(MainController.Instance.CMSData.TutorialData["potion_reminder"], MainController.Instance.CMSData.TutorialData["potion_reminder"].TutorialElements[0]);
            }
            // The onGetPotionPressed, onBrewActionPressed and canUserBrewPotion passed on later
            // calls are ignored, because the cards keep the callbacks from the first build.
            if (_potionDefs == null)
            {
                SetupPotionInterface(onGetPotionPressed, onBrewActionPressed, canUserBrewPotion);
            }

            // Runs before SetUpPotions because the hint-potion check there reads the partner
            // picked here.
            SetupPartners();

            _isMemoryPotionForbidden = isMemoryPotionForbidden;

            _onContinue = onContinue;
            // Removing before adding keeps a single subscription across repeated Init calls and
            // restores the handler after a play click has removed it.
            PlayButton.OnClick -= HandlePlayButtonClicked;
            PlayButton.OnClick += HandlePlayButtonClicked;
            _onExit = onExit;
            _onShopClosed = onShopClosed;
            // Both this and the forbidden flag above must be set before SetUpPotions, which reads
            // them.
            _knownPotions = knownPotions;
            SetUpPotions();

            _potionSelectedSound = Resources.Load("sfx_projectunicorn_selecting_potion") as AudioClip;
        }

        /// <summary>
        /// Re-applies every card from _knownPotions. A known potion gets Setup with its count; any
        /// other potion gets the locked setup with the player's unlock level. The potion returned
        /// by GetUnlimitedPotion first gets the locked setup, and then the known/unknown branch
        /// runs for it as well. The hint and multiplier rules below may then grey a card out over
        /// either setup.
        /// </summary>
        public void SetUpPotions()
        {
            // The cheat counts as having seen the upgrades tutorial, and the flag is passed to
            // every locked setup.
            bool hasSeenUpgradesTutorial = MainController.Instance.User.HasSeenUpgradesTutorial()
                || Cheats.Instance.DisableTutorial;
            for (int i = 0; i < Potion.kAllowedPotionIds.Length; i++)
            {
                Potion potion = _potionDefs[i];
                Potion unlimitedPotion = MainController.Instance.HappyHourController.GetUnlimitedPotion();
                if (potion != null && potion == unlimitedPotion)
                {
                    _potions[i].SetupUnavailable(potion, MainController.Instance.User.AtLevelRequiredForPotionUnlock(potion.Id), MainController.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id), hasSeenUpgradesTutorial);
                }
                if (_knownPotions.ContainsKey(potion))
                {
                    _potions[i].Setup(potion, _knownPotions[potion], _onShopClosed);
                }
                else
                {
                    _potions[i].SetupUnavailable(potion, MainController.Instance.User.AtLevelRequiredForPotionUnlock(potion.Id), MainController.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id), hasSeenUpgradesTutorial);
                }

                // The hint potion greys out only when it is known and the chosen partner already
                // holds 5 or more hints. A partner with 5 hints greys it; one with 4, or no
                // partner, leaves it usable.
                if (potion.TypeSettings.Type == Potion.Types.MaxOutHints && !CanUseHintPotion(potion) && _knownPotions.ContainsKey(potion))
                {
                    _potions[i].ShowAsUnavailable("case_hub_hos_setup_hint_potion_unavailable");
                }
                if (potion.TypeSettings.Type == Potion.Types.MaxOutMultiplier && _isMemoryPotionForbidden)
                {
                    _potions[i].ShowAsUnavailable("case_hub_hos_setup_multiplier_potion_unavailable");
                }
            }
        }

        /// <summary>
        /// Used after the known potions or the multiplier rule change, without rebuilding cards or
        /// partners.
        /// </summary>
        public void RefreshPotions(Dictionary<Potion, int> knownPotions, bool isMemoryPotionForbidden)
        {
            _knownPotions = knownPotions;
            _isMemoryPotionForbidden = isMemoryPotionForbidden;
            SetUpPotions();
        }

        public void Show()
        {
            gameObject.SetActive(true);

            // Routes the Android back button to the exit confirmation while this screen is shown.
            MainController.Instance.AndroidBackButton.SetBackButton(ShowExitConfirmationPopup);
        }

        #region Android Back button
        public void ShowExitConfirmationPopup()
        {
            // Runs on both cancel and dismiss. It hides the prompt and registers this method again
            // as the back-button handler, so a later back press shows the prompt again.
            Action action = () =>
            {
                MainController.Instance.PopupController.Game.HidePrompt();
                MainController.Instance.AndroidBackButton.SetBackButton(ShowExitConfirmationPopup);
            };
            MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("are_you_sure"), Localiser.Localise("exit_hidden_scene_setup"), Localiser.Localise("button_ok"), () => {
                MainController.Instance.PopupController.Game.HidePrompt();
                if (_onExit != null)
                {
                    _onExit();
                }
            }, Localiser.Localise("button_cancel"), action, action);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// For a hint-type potion, true when no partner is chosen or the chosen partner holds fewer
        /// than 5 stored hints. For every other potion type, false.
        /// </summary>
        private bool CanUseHintPotion(Potion potion)
        {
            return (potion).TypeSettings.Type == Potion.Types.MaxOutHints && (_selectedPartner == -1 || _partners[_selectedPartner].GetStoredHints() < 5);
        }

        /// <summary>
        /// Unsubscribes at once, so further taps do nothing until Init subscribes again; onContinue
        /// therefore runs once per Init.
        /// </summary>
        private void HandlePlayButtonClicked()
        {
            PlayButton.OnClick -= HandlePlayButtonClicked;

            if (_onContinue != null)
            {
                // Collects the selected potions in card order, which follows
                // Potion.kAllowedPotionIds.
                var selectedPotions = new List<Potion>(Potion.kAllowedPotionIds.Length);
                for (int i = 0; i < _potions.Length; i++)
                {
                    if (_potions[i].IsSelected)
                    {
                        selectedPotions.Add(_potions[i].PotionDef);
                    }
                }
                // When no partner is chosen (index -1), the partner argument is null.
                _onContinue(selectedPotions.ToArray(), _selectedPartner == -1 ? null : _partners[_selectedPartner]);
            }

            // The click sound plays whether or not a callback is set.
            GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        }

        /// <summary>
        /// Clones one potion card per allowed id next to the prefab, spacing them PotionOffset
        /// apart along x. The prefab itself is then hidden and only the clones stay visible.
        /// </summary>
        private void SetupPotionInterface(Action<int> onGetPotionPressed, Action onBrewActionPressed, Func<string, bool> canUserBrewPotion)
        {
            _potionDefs = new Potion[Potion.kAllowedPotionIds.Length];

            PotionData potionDefinitions = MainController.Instance.CMSData.PotionData;

            var potionId = 0;
            for (; potionId != Potion.kAllowedPotionIds.Length; ++potionId)
            {
                // An id missing from the CMS data leaves its slot null, and that null is passed on
                // to the card's Init.
                if (potionDefinitions.ContainsKey(Potion.kAllowedPotionIds[potionId]))
                {
                    _potionDefs[potionId] = potionDefinitions[Potion.kAllowedPotionIds[potionId]];
                }
            }

            var numPotions = Potion.kAllowedPotionIds.Length;

            _potions = new HiddenObjectSceneSetupPotion[numPotions];

            // Starts from the prefab's x and steps by PotionOffset per card; with x 1 and offset
            // 2, the cards sit at 1, 3 and 5.
            var xPos = PotionPrefab.transform.position.x;
            var totalOffset = IconOffset * (Potion.kAllowedPotionIds.Length - 1);
            var iconPos = IconPrefab.transform.position.y + (totalOffset * .5f);

            for (int i = 0; i < Potion.kAllowedPotionIds.Length; i++)
            {
                _potions[i] = Instantiate(PotionPrefab);
                _potions[i].Init(_potionDefs[i], PotionSprites, HandlePotionToggled, onGetPotionPressed, onBrewActionPressed, canUserBrewPotion);

                // Passing false keeps the clone's local values, so the localPosition set next is
                // relative to the prefab's own parent.
                _potions[i].transform.SetParent(PotionPrefab.transform.parent, false);
                _potions[i].transform.localPosition = PotionPrefab.transform.localPosition.WithX(xPos);
                xPos += PotionOffset;
                iconPos -= IconOffset;
            }

            PotionPrefab.gameObject.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the whole partner row. It gathers the CMS partners and any Facebook friends and
        /// sorts them. It adds a login button when Facebook is unlinked, creates a card per partner
        /// and picks a default partner. Called from Init and again after a successful Facebook
        /// login.
        /// </summary>
        private void SetupPartners()
        {
            // Old cards and the login button are destroyed first, so repeated calls do not stack
            // duplicates in the scroll area.
            if (_partnerSelections != null)
            {
                foreach (var item in _partnerSelections)
                {
                    Destroy(item.gameObject);
                }
            }

            if (_facebookSelection != null)
            {
                Destroy(_facebookSelection.gameObject);
            }
            
            _partners = new List<IPartner>();

            foreach (var item in MainController.Instance.CMSData.PartnersData)
            {
                _partners.Add(item.Value);
            }

            if (FacebookManager.Instance.ListFriends != null)
            {
                // One friend-added event is sent per friend, each carrying the total friend count.
                foreach (var item in FacebookManager.Instance.ListFriends)
                {
                    _partners.Add(item);
                    MainController.Instance.User.SendFriendAddedEvent(item.FacebookId, item.Name, FacebookManager.Instance.ListFriends.Count);
                }
            }

            // The lambda's first parameter is named b and its second a, so a positive result puts
            // the first one later. The resulting order is: partners off cooldown before those on
            // cooldown, then more stored hints first, then Facebook friends before CMS partners
            // when hints are equal. Example: ready CMS partner with 2 hints, ready friend with 2
            // hints, cooling partner with 5 hints; the order is friend, CMS partner, cooling
            // partner.
            _partners.Sort((b, a) =>
            {
                var cooldownA = a.GetCooldownTime();
                var cooldownB = b.GetCooldownTime();

                if (cooldownA <= DateTime.UtcNow && cooldownB > DateTime.UtcNow)
                {
                    return 1;
                }

                if (cooldownA > DateTime.UtcNow && cooldownB <= DateTime.UtcNow)
                {
                    return -1;
                }

                if (a.GetStoredHints() == b.GetStoredHints())
                {
                    if ((a as FacebookFriend != null) && !(b as FacebookFriend != null))
                    {
                        return 1;
                    }
                    else if ((b as FacebookFriend != null) && !(a as FacebookFriend != null))
                    {
                        return -1;
                    }
                }

                return a.GetStoredHints().CompareTo(b.GetStoredHints());
            });

            var numPartners = _partners.Count;

            _partnerSelections = new HiddenObjectSceneSetupPartnerSelection[numPartners];

            var xPos = PartnerSelectPrefab.transform.position.x;

            // -1 means nothing is selected yet. If every partner is on cooldown it stays -1: none is
            // selected and the search starts without a partner.
            _selectedPartner = -1;

            // The prefabs are switched on so their clones start active, and switched off again at
            // the end of this method.
            PartnerSelectPrefab.gameObject.SetActive(true);
            FacebookButtonPrefab.gameObject.SetActive(true);
            // Scrolls back to the start, since the content is rebuilt.
            ScrollableArea.Value = 0;

            // The login button takes the first slot and shifts every partner card one
            // PartnerOffset along. Its click starts a login only while the friends list is not
            // open.
            if (!FacebookManager.Instance.IsFacebookLinked())
            {
                _facebookSelection = Instantiate(FacebookButtonPrefab);
                _facebookSelection.Init(false, () =>
                    {
                        if (!FacebookFriendsList.IsOpen())
                        {
                            FacebookManager.Instance.Login(OnFacebookLogin, true);
                        }
                    });
                _facebookSelection.transform.SetParent(ScrollableArea.contentContainer.transform, false);
                _facebookSelection.transform.localPosition = PartnerSelectPrefab.transform.localPosition.WithX(xPos);
                xPos += PartnerOffset;
            }

            var partnerId = 0;
            foreach (var partner in _partners)
            {
                var cooldown = partner.GetCooldownTime();

                // With the cheat on, every partner counts as ready, and its card receives the
                // current time as its cooldown.
                if (Cheats.Instance.DisablePartnerCooldown)
                {
                    cooldown = DateTime.UtcNow;
                }

                var name = partner.GetShortName();

                // As this list is sorted, first one that meets criteria is the one we want.
                if (cooldown <= DateTime.UtcNow)
                {
                    // A ready partner replaces the current pick only if its hint count is strictly
                    // higher, so among ties the earliest in sorted order wins. For example, ready
                    // partners with 3, 3 and 1 hints pick index 0. The picked card shows the
                    // localised selected text instead of the name.
                    if (_selectedPartner == -1 || partner.GetStoredHints() > _partners[_selectedPartner].GetStoredHints())
                    {
                        _selectedPartner = partnerId;
                        name = Localiser.Localise("button_selected");
                    }
                }

                // Cards are created in list order, so the index passed to Init equals the
                // partner's index in _partners, and HandlePartnerClick relies on that.
                _partnerSelections[partnerId] = Instantiate(PartnerSelectPrefab);
                _partnerSelections[partnerId].Init(partnerId, partner.GetBakedPortrait(), partner.GetWebPortrait(), name, partner.GetStoredHints(), true, cooldown, HandlePartnerClick);

                _partnerSelections[partnerId].transform.SetParent(ScrollableArea.contentContainer.transform, false);
                _partnerSelections[partnerId].transform.localPosition = PartnerSelectPrefab.transform.localPosition.WithX(xPos);
                xPos += PartnerOffset;
                partnerId++;
            }

            // The chosen card is disabled and its details fill the selected-partner panel. The
            // panel is hidden when every partner is on cooldown.
            if (_selectedPartner != -1)
            {
                _partnerSelections[_selectedPartner].SetEnabled(false);
                PartnerSelected.Init(_partners[_selectedPartner].GetBakedPortrait(), _partners[_selectedPartner].GetWebPortrait(), _partners[_selectedPartner].GetShortName(), _partners[_selectedPartner].GetStoredHints());
            }
            PartnerSelected.gameObject.SetActive(_selectedPartner != -1);

            // One slot per partner plus one, minus the padding. With PartnerOffset 2 and 5
            // partners the length is 2 * 6 - 3.8 = 8.2.
            ScrollableArea.ContentLength = (PartnerOffset * (_partners.Count + 1)) + _contentLengthPadding;

            PartnerSelectPrefab.gameObject.SetActive(false);
            FacebookButtonPrefab.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only a successful login sends the signup event. After the friends list loads, the whole
        /// row is rebuilt so the friends appear as partners.
        /// </summary>
        private void OnFacebookLogin(bool success)
        {
            if (success)
            {
                var user = MainController.Instance.User;
                if (user != null)
                {
                    user.SendFBSignupEvent("scene_partner_gift");
                }
                FacebookManager.Instance.GetFriendsList(() =>
                {
                    SetupPartners();
                });
            }
        }

        /// <summary>
        /// Makes the clicked partner the chosen one. It updates the panel, re-enables every other
        /// card, restores every name and labels the clicked card as selected. It then re-applies
        /// the hint-potion rule for the new partner.
        /// </summary>
        private void HandlePartnerClick(int index)
        {
            _selectedPartner = index;
            PartnerSelected.gameObject.SetActive(true);

            PartnerSelected.Init(_partners[index].GetBakedPortrait(), _partners[index].GetWebPortrait(), _partners[index].GetShortName(), _partners[index].GetStoredHints()); ;

            int count = 0;
            foreach (var item in _partnerSelections)
            {
                item.SetEnabled(item.Index != index);
                // count runs in step with the card index, so it also indexes _partners.
                if (count != _selectedPartner)
                {
                    item.ChangeNameText(_partners[count].GetShortName());
                }
                else
                {
                    item.ChangeNameText(Localiser.Localise("button_selected"));
                }
                count++;
            }

            for (int i = 0; i < _potions.Length; i++)
            {
                if (_potions[i].PotionDef.TypeSettings.Type == Potion.Types.MaxOutHints)
                {
                    // With 5 or more hints, a selected hint potion is toggled off, and the potion
                    // is greyed out if it is known. Otherwise the potion is shown as available
                    // again.
                    if (_partners[index].GetStoredHints() >= 5)
                    {
                        if (_potions[i].IsSelected)
                        {
                            _potions[i].ToggleActive();
                        }
                        if (_knownPotions.ContainsKey(_potions[i].PotionDef))
                        {
                            _potions[i].ShowAsUnavailable("case_hub_hos_setup_hint_potion_unavailable");
                        }
                    }
                    else
                    {
                        _potions[i].ShowAsAvailable();
                    }
                }
            }
        }

        /// <summary>
        /// The sound plays only when a potion becomes selected, not when it is deselected.
        /// </summary>
        private void HandlePotionToggled(HiddenObjectSceneSetupPotion potion)
        {
            if (potion != null && potion.IsSelected)
            {
                AudioLib.Instance.PlayOneShotSFX(_potionSelectedSound);
            }
        }
        #endregion
    }
}
