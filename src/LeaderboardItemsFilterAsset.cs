/*
 * Reports whether the current choice is the inspector-set any-percent entry.
 */
using UnityEngine;
using TelmeTra;

public class LeaderboardItemsFilterAsset : LeaderboardFilterAsset {
    public int anyPercentIndex;

    public bool isAnyPercent {
        get {
            return (index == anyPercentIndex);
        }
    }
}
