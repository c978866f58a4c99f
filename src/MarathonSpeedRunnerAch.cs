/*
 * Unlocks MarathonSpeedrunner whenever GameMode reports a finished global run; the current and
 * best times are ignored.
 */
using TelmeTra;

public class MarathonSpeedRunnerAch : BaseAchievement
{
    public MarathonSpeedRunnerAch() : base(EAchievement.MarathonSpeedrunner) { }


    protected override void RegisterToEvents_Internal()
    {
        GameMode.onGlobalRunFinished += OnFinishFullSpeedRun;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        GameMode.onGlobalRunFinished -= OnFinishFullSpeedRun;
    }


    private void OnFinishFullSpeedRun(float current, float best)
    {
        Unlock(CrossPlatformUser.MainUser, true);
    }
}
