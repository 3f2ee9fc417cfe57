/*
 * Shows a leaderboard of pooled rows plus a separate player row, for three screen modes. Populate
 * (run from Awake) makes the player row and an empty pool. SetLeaderboards fills the pool from a
 * ranked index list. SwitchLeaderboard shows the rows and moves the player row and masks to the
 * current leaderboardType's layout. On the results screen, MovePlayerEntryInPositionCoroutine
 * animates the player row upward into a top-three slot while the rows it passes slide down and
 * swap rank icons.
 */
using System.Collections;
using System.Collections.Generic;
using CMS;
using Rennelor;
using Unicorn;
using Unicorn.Gateway.Api.Dto;

using UnityEngine;

using Identity = Unicorn.User.Identity;

internal class LeaderboardUI : MonoBehaviour
{
    public enum LeaderboardType
    {
        PreHOSNotLoggedIn = 0,
        PreHOSLoggedIn,
        PostHOS,

        Count
    };

    private static readonly int[] kNumLeaderBoardEntries =
    {
        4,  // Pre HOS LoggedOut
        5,  // Pre HOS LoggedIn
        3   // Post HOS
    };

    public LeaderboardType leaderboardType { get; set; }

    [SerializeField] private LeaderboardItem ItemPrefab;
    [SerializeField] private Transform[] Positions;
    [SerializeField] private Transform PlayerPositionNotLoggedIn;
    [SerializeField] private Transform PlayerPositionLoggedIn;
    [SerializeField] private Transform PlayerPositionResultsScreen;
    [SerializeField] private AlphaFader AlphaFader;
    [SerializeField] private tk2dBaseSprite LinebreakLoggedIn;
    [SerializeField] private tk2dBaseSprite LinebreakNotLoggedIn;
    [SerializeField] private tk2dUIScrollableArea ScrollableArea;
    [SerializeField] public GameObject TopMask;
    [SerializeField] private GameObject BottomMaskNotLoggedIn;
    [SerializeField] private GameObject BottomMaskLoggedIn;

    private List<LeaderboardItem> _items;
    private LeaderboardItem _itemPlayer;

    private void Awake()
    {
        Populate();
    }

    public void Populate()
    {
        // Each call makes a new list and another player row. CreateLeaderboardEntries and
        // SetLeaderboards need this list, so Populate must run first.
        _items = new List<LeaderboardItem>();

        _itemPlayer = Instantiate(ItemPrefab);
        _itemPlayer.gameObject.SetActive(false);

        _itemPlayer.transform.SetParent(Positions[0]);

        // Hides the template object; each clone is also deactivated in CreateLeaderboardEntries.
        ItemPrefab.gameObject.SetActive(false);

        if (AlphaFader != null)
        {
            AlphaFader.Add(gameObject);
        }
    }

    /// <summary>
    /// Grows the pool up to the requested count and never shrinks it, so rows from an earlier,
    /// larger board stay in the list.
    /// </summary>
    private void CreateLeaderboardEntries(int entries)
    {
        for (int i = _items.Count; i < entries; ++i)
        {
            _items.Add(Instantiate(ItemPrefab));
            _items[i].transform.SetParent(ScrollableArea.contentContainer.transform);

            // Rows are spaced evenly, extending the step between the first two anchors. Example:
            // anchors at y 0 and -1 put row 3 at y -3.
            _items[i].transform.position = Positions[0].position + (Positions[1].position - Positions[0].position) * i;

            _items[i].gameObject.SetActive(false);

            if (AlphaFader != null)
            {
                AlphaFader.Add(_items[i].gameObject);
            }
        }
        // Scroll length is the row step times the requested count. Example: a step of 1 with 6
        // entries gives 6, even if the pool holds more rows.
        ScrollableArea.ContentLength = Mathf.Abs(Positions[1].position.y - Positions[0].position.y) * entries;
    }

