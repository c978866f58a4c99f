/*
 * Base for leaderboard list slots: each slot links to its neighbours through prevSlot and
 * nextSlot, and subclasses define selection and the season/difficulty look.
 */
using UnityEngine;

public abstract class LeaderboardAbstractSlot : MonoBehaviour {
    protected RectTransform rectT;

    [HideInInspector]
    public LeaderboardAbstractSlot prevSlot;
    [HideInInspector]
    public LeaderboardAbstractSlot nextSlot;

    /// <summary>
    /// The RectTransform is fetched on first access and cached in rectT.
    /// </summary>
    public RectTransform rectTransform {
        get {
            if (rectT == null) {
                rectT = GetComponent<RectTransform>();
            }
            return rectT;
        }
    }

    public abstract void SetSelected();
    public abstract void SetDeselected();

    public abstract void SetDifficultyAssets(EDifficulty difficulty, int season);
}
