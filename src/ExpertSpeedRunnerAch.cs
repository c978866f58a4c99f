using TelmeTra;

/// <summary>
/// Unlocks when a speedrun finish also has its ghost uploaded successfully; the score upload result
/// alone is ignored.
/// </summary>
public class ExpertSpeedRunnerAch : BaseAchievement
{
    private TimerWrapper delay;


    public ExpertSpeedRunnerAch() : base(EAchievement.ExpertSpeedrunner) {
        delay = new TimerWrapper();
    }


    protected override void RegisterToEvents_Internal()
    {
        GameMode.onSpeedRunFinished += OnFinishSpeedRunLevel;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        // Cancel the pending query so it cannot fire and unlock after this achievement is
        // unregistered.
        delay.SafeCancel();
        GameMode.onSpeedRunFinished -= OnFinishSpeedRunLevel;
    }


    /// <summary>
    /// The 0.1 second delay lets the ghost data be stored before the upload result is requested.
    /// </summary>
    private void OnFinishSpeedRunLevel(ELevel level, float time, float best)
    {
        // Apparently when the level finishes the ghost data still hasnt stored, so add a very small delay and ask after that
        delay.StartAutoTimer(0.1f, () =>
        {
            // Single-level mode and full runs read the upload result from different queries.
            if (Singletons.gameMode.isSingleLevel)
            {
                Singletons.speedRunProgression.GetLastGhostUploadResult(OnGhostUploadResult);
            }
            else
            {
                Singletons.speedRunProgression.GetLastSingleGhostUploadResult(OnGhostUploadResult);
            }
        }, true, GameUpdate.ETimerType.Time);

    }
    private void OnGhostUploadResult(LeaderboardManager.EResult score, LeaderboardManager.EResult ghost)
    {
        if (ghost == LeaderboardManager.EResult.Success) // Make sure the ghost was uploaded just fine
        {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}
