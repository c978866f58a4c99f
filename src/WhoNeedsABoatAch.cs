/*
 * Unlocks WhoNeedsABoat when A1L03 is finished from its start without a Blox Touch or Activate
 * interaction on Special_Boat. Each load re-evaluates eligibility and resets the boat flag. An
 * eligible load attaches the interaction and level-end handlers, and the level end detaches both
 * before deciding.
 */
using TelmeTra;

public class WhoNeedsABoatAch : BaseAchievement
{
    private bool isValidLevel;
    private bool hasSnappedToBoat;


    public WhoNeedsABoatAch() : base(EAchievement.WhoNeedsABoat) { }


    protected override void RegisterToEvents_Internal()
    {
        Singletons.levelManager.onLevelLoaded += OnLevelLoaded;

        // Evaluates the level already loaded at registration, which onLevelLoaded would not
        // report.
        OnLevelLoaded();
    }
    protected override void UnregisterFromEvents_Internal()
    {
        // Also drops the per-run handlers, which may still be attached mid-level.
        Blox.onInteraction -= OnBloxInteraction;
        LevelManager.onReachedLevelEnd -= OnLevelFinished;

        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
        }
    }

    private void OnLevelLoaded()
    {
        // Counts only if the current level is A1L03 and the load came from another level or from
        // checkpointId 0 or less. For example, reloading A1L03 at checkpoint 1 makes the run
        // ineligible.
        isValidLevel = Singletons.levelManager.currentLevel == ELevel.A1L03 &&
                      (Singletons.levelManager.loadData.level != ELevel.A1L03 || Singletons.levelManager.loadData.checkpointId <= 0); // Prevent loading in 20-03 from its checkpoints or middle

        hasSnappedToBoat = false;


        if (isValidLevel)
        {
            // Removing before adding keeps the handlers from stacking across reloads.
            Blox.onInteraction -= OnBloxInteraction;
            LevelManager.onReachedLevelEnd -= OnLevelFinished;

            Blox.onInteraction += OnBloxInteraction;
            LevelManager.onReachedLevelEnd += OnLevelFinished;
        }
    }
    private void OnLevelFinished()
    {
        Blox.onInteraction -= OnBloxInteraction;
        LevelManager.onReachedLevelEnd -= OnLevelFinished;


        if (isValidLevel)
        {
            if (!hasSnappedToBoat)
            {
                Unlock(CrossPlatformUser.MainUser, true);
            }
        }
    }

    private void OnBloxInteraction(Blox.Interaction args)
    {
        if (isValidLevel)
        {
            if (hasSnappedToBoat) { return; }

            // Either Touch or Activate on the boat disqualifies the run, while other modes are
            // ignored. The flag then stays set until the next load.
            if (args.interaction == EInteractionMode.Touch || args.interaction == EInteractionMode.Activate)
            {
                if (args.type == EInteractionTarget.Special_Boat)
                {
                    hasSnappedToBoat = true;
                }
            }
        }
    }
}
