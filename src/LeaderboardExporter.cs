/*
 * Exports every speedrun leaderboard by fetching each board's score list in turn. ExportAll builds
 * the board list, resets the index and starts a chain of callbacks. ExportNext waits on a reused
 * timer, OnDelayFinished asks LeaderboardCacher for the current board's scores, and
 * OnReceiveFromServer advances the index and calls ExportNext again until the list runs out. No
 * two fetches overlap, because the next one starts only from the previous board's response. A
 * response that is not Success stops the chain at that board.
 */
using System.Collections.Generic;
using TelmeTra;
using UnityEngine;

using System;
using Con = UnityEngine.Debug;

public class LeaderboardExporter
{
    /// <summary>
    /// Created on first use by Instance; the private constructor leaves that getter as the only way
    /// to obtain an exporter.
    /// </summary>
    private static LeaderboardExporter instance;

    /// <summary>
    /// Pause before each board's fetch, so the boards are asked for one after the other.
    /// </summary>
    private const float DELAY_BETWEEN_BOARDS = 1f;

    private TimerWrapper delayer;
    /// <summary>
    /// Handle returned by the latest GetScores call; it is replaced for each board.
    /// </summary>
    private LeaderboardCacher.Op listExpandOp;

    private List<LeaderboardData> lbdList;
    /// <summary>
    /// Position in lbdList of the board being fetched; it moves forward only after a successful
    /// response.
    /// </summary>
    private int curLbdIndex;

    private LeaderboardExporter()
    {
    }

    public static LeaderboardExporter Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new LeaderboardExporter();
            }

            return instance;
        }
    }

    public void ExportAll()
    {
        GenerateLbdList();
        curLbdIndex = 0;
        ExportNext();
    }

    private void GenerateLbdList()
    {
        Con.Log("##### Generating lbd list #####");
        lbdList = new List<LeaderboardData>();
        // Each ELevel value that qualifies adds four entries, Normal and Hard each with
        // isAnyPercent true and false, so three qualifying levels give twelve boards.
        foreach (ELevel level in Enum.GetValues(typeof(ELevel)))
        {
            AddToList(lbdList, level, EDifficulty.Normal, true);
            AddToList(lbdList, level, EDifficulty.Normal, false);
            AddToList(lbdList, level, EDifficulty.Hard, true);
            AddToList(lbdList, level, EDifficulty.Hard, false);
        }
    }

    private void AddToList(List<LeaderboardData> lbdList, ELevel level, EDifficulty difficulty, bool isAnyPercent)
    {
        var config = ELevelsMap.GetData(level);
        // Because && binds tighter than ||, a level qualifies either as a full speed run that
        // CanSpeedRun, or as CanSpeedRunAsStandalone alone; a null config is skipped.
        if (config != null && (config.IsFullSpeedRun() && config.CanSpeedRun() || config.CanSpeedRunAsStandalone()))
        {
            var lbd = ELeaderboardsMap.GetData(level, difficulty, isAnyPercent);
            lbdList.Add(lbd);
            Con.Log("Adding level '" + level + "' diff: '" + difficulty + "' isAnyPercent: '" + isAnyPercent + "'");
        }
        else
        {
            Con.Log("Skipping level '" + level + "' diff: '" + difficulty + "' isAnyPercent: '" + isAnyPercent + "'");
        }
    }

    private void ExportNext()
    {
        // An empty list ends here on the first call, so no timer is ever started.
        if (curLbdIndex >= lbdList.Count)
        {
            Con.Log("##### Exporting done #####");
            return;
        }

        if (delayer == null)
        {
            delayer = new TimerWrapper();
        }
        // Every board, the first included, waits DELAY_BETWEEN_BOARDS seconds before its fetch.
        delayer.StartAutoTimer(DELAY_BETWEEN_BOARDS, OnDelayFinished);
    }

    private void OnDelayFinished()
    {
        LeaderboardData curLbd = lbdList[curLbdIndex];
        // The result comes back through OnReceiveFromServer, which keeps the chain going.
        listExpandOp = LeaderboardCacher.GetScores(curLbd.LeaderboardId(),
            0,
            0,
            Int32.MaxValue,
            OnReceiveFromServer);
    }

    private void OnReceiveFromServer(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        Con.Log("Exporting has ended with result: " + result);
        // On failure the index is not advanced and nothing is rescheduled, so the export stops; a
        // new ExportAll rebuilds the list and starts again from index zero.
        if (result != LeaderboardManager.EResult.Success)
        {
            return;
        }
        curLbdIndex++;
        ExportNext();
    }
}
