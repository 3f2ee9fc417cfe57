/*
 * Builds one scene tile on the case hub from a scene entry's flags. Init picks the regular or
 * bonus definition and sets a normal or locked thumbnail. It then either wires up clicks, stars,
 * markers and rank, or shows the locked overlay with the stars still needed. A freshly unlocked
 * tile gets an unlock animation that stays hidden until OnEnable activates it, and clicks stay off
 * until OnAnimationDone. If the tile is disabled while that animation is still up, OnDisable
 * removes it, restores the thumbnail and input, and decides again which marker to show. Update
 * pulses the marker parent while a marker is visible.
 */
namespace Unicorn.Scenes.CaseHub
{
    using Rennelor;
    using Localisation;
    using CMS;
    using System;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// ScenePanel : Displays the Thumbnail for a scene and interactable information for a scene
    /// </summary>
    public class HiddenObjectSelectionPanelUI : MonoBehaviour
    {
    
        [SerializeField]
        private tk2dBaseSprite Thumbnail;
        [SerializeField]
        private SceneProgressIndicator Stars;
        [SerializeField]
        private tk2dUIItem HitArea;
        [SerializeField]
        private tk2dUITweenItem HitTween;

        [SerializeField, Header("Indicators")]
        private Transform IndicatorParent;
        [SerializeField]
        private GameObject NewIndicator;
        [SerializeField]
        private GameObject NewEvidenceIndicator;

        [SerializeField, Header("Locked Attributes")]
        private GameObject LockedScene;
        [SerializeField]
        private GameObject LockedBonusScene;
        [SerializeField]
        private TextMeshPro LockedBonusValue;
        [SerializeField]
        private TextMeshPro LockedBonusText;
        [SerializeField]
        private float LockedPanelTransparency;

        [Header("Bonus Scene Icons"), SerializeField] 
        private tk2dSprite MirrorMode;
        [SerializeField] 
        private tk2dSprite TimedMode;
        [SerializeField] 
        private tk2dSprite DifferenceMode;

        [SerializeField, Header("Misc")]
        private GameObject RankAndShadowContainer;
        [SerializeField]
        private HiddenObjectScenePanelAnimation PanelAnimationRegular;
        [SerializeField]
        private HiddenObjectScenePanelAnimation PanelAnimationBonus;
        [SerializeField]
        private tk2dBaseSprite SpriteStamp;
        [SerializeField]
        private TextMeshPro LeaderboardRank;

        /// <summary>
        /// Kept so that OnDisable can read the entry's flags again when an unlock animation is cut
        /// short.
        /// </summary>
        private HiddenObjectSceneEntry _sceneEntry;
        private AudioClip _newSceneSound;
        /// <summary>
        /// Set by Init for a recently unlocked tile, and cleared after OnEnable has played the
        /// sound once.
        /// </summary>
        private bool _playNewSceneSound;
        /// <summary>
        /// Unlock animation for this tile; null when none was created or after OnDisable has
        /// destroyed it.
        /// </summary>
        private HiddenObjectScenePanelAnimation _panelAnimation;

        private void Update()
        {
            if (NewIndicator.activeInHierarchy || NewEvidenceIndicator.activeInHierarchy)
            {
                const float period = 2.0f;
                const float min = 1.0f;
                const float max = 1.2f;

                // Time is folded into one 2-second cycle and mapped to a sine from 0 to 1, so the
                // scale swings between 1.0 and 1.2. At 0.5 s the angle is π/2 and the scale is
                // 1.2; at 1.5 s it is 3π/2 and the scale is 1.0.
                float angle = Time.timeSinceLevelLoad % period / period * Mathf.PI * 2;
                float strength = Mathf.Sin(angle) * 0.5f + 0.5f;
                float value = Mathf.Lerp(min, max, strength);
                IndicatorParent.transform.localScale = new Vector3(value, value, 1.0f);
            }
        }

        private void OnEnable()
        {
            // Init leaves the animation inactive, so it starts only once the tile is enabled.
            if (_panelAnimation != null)
            {
                _panelAnimation.gameObject.SetActive(true);
            }
            if (_playNewSceneSound && _newSceneSound != null)
            {
                AudioLib.Instance.PlayOneShotSFX(_newSceneSound);
                _playNewSceneSound = false;
            }
        }

        private void OnDisable()
        {
            // If activeSelf is still true, the unlock animation was running when the tile went
            // away. It is discarded and the tile is put back in its finished state.
            if (_panelAnimation != null && _panelAnimation.gameObject.activeSelf)
            {
                Destroy(_panelAnimation.gameObject);
                _panelAnimation = null;
                Thumbnail.gameObject.SetActive(true);

                // The hit area is still disabled only if the animation never called back, so input
                // is restored here.
                if (!HitArea.enabled)
                {
                    OnAnimationDone();
                }

                // Reevaluate if it is supposed to display the NEW indicator

                bool isEvidence = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.HasNewEvidence);
                bool isNew = !_sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.Played);
                // Here an entry counts as bonus when it has a BonusScene, as well as when its
                // IsBonus flag is set.
                bool isBonus = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.IsBonus) || _sceneEntry.BonusScene != null;

