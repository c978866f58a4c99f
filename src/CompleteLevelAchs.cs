/*
 * Defines the story-act completion achievements, each naming the level to finish. Two more scan
 * every cached level's saved stats at each level start or end: one needs every level completed in
 * story on Hard, the other every level completed deathless on either Normal or Hard.
 */
using TelmeTra;

public class LunarPlainsAch : BaseCompleteLevelAchievement {
    public LunarPlainsAch() : base(EAchievement.LunarPlains) {}

    public override ELevel toComplete { get { return ELevel.A1L03; } }
    public override bool isStoryOnly { get { return true; } }
    public override bool isSpeedRunOnly { get { return false; } }
}

public class MarshlandsOfSorrowAch : BaseCompleteLevelAchievement {
    public MarshlandsOfSorrowAch() : base(EAchievement.MarshlandsOfSorrow) {}

    public override ELevel toComplete { get { return ELevel.A2L03_Temple; } }
    public override bool isStoryOnly { get { return true; } }
    public override bool isSpeedRunOnly { get { return false; } }
}

public class ViperasForestAch : BaseCompleteLevelAchievement {
    public ViperasForestAch() : base(EAchievement.ViperasForest) {}

    public override ELevel toComplete { get { return ELevel.A3L04_Sylveon; } }
    public override bool isStoryOnly { get { return true; } }
    public override bool isSpeedRunOnly { get { return false; } }
}

public class UnknownDepthsAch : BaseCompleteLevelAchievement {
    public UnknownDepthsAch() : base(EAchievement.UnknownDepths) {}

    public override ELevel toComplete { get { return ELevel.A4L04_CelestialPalace; } }
    public override bool isStoryOnly { get { return true; } }
    public override bool isSpeedRunOnly { get { return false; } }
}

public class MasterOfNumberAch : BaseLevelStartOrEndAchievement {
    public MasterOfNumberAch() : base(EAchievement.MasterOfNumbra) {}

    protected override void OnLevelStartOrEnd() {
        CacheLevelNamesOnce();
        // These checks return without unlocking while the level list or the save game is
        // unavailable, so the scan is retried at the next level boundary.
        if (s_AllLevelNames == null || Singletons.saveGame == null || !Singletons.saveGame.isReady)
            return;
        for (int i = 0; i < s_AllLevelNames.Count; ++i) {
            LightFallStatsData.LevelSpecificStats stats = Singletons.saveGame.GetStatsForLevel(s_AllLevelNames[i], EDifficulty.Hard);
            // A single level not completed in story on Hard ends the scan without unlocking;
            // completions on Normal do not count here.
            if (!stats.WasCompletedInStory())
                return;
        }
        
        // Reached only when every level passed. With an empty level list the loop is skipped and
        // this unlocks at once.
        Unlock(CrossPlatformUser.MainUser, true);
    }
}

public class ImmortalGodAch : BaseLevelStartOrEndAchievement {
    public ImmortalGodAch() : base(EAchievement.ImmortalGod) {}

    protected override void OnLevelStartOrEnd() {
        CacheLevelNamesOnce();
        if (s_AllLevelNames == null || Singletons.saveGame == null || !Singletons.saveGame.isReady)
            return;
        for(int i = 0; i < s_AllLevelNames.Count; ++i) {
            LightFallStatsData.LevelSpecificStats easy = Singletons.saveGame.GetStatsForLevel(s_AllLevelNames[i], EDifficulty.Normal);
            LightFallStatsData.LevelSpecificStats hard = Singletons.saveGame.GetStatsForLevel(s_AllLevelNames[i], EDifficulty.Hard);
            // A level fails only when neither difficulty is deathless; for example, deathless on
            // Normal but not on Hard still passes.
            if (!easy.WasCompletedDeathless() && !hard.WasCompletedDeathless())
                return;
        }

        Unlock(CrossPlatformUser.MainUser, true);
    }
}
