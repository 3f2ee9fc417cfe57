/*
 * Lays out the case hub's scene selection grid. Init stores the callbacks and sets the title. It
 * clones the template panel into regular tiles in the first two columns and bonus tiles in the
 * third, then hides the template and adds row backgrounds. A tile click builds popup parameters
 * for the scene-popup handler, and pressing play in that popup sends the entry to the regular or
 * bonus selection handler. While the screen is enabled, the star counter follows the user's
 * star-total change event.
 */
using System;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;
using Localisation;
using TMPro;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    /// <summary>
    ///     Displays a view for the player to select a hidden object from
    /// </summary>
    public class HiddenObjectSelectionUI : MonoBehaviour
    {
        /// <summary>
        /// The grid is 3 by 3. The last column holds one bonus tile per row, which leaves six
        /// regular slots.
        /// </summary>
        private const int kColumnCount = 3;
        private const int kRowCount = 3;
        private const int kPanelCount = kColumnCount * kRowCount;
        private const int kBonusScenePanelCount = kRowCount;
        private const int kScenePanelCount = kPanelCount - kBonusScenePanelCount;

        [SerializeField]
        private TextMeshPro Title;

        [SerializeField]
        private TextMeshPro TotalSealsAvailableValue;

        [SerializeField]
        private HiddenObjectSelectionPanelUI ScenePanel;

        [SerializeField]
        private GameObject RowBackground;

        [SerializeField]
        private Vector2 PanelOffset;

        [SerializeField]
        private float BonusPanelOffset;

        [SerializeField]
        private CommonHeader CommonHeader;

        private Action<HiddenObjectSceneDefinition> _handleSceneSelected;
        private Action<HiddenObjectSceneBonusDefinition> _handleBonusSceneSelected;
        private Action<HiddenObjectScenePopup.Params> _handleScenePopup;
        private Action _hideCurrentPopup;
        private Action _handleFacebookLogin;

        private tk2dSpriteCollectionData _thumbnailSprites;

        private HiddenObjectSelectionPanelUI[] _scenePanels;
        private HiddenObjectSelectionPanelUI[] _bonusPanels;
        private GameObject[] _bonusPanelDecorations;

        private HiddenObjectSceneEntry[] _sceneEntries;
        private HiddenObjectSceneEntry[] _bonusSceneEntries;

        private AudioClip _newSceneSound;
        /// <summary>
        /// Looked up from the case manager on each access rather than cached.
        /// </summary>
        private string CurrentCaseId
        {
            get { return MainController.Instance.CaseManager.GetCurrentCase().Id; }
        }

        private void OnEnable()
        {
            // Subscribed while enabled and removed in OnDisable, so a disabled screen stops
            // updating the counter.
            MainController.Instance.User.OnStarTotalChange += UpdateStarsAvailable;
            UpdateStarsAvailable(CurrentCaseId, MainController.Instance.User.GetStarsForCase(CurrentCaseId));
        }

        private void OnDisable()
        {
            // Skipped when no MainController instance exists, so disabling does not need one.
            if (MainController.InstanceExists)
            {
                MainController.Instance.User.OnStarTotalChange -= UpdateStarsAvailable;
            }
        }

        /// <summary>
        ///     Sets a callback to be called when a scene panel is selected
        /// </summary>
        public void Init(HiddenObjectSceneEntry[] sceneEntries, HiddenObjectSceneEntry[] bonusEntries, Action<HiddenObjectSceneDefinition> handleSceneSelected, Action<HiddenObjectSceneBonusDefinition> bonusSceneSelected, 
            Action<HiddenObjectScenePopup.Params> handleScenePopup, Action handleHideCurrentPopup, Action handleFacebookLogin, tk2dSpriteCollectionData thumbnailSpriteCollection, int caseNumber, int starCount)
        {
            _sceneEntries = sceneEntries;
            _bonusSceneEntries = bonusEntries;
            _handleSceneSelected = handleSceneSelected;
            _handleBonusSceneSelected = bonusSceneSelected;
            _handleScenePopup = handleScenePopup;
            _hideCurrentPopup = handleHideCurrentPopup;
            _handleFacebookLogin = handleFacebookLogin;
            _thumbnailSprites = thumbnailSpriteCollection;

            Case caseInfo = MainController.Instance.CaseManager.GetCurrentCase();

            Localiser.ReassignMeshMaterial(Title);
            Title.text = caseInfo.DisplayName;

            // Panels are cloned from ScenePanel while it is still active, so the clones start
            // active; only afterwards is the template hidden.
            CreateScenePanels(caseInfo.Id, sceneEntries);
            CreateBonusPanels(caseInfo.Id, bonusEntries);

            ScenePanel.gameObject.SetActive(false);

            CreateBonusDecorations();
            UpdateStarsAvailable(caseInfo.Id, MainController.Instance.User.GetStarsForCase(caseInfo.Id));

            CommonHeader.InitCaseNumber(caseNumber, CommonHeader.CaseNumFormat.HashPadded);
            CommonHeader.InitStarCount(starCount);
        }

        public HiddenObjectSceneEntry[] GetSceneEntries()
        {
            return _sceneEntries;
        }

        public HiddenObjectSceneEntry[] GetBonusSceneEntries()
        {
            return _bonusSceneEntries;
        }

        private void LoadNewSceneSoundIfNeeded()
        {
            if (_newSceneSound == null)
            {
                // Loaded once and shared by every panel. If the resource cannot be loaded as an
                // AudioClip the field stays null, and panels then play no unlock sound.
                _newSceneSound = Resources.Load("sfx_hp_new_scene_unlocked") as AudioClip;
            }
        }

        private void CreateScenePanels(string caseId, HiddenObjectSceneEntry[] sceneEntries)
        {
            // One placeholder with no definition fills every slot past the end of sceneEntries,
            // and panels render it as locked.
            var lockedEntry = new HiddenObjectSceneEntry(null, HiddenObjectSceneEntry.Flag.Locked, 0, -1, null);
            const int kCaseScenePanelCount = kColumnCount*2;
            // Case hippogriff_01 gets 2 regular slots; every other case gets 6, which is two
            // columns of three rows.
            int panelCount = caseId == "hippogriff_01" ? 2 : kCaseScenePanelCount;

            _scenePanels = new HiddenObjectSelectionPanelUI[panelCount];

            LoadNewSceneSoundIfNeeded();

            for (int index = 0; index < panelCount; index++)
            {
                HiddenObjectSceneEntry entry = index >= sceneEntries.Length ? lockedEntry : sceneEntries[index];
                Vector3 position = GetScenePosition(index);
                _scenePanels[index] = CreatePanel(position, entry, _thumbnailSprites, _newSceneSound);
            }
        }

        private void CreateBonusPanels(string caseId, HiddenObjectSceneEntry[] bonusSceneEntries)
        {
            const int kCaseScenePanelCount = kColumnCount;
            // Case hippogriff_01 gets 1 bonus slot and other cases get 3. bonusSceneEntries must
            // hold at least that many entries, because it is indexed with no padding.
            int panelCount = caseId == "hippogriff_01" ? 1 : kCaseScenePanelCount;

            _bonusPanels = new HiddenObjectSelectionPanelUI[panelCount];

            LoadNewSceneSoundIfNeeded();

            for (int index = 0; index < panelCount; index++)
            {
                HiddenObjectSceneEntry entry = bonusSceneEntries[index];
                Vector3 position = GetBonusScenePostion(index);
                // Bonus tiles are shifted right by BonusPanelOffset beyond their grid column.
                position = position.WithX(position.x + BonusPanelOffset);

                _bonusPanels[index] = CreatePanel(position, entry, _thumbnailSprites, _newSceneSound);
            }
        }

        private Vector3 GetScenePosition(int index)
        {
            const int columnCount = kColumnCount - 1;
            // Regular tiles fill two columns row by row: index 3 is column 1, row 1, and index 4
            // is column 0, row 2.
            int x = index % columnCount;
            int y = index / columnCount;
            return GetPanelPosition(x, y);
        }

        private Vector3 GetBonusScenePostion(int index)
        {
            // The bonus tile index becomes the row in column 2.
            return GetPanelPosition(kColumnCount-1, index);
        }

        private Vector3 GetPanelPosition(int x, int y)
        {
            // Positions are offsets from the template panel's own position, so the template marks
            // grid cell (0, 0).
            Vector3 position = ScenePanel.transform.position;
            position.x += PanelOffset.x * x;
            position.y += PanelOffset.y * y;
            return position;
        }

        private HiddenObjectSelectionPanelUI CreatePanel(Vector3 position, HiddenObjectSceneEntry entry, tk2dSpriteCollectionData spriteCollection, AudioClip newSceneSound)
        {
            // Instantiate runs the clone's OnEnable before Init, so an unlock animation or sound
            // that Init prepares waits until the panel is enabled again.
            HiddenObjectSelectionPanelUI panel = Instantiate(ScenePanel);
            panel.transform.position = position;
            panel.Init(entry, OnSceneSelected, spriteCollection, newSceneSound);
            panel.transform.SetParent(ScenePanel.transform.parent);
            return panel;
        }

        private void OnSceneSelected(HiddenObjectSceneEntry entry)
        {
            // OnPlay is routed back through OnScenePlayed, while back and login go straight to the
            // caller's handlers.
            var popupParams = new HiddenObjectScenePopup.Params
            {
                Entry = entry,
                ThumbnailSprites = _thumbnailSprites,
                OnPlay = OnScenePlayed,
                OnBack = _hideCurrentPopup,
                OnLogin = _handleFacebookLogin,
            };
            _handleScenePopup(popupParams);
        }

        private void OnScenePlayed(HiddenObjectSceneEntry entry)
        {
            // Both handlers are reached only when the regular-scene handler was supplied; the
            // IsBonus flag then picks which handler receives the definition.
            if (_handleSceneSelected != null)
            {
                if (entry.IsSet(HiddenObjectSceneEntry.Flag.IsBonus))
                {
                    _handleBonusSceneSelected(entry.BonusScene.BonusSceneDefinition);
                }
                else
                {
                    _handleSceneSelected(entry.Definition);
                }
            }
        }

        private void CreateBonusDecorations()
        {
            // The original row background covers the first row. Clones are added for rows 1 and 2,
            // each one PanelOffset.y further along.
            Vector3 position = RowBackground.transform.position;

            for (int rowIndex = 1; rowIndex < kRowCount; rowIndex++)
            {
                position.y += PanelOffset.y;
                CreateBonusDecoration(position);
            }
        }

        private GameObject CreateBonusDecoration(Vector3 position)
        {
            GameObject decoration = Instantiate(RowBackground);
            decoration.transform.position = position;
            decoration.transform.SetParent(RowBackground.transform.parent);
            return decoration;
        }

        private void UpdateStarsAvailable(string caseId, int currentSealsAvailable)
        {
            TotalSealsAvailableValue.text = currentSealsAvailable.ToString();
        }
    }
}
