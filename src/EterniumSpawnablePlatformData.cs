/*
 * Pairs one EterniumPlatform with its own spawn delay and timer, so a pattern can activate it
 * later or at once, cancel a pending activation, or deactivate it.
 */
using System;

[Serializable]
public class EterniumSpawnablePlatformData
{
    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public float delay;
    public EterniumPlatform platform;

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private TimerWrapper timer = new TimerWrapper();

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Spawn(EterniumPlatform.EMode mode,
                      EterniumPlatform.ActivationParams args,
                      float delayToAdd = 0,
                      GameUpdate.ETimerType timeType = GameUpdate.ETimerType.Time)
    {
        // A pending spawn is not restarted; later calls are ignored until it fires or is
        // cancelled.
        if (!timer.IsRunningSafe())
        {
            // The mode and args are captured now and applied when the timer fires, after delay
            // plus delayToAdd seconds.
            timer.StartAutoTimer(delay + delayToAdd, () => SpawnNoDelay(mode, args), true, timeType);
        }
    }

    public void SpawnNoDelay(EterniumPlatform.EMode mode, EterniumPlatform.ActivationParams args)
    {
        if (platform != null)
        {
            platform.Activate(mode, args);
        }
    }

    public bool CancelSpawn()
    {
        bool retVal = timer.IsRunningSafe();
        timer.SafeCancel();
        return retVal;
    }

    public void Despawn(float delay = 0)
    {
        // The pending spawn is cancelled first, so it cannot reactivate the platform after
        // despawning.
        timer.SafeCancel();
        if (platform != null)
        {
            // Mode None leaves the platform with no contact or interval behaviour, so nothing
            // reschedules it after this deactivation.
            platform.Deactivate(EterniumPlatform.EMode.None, delay);
        }
    }
}
