/*
 * Maps the selector position to a leaderboard filter: 0 is Self, 1 is Friends, 2 is Global. Any
 * other position reads as Global.
 */
using UnityEngine;
using TelmeTra;
using UnityEngine.UI;

public class LeaderboardRankFilterAsset : LeaderboardFilterAsset {
    public ELeaderboardFilter filter {
        get {
            if (index == 0) return ELeaderboardFilter.Self;
            if (index == 1) return ELeaderboardFilter.Friends;
            if (index == 2) return ELeaderboardFilter.Global;

            return ELeaderboardFilter.Global;
        }
        private set {
            switch (value) {
                case ELeaderboardFilter.Self:
                    index = 0;
                    break;
                case ELeaderboardFilter.Friends:
                    index = 1;
                    break;
                case ELeaderboardFilter.Global:
                    index = 2;
                    break;
            }
        }
    }

    /// <summary>
    /// Sets the position and also makes it the committed baseline, so ApplyChanges stays false
    /// until the player moves the selector.
    /// </summary>
    public void SetFilterTo(ELeaderboardFilter filter) {
        this.filter = filter;

        originalIndex = index;
        RefreshText();
    }
}