    /// <summary>
    /// Call after leaderboardType is set; only the three named modes change layout, and Count
    /// leaves it as it is.
    /// </summary>
    public void SwitchLeaderboard()
    {
        for (int i = 0; i < _items.Count; ++i)
        {
            bool val = true;

            if (_items[i] != null)
            {
                _items[i].gameObject.SetActive(val);
            }
        }

        _itemPlayer.gameObject.SetActive(true);

        switch (leaderboardType)
        {
            case LeaderboardType.PreHOSNotLoggedIn:
                _itemPlayer.transform.SetParent(PlayerPositionNotLoggedIn);

                BottomMaskLoggedIn.SetActive(false);
                BottomMaskNotLoggedIn.SetActive(true);

                LinebreakLoggedIn.gameObject.SetActive(false);
                LinebreakNotLoggedIn.gameObject.SetActive(true);

                // Visible height is the gap between the top mask and the active bottom mask.
                ScrollableArea.VisibleAreaLength = TopMask.transform.position.y - BottomMaskNotLoggedIn.transform.position.y;
                break;
            case LeaderboardType.PreHOSLoggedIn:
                _itemPlayer.transform.SetParent(PlayerPositionLoggedIn);

                BottomMaskLoggedIn.SetActive(true);
                BottomMaskNotLoggedIn.SetActive(false);

                LinebreakLoggedIn.gameObject.SetActive(true);
                LinebreakNotLoggedIn.gameObject.SetActive(false);

                ScrollableArea.VisibleAreaLength = TopMask.transform.position.y - BottomMaskLoggedIn.transform.position.y;
                break;
            // Results mode uses the logged-in bottom mask for its height but leaves the masks and
            // line breaks as they were.
            case LeaderboardType.PostHOS:
                _itemPlayer.transform.SetParent(PlayerPositionResultsScreen);
                ScrollableArea.VisibleAreaLength = TopMask.transform.position.y - BottomMaskLoggedIn.transform.position.y;
                break;
        }

        // Zeroed after reparenting, so the player row sits exactly on the new anchor.
        _itemPlayer.transform.localPosition = Vector3.zero;
    }


    public void SetLeaderboards(CMS.Case caseDef, HiddenObjectSceneDefinition sceneDef, HiddenObjectSceneEntry? entry, int userScore = -1)
    {
        int sceneHighScore = MainController.Instance.User.GetHiddenObjectHighScore(caseDef.Id, sceneDef);
        // The row shows the larger of the passed score and the stored high score. Example: with
        // the default -1 and a stored 800, the row shows 800.
        if (userScore < sceneHighScore)
        {
            userScore = sceneHighScore;
        }
        SetLeaderboards(caseDef, userScore, sceneDef.Id, entry);
    }

    public void SetLeaderboards(CMS.Case caseDef, HiddenObjectSceneBonusDefinition bonusSceneDef, HiddenObjectSceneEntry? entry, int userScore = -1)
    {
        int sceneHighScore = MainController.Instance.User.GetHiddenObjectHighScore(caseDef.Id, bonusSceneDef);
        if (userScore < sceneHighScore)
        {
            userScore = sceneHighScore;
        }
        SetLeaderboards(caseDef, userScore, bonusSceneDef.Id, entry);
    }

    public void SetLeaderboards(CMS.Case caseDef, int userScore, string sceneID, HiddenObjectSceneEntry? entry)
    {
        var outScores = new List<IPartner>();
        var outScoreData = new Dictionary<int, int>();
        // scoreKey holds rank-ordered indices into outScores and outScoreData, with -1 marking the
        // local player.
        var scoreKey = MainController.Instance.User.GetSortedLeaderBoardRankings(userScore, sceneID, out outScores, out outScoreData);

        CreateLeaderboardEntries(scoreKey.Count);

        string username = MainController.Instance.User.GetLeaderboardName();

        // A single-space name counts as unset and is replaced with a localised default.
        if (username == " ")
        {
            username = Localisation.Localiser.Localise("leaderboards_name_player_default");
        }

        string avatarFileName = "ministry_png";

        Identity identity = MainController.Instance.User.GetIdentity();

        if (identity.IdentityType == IdentityType.Witch)
        {
            avatarFileName = "witch_png";
        }

        if (MainController.Instance.User.GetIdentity().IdentityType == IdentityType.Wizard)
        {
            avatarFileName = "wizard_png";
        }

        // When a Facebook image exists, the file name is set to null, so Init receives the image
        // with no fallback file.
        if (MonoBehaviourSingleton<FacebookManager>.Instance.GetUserImage() != null)
        {
            avatarFileName = null;
        }

        int i = 0;
        foreach (int cIndex in scoreKey)
        {
            // The player's rank is the position of -1 in scoreKey. That rank goes to the separate
            // player row and also, below, to the pooled row at the same index.
            if (cIndex == -1)
            {
                _itemPlayer.Init(i + 1, username, userScore, avatarFileName, MonoBehaviourSingleton<FacebookManager>.Instance.GetUserImage(), MainController.Instance.User.GetActiveQuestTier(caseDef) - 1);
            }

            // Rows beyond the pool are skipped but still advance the rank counter.
            if (i >= _items.Count)
            {
                ++i;
                continue;
            }

            if (cIndex != -1)
            {
                _items[i].Init(outScores[cIndex], i + 1, outScoreData[cIndex], entry, outScores[cIndex].GetTierForCase(caseDef.Id));
            }
            else
            {
                _items[i].Init(i + 1, username, userScore, avatarFileName, MonoBehaviourSingleton<FacebookManager>.Instance.GetUserImage(), MainController.Instance.User.GetActiveQuestTier(caseDef) - 1);
            }

            ++i;
        }
    }

