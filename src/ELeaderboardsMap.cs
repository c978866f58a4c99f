/*
 * Holds the configured leaderboard entries as one asset and answers static lookups against it.
 * Every lookup goes through GetInstance, which loads or creates the asset at ASSET_PATH the first
 * time it is needed. OnEnable and OnDisable keep s_Instance pointing at a single live copy.
 * Lookups scan the list in order and return the first match, null, or an empty array.
 */
using System.Collections.Generic;
using UnityEngine;

using TelmeTra;
public class ELeaderboardsMap : ScriptableObject
{
    private const string ASSET_PATH = "Assets/Resources/Config/Leaderboards.asset";

    private static ELeaderboardsMap s_Instance = null;

    [SerializeField]
    private List<LeaderboardData> data = new List<LeaderboardData>();

    /// <summary>
    /// Hard maps to the _HM ids and every other difficulty to the plain ones, and isAnyPercent
    /// picks the id without or with _Complete; for example, Normal with false gives
    /// FullRun_Complete.
    /// </summary>
    public static LeaderboardData GetFullSpeedRunData(EDifficulty difficulty = EDifficulty.Hard, bool isAnyPercent = true)
    {
        ELeaderboardId eLeaderboardId;
        switch (difficulty)
        {
            case EDifficulty.Hard:
                eLeaderboardId = (isAnyPercent ? ELeaderboardId.FullRun_HM : ELeaderboardId.FullRun_HM_Complete);
                break;
            default:
                eLeaderboardId = (isAnyPercent ? ELeaderboardId.FullRun : ELeaderboardId.FullRun_Complete);
                break;
        }

        return GetData(eLeaderboardId);
    }

    /// <summary>
    /// Returns null when no instance is available or no entry has this id; with duplicate ids, the
    /// earliest entry in the list wins.
    /// </summary>
    public static LeaderboardData GetData(ELeaderboardId leaderboard)
    {
        ELeaderboardsMap instance = GetInstance();
        if (instance == null)
        {
            return null;
        }

        for (int i = 0; i < instance.data.Count; i++)
        {
            if (instance.data[i].LeaderboardId() == leaderboard)
            {
                return instance.data[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the level overload of GetData, this compares levels exactly, so Max and NONE are not
    /// merged; it returns an empty array rather than null when there is no instance.
    /// </summary>
    public static LeaderboardData[] GetDatas(ELevel level)
    {
        ELeaderboardsMap instance = GetInstance();
        if (instance == null)
        {
            return new LeaderboardData[0];
        }
        List<LeaderboardData> ret = new List<LeaderboardData>(instance.data.Count);
        for (int i = 0; i < instance.data.Count; i++)
        {
            if (instance.data[i].AssociatedLevel() == level)
            {
                ret.Add(instance.data[i]);
            }
        }

        return ret.ToArray();
    }
    /// <summary>
    /// Level, difficulty and percentage flag must all match, and the first such entry is returned.
    /// </summary>
    public static LeaderboardData GetData(ELevel level, EDifficulty difficulty = EDifficulty.Normal, bool isAnyPercent = true)
    {
        ELeaderboardsMap instance = GetInstance();
        if (instance != null)
        {
            for (int i = 0; i < instance.data.Count; i++)
            {
                if (IsSameLevel(instance.data[i].AssociatedLevel(), level) && instance.data[i].Difficulty() == difficulty && instance.data[i].IsAnyPercentage() == isAnyPercent)
                {
                    return instance.data[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only the pair Max and NONE is merged: (Max, NONE) returns true, while any other pair must be
    /// identical.
    /// </summary>
    private static bool IsSameLevel(ELevel levelA, ELevel levelB)
    {
        if (levelA == levelB)
        {
            return true;
        }

        // Make sure logically equal levels are counted as equal
        if (levelA == ELevel.Max)
        {
            levelA = ELevel.NONE;
        }

        if (levelB == ELevel.Max)
        {
            levelB = ELevel.NONE;
        }

        return levelA == levelB;
    }

    internal static ELeaderboardsMap GetInstance()
    {
        if (s_Instance == null)
        {
            // Only reached while no instance has registered itself; the loaded asset stays cached
            // until OnDisable clears it.
            s_Instance = AssetUtilities.LoadOrCreateAsset<ELeaderboardsMap>(ASSET_PATH, true);
        }

        return s_Instance;
    }

    private void OnEnable()
    {
        if (s_Instance == null)
        {
            s_Instance = this;
        }
        else if (s_Instance != this)
        {
            // A second enabled copy removes itself, so lookups keep using the one registered
            // first.
            Destroy(this);
        }
    }

    private void OnDisable()
    {
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
