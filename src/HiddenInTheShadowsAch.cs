/*
 * Unlocks HiddenInTheShadows when A4L03_Numbras_Core is played from its start to its end with no
 * Enemy_Drone Detect interaction on Core_Nox. Each level load re-evaluates whether the run counts
 * and clears the detection flag. Only a counting run subscribes to the interaction and level-end
 * events, and reaching the end unsubscribes both before deciding.
 */
using TelmeTra;

public class HiddenInTheShadowsAch : BaseAchievement
{
    private bool isValidRun;
    private bool wasDetected;


    public HiddenInTheShadowsAch() : base(EAchievement.HiddenInTheShadows) { }


    #region Events

    protected override void RegisterToEvents_Internal()
    {
        Singletons.levelManager.onLevelLoaded += OnLoadLevel;

        // Evaluates the level already loaded at registration, which onLevelLoaded would not
        // report.
        OnLoadLevel();
    }
    protected override void UnregisterFromEvents_Internal()
    {
        // Also drops the per-run handlers, which may still be attached mid-level.
        InteractionsManager.onInteraction -= OnInteraction;
        LevelManager.onReachedLevelEnd -= OnReachLevelEnd;

        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLoadLevel;
        }
    }

    private void OnLoadLevel()
    {
        // Counts only if the current level is the core level and the load came from another level
        // or from checkpointId 0 or less. For example, reloading that level at checkpoint 2
        // disqualifies the run.
        isValidRun = Singletons.levelManager.currentLevel == ELevel.A4L03_Numbras_Core &&
                    (Singletons.levelManager.loadData.level != ELevel.A4L03_Numbras_Core || Singletons.levelManager.loadData.checkpointId <= 0); // Prevent loading in 40-03 from its checkpoints or middle

        wasDetected = false;


        if (isValidRun)
        {
            // Removing before adding keeps handlers from stacking when the level loads again.
            InteractionsManager.onInteraction -= OnInteraction;
            LevelManager.onReachedLevelEnd -= OnReachLevelEnd;

            InteractionsManager.onInteraction += OnInteraction;
            LevelManager.onReachedLevelEnd += OnReachLevelEnd;
        }
    }
    private void OnReachLevelEnd()
    {
        InteractionsManager.onInteraction -= OnInteraction;
        LevelManager.onReachedLevelEnd -= OnReachLevelEnd;

        if (isValidRun)
        {
            if (!wasDetected)
            {
                Unlock(CrossPlatformUser.MainUser, true);
            }
        }
    }

    private void OnInteraction(InteractionData args)
    {
        if (isValidRun)
        {
            if (wasDetected) { return; }

            // The first matching detection sticks until the next level load.
            if (args.interactorType == EInteractionTarget.Enemy_Drone && args.targetType == EInteractionTarget.Core_Nox)
            {
                if (args.interaction == EInteractionMode.Detect)
                {
                    wasDetected = true;
                }
            }
        }
    }

    #endregion
}
