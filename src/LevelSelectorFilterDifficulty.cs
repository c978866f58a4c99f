/*
 * Two-option selector that maps selection 0 to Normal and any other selection to Hard, with
 * confirm input disabled.
 */
using UnityEngine;

public class LevelSelectorFilterDifficulty : MenuListSelector
{
    protected override void Awake()
    {
        base.Awake();
        listenToOkInput = false;
    }

    public EDifficulty difficulty
    {
        get { return currentSelection == 0 ? EDifficulty.Normal : EDifficulty.Hard; }
    }

    public void SetValue(EDifficulty initialDifficulty)
    {
        // Other difficulty values leave the selection unchanged, but it is still refreshed.
        switch (initialDifficulty)
        {
            case EDifficulty.Normal:
                currentSelection = 0;
                break;
            case EDifficulty.Hard:
                currentSelection = 1;
                break;
        }

        RefreshCurrentSelection();
    }
}
