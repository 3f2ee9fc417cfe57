/*
 * Opens and closes a store screen that is loaded from a prefab on first use and reused afterwards.
 * Open caches the user-stats panel position, moves the panel to one unit below the store's depth,
 * shows the requested section and routes the Android back button to Close. Close restores that
 * position, hides the store panel, runs and clears the close callbacks, and restores an earlier
 * back-button action when one was given. Close reads state that only Open sets, so Open must have
 * run first.
 */
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using System;
using UnityEngine;

namespace Unicorn.Store
{
    public class StoreManager : MonoBehaviour
    {
        public enum Sections
        {
            Gems,
            Energy,
            Potions,
            Offers
        }

        private const float DEFAULT_DEPTH = -10f;

        private StoreUI _storeUI;

        private Transform _userStatsTransform;

        private Vector3 _cachedUserStatsPosition;

        private Action _onClose;

        private Action _onBackButtonActionToRevertTo;

        public IAPController IAPController { get; private set; }

        private void Awake()
        {
        }

        public void Init()
        {
            IAPController = new IAPController();
        }

        public bool IsOpen()
        {
            // Returns false before the first Open, because the panel is only created there.
            return _storeUI != null && _storeUI.gameObject.activeSelf;
        }

        public void Open(Sections section = Sections.Gems, Action onClose = null, float depth = DEFAULT_DEPTH, Action onEnergyPurchaseClicked = null, Action onEnergyPurchaseConfirmed = null, Action onBackButtonActionToRevertTo = null, bool isTutorial = false)
        {
            // This replaces any handlers added through RegisterForOnClose before the call;
            // handlers registered afterwards are combined with this one.
            _onClose = onClose;
            _userStatsTransform = MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().transform;
            // The position is cached only on the first Open, when no panel exists yet. Later opens
            // therefore restore the stats to that first position, not to wherever they were at the
            // time.
            if (_storeUI == null)
            {
                _cachedUserStatsPosition = _userStatsTransform.position;
            }
            // With the default depth of -10, the stats sit at z -11, one unit below the depth used
            // for the store panel.
            _userStatsTransform.position = _userStatsTransform.position.WithZ(depth - 1f);
            if (_storeUI == null)
            {
                // Only the first Open uses depth to place the panel; later calls move just the
                // stats.
                Instantiate(depth);
            }
            _storeUI.GoToSection(section);
            if (isTutorial)
            {
                _storeUI.RegisterEnergyCallbacks(onEnergyPurchaseClicked, onEnergyPurchaseConfirmed);
            }
            _onBackButtonActionToRevertTo = onBackButtonActionToRevertTo;
            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(Close);
        }

        public void Close()
        {
            SkillTreeUI skillTreeUI = FindObjectOfType<SkillTreeUI>();
            // The settings icon fades back in only in the case-select scene and only when no skill
            // tree is showing.
            if (SceneManager.DetermineCurrentScene() == SceneManager.SceneName.CaseSelect && (skillTreeUI == null || !skillTreeUI.gameObject.activeSelf) && MonoBehaviourSingleton<MainController>.Instance != null)
            {
                MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().FadeSettingsIcon(true);
            }
            _userStatsTransform.position = _cachedUserStatsPosition;
            _storeUI.ClosePanel();
            if (_onClose != null)
            {
                _onClose();
            }
            // Clearing the callback here means close handlers run once per Open.
            _onClose = null;
            // When no revert action was given, the back button keeps pointing at Close.
            if (_onBackButtonActionToRevertTo != null)
            {
                MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(_onBackButtonActionToRevertTo);
            }
        }

        private void Instantiate(float depth = DEFAULT_DEPTH)
        {
            GameObject original = Resources.Load("UI/Store/UI_Store_1920x1080") as GameObject;
            GameObject storeObj = UnityEngine.Object.Instantiate(original);
            storeObj.name = "StoreUI";
            _storeUI = storeObj.GetComponent<StoreUI>();
            _storeUI.PlaceAtDepth(depth);
        }

        public void RegisterForOnClose(Action action)
        {
            // Delegate.Combine accepts a null current value, so the first registration simply
            // becomes the handler.
            _onClose = (Action)Delegate.Combine(_onClose, action);
        }

        public void UnregisterForOnClose(Action action)
        {
            // Removing a handler that is not registered leaves the chain unchanged; removing the
            // last one leaves it null.
            _onClose = (Action)Delegate.Remove(_onClose, action);
        }

        public void DisableSwiping(bool disabled)
        {
            Pagination.SwipingDisabled = disabled;
        }

        public void ShowItemPurchasedPopup(string itemName, Action onClose)
        {
            // ShowPrompt is given the generic popup prefab path and a callback that receives the
            // prompt. That callback hides the spinner, shows the prompt and fills in the
            // confirmation text with the item name.
            MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate (PopupUI prompt)
            {
                MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
                MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt);
                prompt.Init(Localiser.Localise("purchase_confirmation_title"), Localiser.Localise("purchase_confirmation_message", itemName), Localiser.Localise("button_ok"));
                // The same action serves the OK button and the Android back button, so either one
                // hides the prompt and then calls onClose.
                Action onConfirm = delegate
                {
                    MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt();
                    onClose();
                };
                prompt.OnConfirm += onConfirm;
                MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(onConfirm);
            }, "UI/GenericPopup/UI_1920x1080");
        }
    }
}