    public void MovePlayerEntryInPosition(int newPosition)
    {
        StartCoroutine(MovePlayerEntryInPositionCoroutine(newPosition));
    }

    public IEnumerator MovePlayerEntryInPositionCoroutine(int newPosition)
    {
        // Only targets 0 to 2 animate; any higher value yields one frame and ends.
        if (newPosition > 2)
        {
            yield return null;
        }

        else
        {
            var targetPositions = new List<float>();
            targetPositions.Add(Positions[0].localPosition.y);
            targetPositions.Add(Positions[1].localPosition.y);
            // Four target heights: the three anchors plus one more a step below the third.
            // Example: y 0, -1, -2 gives a step of 1 and targets 0, -1, -2, -3.
            targetPositions.Add(Positions[2].localPosition.y);

            var positionsDistance = targetPositions[0] - targetPositions[1];
            targetPositions.Add(targetPositions[2] - positionsDistance);

            var newPlayerPosition = Positions[newPosition].localPosition;
            var playerTargetPositionYCoordinates = newPlayerPosition.y;

            Vector3 playerStartingPosition = PlayerPositionResultsScreen.localPosition;

            yield return new WaitForSeconds(2f);
            LeanTween.value(PlayerPositionResultsScreen.gameObject, 1f, 1.2f, 0.4f).setOnUpdate((float val) =>
            {
                PlayerPositionResultsScreen.localScale = Vector3.one * val;
            });
            yield return new WaitForSeconds(0.4f);
            // Moves only the results anchor's y over 2 seconds, keeping its x and z.
            LeanTween.value(PlayerPositionResultsScreen.gameObject, playerStartingPosition.y, playerTargetPositionYCoordinates, 2f).setOnUpdate((float val) =>
            {
                PlayerPositionResultsScreen.localPosition = new Vector3(playerStartingPosition.x, val, playerStartingPosition.z);
            })
            .setEase(LeanTweenType.easeInOutCubic);

            // Runs while the player is still below the target, so a start at or above the target
            // skips the loop.
            while (PlayerPositionResultsScreen.localPosition.y < playerTargetPositionYCoordinates - .001f)
            {
                for (int i = 0; i < Positions.Length; i++)
                {
                    if (PlayerPositionResultsScreen.localPosition.y > Positions[i].localPosition.y - positionsDistance)
                    {
                        // Once the player comes within a step of a row, that row (if at or below
                        // newPosition) moves 9% of its remaining gap toward the next slot down
                        // each frame, an exponential slide.
                        if (Positions[i].localPosition.y > targetPositions[i + 1] && i >= newPosition)
                        {
                            Positions[i].localPosition -= Vector3.up * 0.09f * (Positions[i].localPosition.y - targetPositions[i + 1]);
                        }
                    }

                    // When a row falls under the player and its index is below the player's shown
                    // rank, the row's icon becomes i + 1 and the player's becomes i.
                    if (Positions[i].localPosition.y < PlayerPositionResultsScreen.localPosition.y && i < PlayerPositionResultsScreen.GetComponentInChildren<LeaderboardItem>().GetRankFromIcon())
                    {
                        Positions[i].GetComponentInChildren<LeaderboardItem>().SetRankIcon(i + 1);
                        PlayerPositionResultsScreen.GetComponentInChildren<LeaderboardItem>().SetRankIcon(i);
                    }
                }

                // The third row is hidden once it is within 0.1 of the extra slot below it.
                if (Positions[2].localPosition.y < targetPositions[3] + .1f)
                {
                    Positions[2].gameObject.SetActive(false);
                }
                yield return null;
            }

            yield return new WaitForSeconds(0.2f);
            // Snaps to the exact target, since the loop stops up to 0.001 short.
            PlayerPositionResultsScreen.localPosition = new Vector3(playerStartingPosition.x, playerTargetPositionYCoordinates, playerStartingPosition.z);
            LeanTween.value(PlayerPositionResultsScreen.gameObject, 1.2f, 1f, 0.4f).setOnUpdate((float val) =>
            {
                PlayerPositionResultsScreen.localScale = Vector3.one * val;
            });
            yield return null;
        }
    }
}
