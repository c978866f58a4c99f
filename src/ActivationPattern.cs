/*
 * Fires a set of delayed activation groups in one of three orders: all immediately, one after
 * another in array order, or one after another in a shuffled order. In the delayed modes each
 * group is handed the running sum of the delays of the groups fired before it, adds its own delay
 * and starts its own timer, so Activate only schedules work and returns. Cancelling and resetting
 * are forwarded to every group.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ActivationPattern
{
    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public EActivationPatternMode pattern;
    public DelayedActivationGroup[] groups = new DelayedActivationGroup[0];
    /// <summary>
    /// Clock passed to the groups in the two delayed modes; AllAtOnce does not use timers at all.
    /// </summary>
    public GameUpdate.ETimerType timeType = GameUpdate.ETimerType.FixedTime;

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private List<int> indices;

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Activate()
    {
        float currDelay = 0;
        switch (pattern)
        {
            case EActivationPatternMode.AllAtOnce:
                {
                    for (int a = 0; a < groups.Length; a++)
                    {
                        groups[a].ActivateNoDelay();
                    }
                    break;
                }
            case EActivationPatternMode.SequentialDelays:
                {
                    for (int a = 0; a < groups.Length; a++)
                    {
                        groups[a].Activate(currDelay, timeType);
                        // Group a fires at its own delay plus the sum of the earlier groups'
                        // delays, so delays of 1, 2 and 0.5 fire at 1, 3 and 3.5 seconds.
                        currDelay += groups[a].delay;
                    }
                    break;
                }
            case EActivationPatternMode.RandomDelays:
                {
                    // The index list is created on first use and reused across RandomDelays calls.
                    ClearIndicesBuffer();
                    for (int a = 0; a < groups.Length; a++)
                    {
                        indices.Add(a);
                    }

                    while (indices.Count > 0)
                    {
                        // Picking and then removing a random remaining index yields each group
                        // exactly once, in shuffled order; the int overload of Range excludes its
                        // upper bound.
                        int index = UnityEngine.Random.Range(0, indices.Count);
                        int groupIndex = indices[index];
                        indices.RemoveAt(index);

                        groups[groupIndex].Activate(currDelay, timeType);
                        currDelay += groups[groupIndex].delay;
                    }
                    break;
                }
        }
    }

    public void ResetToDefaultAnimation()
    {
        // Pending timers are cancelled first, so a delayed activation cannot fire after the
        // animations were reset.
        CancelActivation();
        for (int a = 0; a < groups.Length; a++)
        {
            groups[a].ResetToDefaultAnimation();
        }
    }

    public bool CancelActivation()
    {
        bool retVal = false;
        for (int a = 0; a < groups.Length; a++)
        {
            // There is no early exit, so every group is cancelled; the result is true if at least
            // one group had a pending timer.
            if (groups[a].CancelActivation())
            {
                retVal = true;
            }
        }
        return retVal;
    }

    //=========================================================================================
    // Private Methods
    //=========================================================================================
    private void ClearIndicesBuffer()
    {
        if (indices == null)
        {
            indices = new List<int>();
        }
        else
        {
            indices.Clear();
        }
    }
}
