/*
 * Checks the level table read through ELevelsMap: the speedrun tier a time earns, and the order
 * the next-level lookups follow through story and speedrun levels.
 */
using Xunit;

namespace Game.Tests
{
    /// <summary>The level table (Config/Levels) that story, speedrun and ghosts read.</summary>
    public class LevelTests
    {
        /// <summary>
        /// Rows for A1L02: a time of exactly 300 still earns bronze, with 240 as the next goal;
        /// 300.5 and 0 earn nothing, with bronze's 300 as the goal.
        /// </summary>
        [Theory]
        [InlineData(100f, ESpeedRunCompletionTier.Platinum, 120f, 0f)]
        [InlineData(300f, ESpeedRunCompletionTier.Bronze, 300f, 240f)]
        [InlineData(300.5f, ESpeedRunCompletionTier.None, 0f, 300f)]
        [InlineData(0f, ESpeedRunCompletionTier.None, 0f, 300f)]
        public void SpeedRunTierIsTheBestTierTheTimeMeets(float time, ESpeedRunCompletionTier tier, float tierTime, float nextTierTime)
        {
            using var world = new TestWorld();
            float earned, next;

            Assert.Equal(tier, ELevelsMap.GetData(ELevel.A1L02).GetSpeedRunPerformance(time, out earned, out next));
            Assert.Equal(tierTime, earned);
            Assert.Equal(nextTierTime, next);
        }

        /// <summary>
        /// After the last story level the plain lookup carries on into the speedrun levels, and
        /// only the story lookup stops at A4L05; the last speedrun level has no successor.
        /// </summary>
        [Fact]
        public void NextLevelWalksTheStoryThenTheSpeedRunLevels()
        {
            using var world = new TestWorld();

            Assert.Equal(ELevel.A1L01, ELevelsMap.GetNextLevel(ELevel.A0Prologue).Level());
            Assert.Equal(ELevel.A2L01_Sentinel, ELevelsMap.GetNextLevel(ELevel.A1L03).Level());
            Assert.Equal(ELevel.SpeedRun_AnimalKingdom, ELevelsMap.GetNextLevel(ELevel.A4L04_CelestialPalace).Level());
            Assert.Null(ELevelsMap.GetNextLevel(ELevel.SpeedRun_VoidHole));
            Assert.Equal(ELevel.A1L01, ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue).Level());
            Assert.Equal(ELevel.SpeedRun_AnimalKingdom, ELevelsMap.GetNextSpeedRunLevel(ELevel.A4L05).Level());
            Assert.Null(ELevelsMap.GetNextStoryLevel(ELevel.A4L05));
        }
    }
}
