/*
 * Shows the saved best speed-run time for one level or for the full run, the tier that time
 * reaches, and the times for the current and next tiers. All of this is filled in once the save
 * game has loaded. The rank text is reset to a dash, then replaced by the player's rank when an
 * asynchronous leaderboard lookup returns a valid entry. Only one lookup is kept: each new refresh
 * cancels the previous one, and destruction cancels the last. Every UI field except rank is
 * optional and checked for null before use; rank is checked before the lookup and again in the
 * callback.
 */
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the best speed run time, its tier and the leaderboard rank for a level or a full run
/// </summary>
public class SpeedRunBestTimeUI : MonoBehaviour
{
    /// <summary>
    /// Rank text kept when no leaderboard data exists or the lookup fails or returns no valid
    /// score.
    /// </summary>
    public const string NO_RANK_LABEL = "-";

    #region SpeedRun Time
    [Header("Speed Run Time")]
    public Image tierIcon;
    public Text rank;
    public Text time;
    public Text timeForCurrentTier;
    public Text timeForNextTier;
    public EDifficulty difficultyOnStart;
    /// <summary>
    /// Handle to the single outstanding leaderboard lookup, cancelled before a new one starts and
    /// in OnDestroy.
    /// </summary>
    private LeaderboardCacher.Op lbOp;
    #endregion

    #region Auto Activation
    [Header("Auto Activation")]
    public bool setOnStart = true;
    public ELevel levelOnStart = ELevel.A1L01;
    public bool isAnyPctOnStart = true;
    #endregion

    void Start()
    {
        // Uses the inspector values for level, difficulty and any-percent when refreshing
        // automatically.
        if (setOnStart)
        {
            RefreshBestTimeForLevel(levelOnStart, difficultyOnStart, isAnyPctOnStart);
        }
    }

    void OnDestroy()
    {
        lbOp.SafeCancel();
    }

    public void RefreshBestTimeForLevel(ELevel level, EDifficulty difficulty, bool isAnyPct)
    {
        // The whole refresh waits for the save to load. A missing speed-run config or level entry
        // returns early and leaves the fields untouched.
        Singletons.saveGame.WaitUntilLoaded(() => {
            var speedRunConfigData = SpeedRunConfig.GetData();

            if (speedRunConfigData == null)
            {
                return;
            }

            var levelConfigData = ELevelsMap.GetData(level);

            if (levelConfigData == null)
            {
                return;
            }

            // time
            float bestTime;

            // A full speed run reads the global run time and its full-run leaderboard. Any other
            // level reads per-level stats keyed by level.ToString() and that level's leaderboard.
            if (ELevelsMap.IsFullSpeedRun(level))
            {
                bestTime = Singletons.saveGame.GetBestGlobalRunTime(difficulty, isAnyPct);

                if(rank != null)
                {
                    rank.text = NO_RANK_LABEL;

                    var lbData = ELeaderboardsMap.GetFullSpeedRunData(difficulty, isAnyPct);

                    if (lbData != null)
                    {
                        // Cancels the earlier lookup, so its late result cannot overwrite the rank
                        // for this level.
                        lbOp.SafeCancel();
                        lbOp = LeaderboardCacher.GetSelfCachedScore(lbData.LeaderboardId(), ApplicationData.GetInstance().speedRunVersion, OnLeaderboardFetchResult);
                    }
                }
            }
            else
            {
                bestTime = Singletons.saveGame.stats.GetStatsForLevel(level.ToString(), difficulty).GetBestSpeedRunTime(isAnyPct);

                if (rank != null)
                {
                    rank.text = NO_RANK_LABEL;

                    var lbData = ELeaderboardsMap.GetData(level, difficulty, isAnyPct);

                    if (lbData != null)
                    {
                        lbOp.SafeCancel();
                        lbOp = LeaderboardCacher.GetSelfCachedScore(lbData.LeaderboardId(), ApplicationData.GetInstance().speedRunVersion, OnLeaderboardFetchResult);
                    }
                }
            }
            // end time
            float bestTimeForThisTier;
            float bestTimeForNextTier;
            // The tier is derived from bestTime, and the same call returns the time thresholds for
            // the current and next tiers.
            ESpeedRunCompletionTier tier = levelConfigData.GetSpeedRunPerformance(bestTime, out bestTimeForThisTier, out bestTimeForNextTier);

            if (tierIcon != null)
            {
                tierIcon.sprite = speedRunConfigData.GetTierIcon(tier);
            }

            if (time != null)
            {
                time.text = bestTime.FormatMs();
            }

            if (timeForCurrentTier != null)
            {
                timeForCurrentTier.text = bestTimeForThisTier.FormatMs();
            }

            if (timeForNextTier != null)
            {
                timeForNextTier.text = bestTimeForNextTier.FormatMs();
            }
        });
    }


    private void OnLeaderboardFetchResult(LeaderboardManager.EResult result, LeaderboardEntry entry)
    {
        if (rank == null)
        {
            return;
        }

        // Only Success or NoUpdateRequired with an entry holding a valid score updates the rank;
        // anything else leaves the dash set at refresh.
        if (
         (result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired) ||
         (entry == null || !entry.HasValidScore())
         )
        {
            return;
        }

        rank.text = entry.rank.ToString();
    }
}
