/// <summary>
/// Unlocks AmateurSpeedrunner at the end of any level reached in speed-run mode, but only when the
/// speed-run progression reports the current level as 100 percent.
/// </summary>
public class AmateurSpeedRunnerAch : BaseCompleteLevelAchievement
{
    public AmateurSpeedRunnerAch() : base(TelmeTra.EAchievement.AmateurSpeedrunner) { }

    public override ELevel toComplete { get { return ELevel.NONE; } }
    public override bool isStoryOnly { get { return false; } }
    public override bool isSpeedRunOnly { get { return true; } }


    protected override bool ShouldUnlock()
    {
        return Singletons.speedRunProgression.IsCurrentLevel100Percent();
    }
}
