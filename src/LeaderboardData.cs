/*
 * Describes one leaderboard entry as serialized in the leaderboards asset, with each field exposed
 * through a read-only accessor.
 */
using System;
using UnityEngine;

[Serializable]
public class LeaderboardData
{
    [SerializeField]
    private ELevel associatedLevel;
    [SerializeField]
    private ELeaderboardType type;

    [SerializeField]
    private ELeaderboardId leaderboard;
    [SerializeField]
    private EDifficulty difficulty;
    [SerializeField]
    private bool isAnyPercentage;


    /// <summary>
    /// Derives difficulty and percentage category from the id's name: FullRun_HM_Complete gives
    /// Hard and not any-percent, while FullRun gives Normal and any-percent. Level and type start
    /// at NONE and Min.
    /// </summary>
    public LeaderboardData(ELeaderboardId lb)
    {
        associatedLevel = ELevel.NONE;
        type = ELeaderboardType.Min;
        
        leaderboard = lb;
        if (lb.ToString().Contains("_HM"))
        {
            difficulty = EDifficulty.Hard;
        }
        else
        {
            difficulty = EDifficulty.Normal;
        }
        isAnyPercentage = !lb.ToString().Contains("_Complete");
    }

    public ELevel AssociatedLevel()
    {
        return associatedLevel;
    }
    public ELeaderboardType LeaderboardType()
    {
        return type;
    }
    public ELeaderboardId LeaderboardId()
    {
        return leaderboard;
    }
    public EDifficulty Difficulty()
    {
        return difficulty;
    }
    public bool IsAnyPercentage()
    {
        return isAnyPercentage;
    }
}
