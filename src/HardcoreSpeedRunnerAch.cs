/// <summary>
/// Unlocks HardcoreSpeedrunner at the end of any level in speed-run mode. It requires Hard
/// difficulty and requires the speed-run progression to report the current level as 100 percent.
/// </summary>
public class HardcoreSpeedRunnerAch : BaseCompleteLevelAchievement
{
    public HardcoreSpeedRunnerAch() : base(TelmeTra.EAchievement.HardcoreSpeedrunner) { }

    public override ELevel toComplete { get { return ELevel.NONE; } }
    public override bool isStoryOnly { get { return false; } }
    public override bool isSpeedRunOnly { get { return true; } }


    protected override bool ShouldUnlock()
    {
        return Singletons.gameMode.difficulty == EDifficulty.Hard && Singletons.speedRunProgression.IsCurrentLevel100Percent();
    }
}
