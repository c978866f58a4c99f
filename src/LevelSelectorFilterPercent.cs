/*
 * Two-option selector where selection 0 means any-percent and 1 means not, with confirm input
 * disabled.
 */
using UnityEngine;

public class LevelSelectorFilterPercent : MenuListSelector
{
    protected override void Awake()
    {
        base.Awake();
        listenToOkInput = false;
    }

    public bool isAnyPercent
    {
        get { return currentSelection == 0; }
    }

    public void SetValue(bool val)
    {
        currentSelection = val ? 0 : 1;
        RefreshCurrentSelection();
    }
}
