/*
 * Wraps an ActivationGroup with its own delay and timer, so a caller can fire it later, fire it at
 * once, or cancel a pending firing.
 */
using System;

[Serializable]
public class DelayedActivationGroup
{
    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public float delay;
    public ActivationGroup group = new ActivationGroup();

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private TimerWrapper timer = new TimerWrapper();

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Activate(float delayToAdd, GameUpdate.ETimerType timeType = GameUpdate.ETimerType.Time)
    {
        // While an earlier delayed activation is still pending, further calls are ignored rather
        // than restarting the timer.
        if (!timer.IsRunningSafe())
        {
            // The total wait is the group's own delay plus the caller's offset, so a delay of 0.5
            // with an offset of 2 fires after 2.5.
            timer.StartAutoTimer(delay + delayToAdd, group.Activate, true, timeType);
        }
    }

    public void ActivateNoDelay()
    {
        group.Activate();
    }

    public void ResetToDefaultAnimation()
    {
        timer.SafeCancel();
        group.ResetToDefaultAnimation();
    }

    public bool CancelActivation()
    {
        // Read before cancelling, so the result reports whether an activation was actually
        // pending.
        bool retVal = timer.IsRunningSafe();
        timer.SafeCancel();
        return retVal;
    }
}