                // The evidence marker outranks NEW and never appears on bonus tiles. These are the
                // markers that Init held back while the animation played.
                if (isEvidence && !isBonus)
                {
                    NewEvidenceIndicator.SetActive(true);
                }
                else if (isNew)
                {
                    NewIndicator.SetActive(true);
                }
            }
        }

        /// <summary>
        /// A bonus-flagged entry must carry a BonusScene with a definition, because both the
        /// thumbnail choice and the locked star count read it. callback receives the entry when an
        /// unlocked tile is clicked; a locked tile registers no click handler.
        /// </summary>
        public void Init(HiddenObjectSceneEntry sceneEntry, Action<HiddenObjectSceneEntry> callback, tk2dSpriteCollectionData spriteCollection, AudioClip newSceneSound)
        {
            // All four overlays start hidden so that only the branches below decide what is shown.
            NewIndicator.gameObject.SetActive(false);
            NewEvidenceIndicator.gameObject.SetActive(false);
            LockedScene.gameObject.SetActive(false);
            LockedBonusScene.gameObject.SetActive(false);

            _sceneEntry = sceneEntry;
            _newSceneSound = newSceneSound;
            _playNewSceneSound = false;

            bool isBonus = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.IsBonus);
            bool isLocked = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.Locked);
            bool isRecentlyUnlocked = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.IsRecentlyUnlocked);

            if (isRecentlyUnlocked)
            {
                _sceneEntry.Unset(HiddenObjectSceneEntry.Flag.IsRecentlyUnlocked); // Reset flag so it only happens once
            }

            bool isEvidence = _sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.HasNewEvidence);
            bool isNew = !_sceneEntry.IsSet(HiddenObjectSceneEntry.Flag.Played);

            HiddenObjectSceneDefinition desc;

            if (isBonus)
            {
                desc = sceneEntry.BonusScene.BonusSceneDefinition.SceneDefinition;
            }
            else
            {
                desc = sceneEntry.Definition;
            }

            if (spriteCollection != null && desc != null)
            {
                // A locked tile uses the definition's locked thumbnail id instead of the normal
                // one.
                string thumbnailSpriteID = !isLocked ? desc.ThumbnailSpriteId : desc.ThumbnailLockedSpriteId;

                // A negative id means the name is not in the collection.
                if (spriteCollection.GetSpriteIdByName(thumbnailSpriteID) >= 0)
                {
                    // Loaded from Assetbundle
                    Thumbnail.SetSprite(spriteCollection, thumbnailSpriteID);

                    if (isLocked)
                    {
                        // Locked thumbnails use the collection's second material; with only one
                        // material the thumbnail keeps its current material.
                        if (spriteCollection.materials.Length > 1)
                        {
                            Thumbnail.GetComponent<MeshRenderer>().material = spriteCollection.materials[1];
                        }
                        else
                        {
                            Debug.LogWarning("Unable to find desaturated material for thumbnail sprite");
                        }
                    }
                    else
                    {
                        Thumbnail.color = Color.white;
                    }
                }
                else
                {
                    Debug.LogWarningFormat("Sprite '{0}' does not exist in collection '{1}'", thumbnailSpriteID,
                        spriteCollection.spriteCollectionName);

                    // A missing sprite hides the thumbnail, and the tile is then treated as
                    // locked.
                    Thumbnail.GetComponent<MeshRenderer>().enabled = false;
                    isLocked = true;
                }
            }

            // A placeholder entry with no definition, such as the one the selection screen uses to
            // fill empty slots, always ends up hidden and locked here.
            if (desc == null)
            {
                // Hide panel until the required thumbnails are downloaded and the descriptions can be loaded
                Thumbnail.GetComponent<MeshRenderer>().enabled = false;
                isLocked = true;
            }

            if (!isLocked)
            {
                // The matching animation prefab is cloned, kept inactive until OnEnable, and
                // placed in the thumbnail's spot under the same parent. The thumbnail and stamp
                // are hidden and clicks are off until OnAnimationDone. The animation is told
                // whether the evidence marker applies, which is never for bonus tiles.
                if (isRecentlyUnlocked)
                {
                    if (isBonus)
                    {
                        _panelAnimation = Instantiate(PanelAnimationBonus);
                    }
                    else
                    {
                        _panelAnimation = Instantiate(PanelAnimationRegular);
                    }
                    _panelAnimation.gameObject.SetActive(false);
                    _panelAnimation.Init(OnAnimationDone, Thumbnail, SpriteStamp, isEvidence && !isBonus);
                    _panelAnimation.transform.position = Thumbnail.transform.position;
                    _panelAnimation.transform.SetParent(Thumbnail.transform.parent);
                    SpriteStamp.gameObject.SetActive(false);
                    Thumbnail.gameObject.SetActive(false);

                    HitArea.enabled = false;
                    _playNewSceneSound = true;
                }
               
                if (isBonus)
                {
                    // Returns the same entry it is given; the call only toggles the mode icon.
                    sceneEntry = SetBonusSceneIcon(sceneEntry);
                }

                Stars.Init(sceneEntry.StarsEarned);

                // The lambda captures sceneEntry, so each click reports the entry this tile was
                // built for.
                HitArea.OnClick += () => callback(sceneEntry);

                // If continuing from a bonus scene, don't set isNew, the player is already in the flow
                if (isEvidence && !isRecentlyUnlocked && !isBonus)
                {
                    // Markers are held back for a freshly unlocked tile because the unlock
                    // animation is showing; OnDisable puts them back if the animation is cut
                    // short.
                    NewEvidenceIndicator.SetActive(true);
                }
                else if (isNew && !isRecentlyUnlocked)
                {
                    NewIndicator.SetActive(true);
                }

                if (LeaderboardRank != null)
                {
                    int rank = GetPlayerRank(sceneEntry, isBonus);
                    LeaderboardRank.text = rank.ToString();
                }
            }
            else
            {
                RankAndShadowContainer.SetActive(false);
                Stars.gameObject.SetActive(false);

                if (isBonus)
                {
                    LockedBonusScene.SetActive(true);
                    string caseId = MainController.Instance.CaseManager.GetCurrentCase().Id;
                    int currentStars = MainController.Instance.User.GetAllStarsEarnedForCase(caseId);
                    // Shows how many more case stars are needed. With 30 required and 27 earned
                    // the value is 3 with the plural text; with exactly one left the singular text
                    // is used.
                    var diff = sceneEntry.BonusScene.StarsToUnlock - currentStars;
                    LockedBonusValue.text = diff.ToString();
                    Localiser.LocaliseMesh(LockedBonusText,
                        diff == 1 ? "bonus_scene_unlock_one_more" : "bonus_scene_unlock_more");
                }
                else
                {
                    LockedScene.SetActive(true);
                }

                // Zeroing red tints the thumbnail, and the alpha is set to
                // LockedPanelTransparency; the hit tween is disabled as well.
                Color c = Thumbnail.color;
                c.r = 0;
                c.a = LockedPanelTransparency;
                Thumbnail.color = c;
                HitTween.enabled = false;
            }
        }

        /// <summary>
        /// Called by the unlock animation when it finishes, and by OnDisable when the animation was
        /// cut short.
        /// </summary>
        private void OnAnimationDone()
        {
            HitArea.enabled = true;
        }
        
        /// <summary>
        /// Sets the icon for the bonus scene
        /// </summary>
        /// <param name="sceneEntry">The Bonus Scene Entry</param>
        /// <returns>The entry that is associated with this panel</returns>
        private HiddenObjectSceneEntry SetBonusSceneIcon(HiddenObjectSceneEntry sceneEntry)
        {
            MirrorMode.gameObject.SetActive(false);
            TimedMode.gameObject.SetActive(false);
            DifferenceMode.gameObject.SetActive(false);
            
            // Only the icon that matches the bonus mode stays visible; an unknown mode logs an
            // error and leaves all three hidden.
            switch (sceneEntry.BonusScene.BonusSceneDefinition.BonusType)
            {
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.Mirror:
                    MirrorMode.gameObject.SetActive(true);
                    break;
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.Time:
                    TimedMode.gameObject.SetActive(true);
                    break;
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.SpotTheDifference:
                    DifferenceMode.gameObject.SetActive(true);
                    break;
                default:
                    Debug.LogError("No icon for bonus type " + sceneEntry.BonusScene.BonusSceneDefinition.BonusType);
                    break;
            }

            return sceneEntry;
        }

        /// <summary>
        /// Gets the player's rank for the leaderboard of the given scene
        /// </summary>
        /// <param name="sceneEntry">The scene entry that holds the leaderboard</param>
        private int GetPlayerRank(HiddenObjectSceneEntry sceneEntry, bool isBonus)
        {
            // Takes the player's high score for the bonus or regular definition, then asks for the
            // leaderboard sorted with that score included.
            int score = 0;
            int rank = 0;

            string caseId = MainController.Instance.CaseManager.GetCurrentCase().Id;

            string sceneId;

            if (isBonus)
            {
                score = MainController.Instance.User.GetHiddenObjectHighScore(caseId, sceneEntry.BonusScene.BonusSceneDefinition);
                sceneId = sceneEntry.BonusScene.BonusSceneDefinition.Id;
            }
            else
            {
                score = MainController.Instance.User.GetHiddenObjectHighScore(caseId, sceneEntry.Definition);
                sceneId = sceneEntry.Definition.Id;
            }          

            System.Collections.Generic.List<IPartner> partners;
            System.Collections.Generic.Dictionary<int, int> scoreMap;
            System.Collections.Generic.List<int> scoreRanking = MainController.Instance.User.GetSortedLeaderBoardRankings(score,
                sceneId, out partners, out scoreMap);

            for (int i = 0; i < scoreRanking.Count; i++)
            {
                // If scoreRanking contains a -1, that indicates the score of the player
                if (scoreRanking[i] == -1)
                {
                    // The rank is the 1-based position of the -1 marker, e.g. [1500, -1, 900]
                    // gives 2. If no marker is found the result stays 0.
                    rank = (i + 1);
                    break;
                }
            }

            return rank;
        }
    }
}
