/*
 * Sets up the ASpeedrunnerIsBorn level-completion achievement with target level NONE, flagged
 * speedrun-only and not story-only.
 */
using TelmeTra;

public class ASpeedRunnerIsBornAch : BaseCompleteLevelAchievement {
    public ASpeedRunnerIsBornAch() : base(EAchievement.ASpeedrunnerIsBorn) {}

    public override ELevel toComplete { get { return ELevel.NONE; } }
    public override bool isStoryOnly { get { return false; } }
    public override bool isSpeedRunOnly { get { return true; } }
}
