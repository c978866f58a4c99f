using Xunit;

namespace Game.Tests
{
    /// <summary>The level table (Config/Levels) that story, speedrun and ghosts read.</summary>
    public class LevelTests
    {
        [Fact]
        public void LevelDataComesFromTheLevelsFile()
        {
            using var world = new TestWorld();
            LevelConfigData data = ELevelsMap.GetData(ELevel.A1L02);

            Assert.Equal(ELevel.A1L02, data.Level());
            Assert.Equal(1, data.Act());
            Assert.Equal(2, data.LevelIndexInAct());
            Assert.Equal("LevelFriendlyName_1.2", data.FriendlyName());
            Assert.True(data.CanSpeedRun());
            Assert.False(data.IsFullSpeedRun());
            Assert.Null(ELevelsMap.GetData(ELevel.SplashScreen));
            Assert.True(ELevelsMap.GetData(ELevel.NONE).IsFullSpeedRun());
        }

        [Theory]
        [InlineData(100f, ESpeedRunCompletionTier.Platinum, 120f, 0f)]
        [InlineData(150f, ESpeedRunCompletionTier.Gold, 180f, 120f)]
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
