/*
 * Defines achievements tied to Nox's blox. One unlocks on any NoxBlox unlock event, and one on any
 * Attack or Destroy interaction. The rest check a cumulative blox statistic from the save game
 * whenever a level starts or ends, and unlock once it reaches the class's threshold.
 */
using TelmeTra;
using UnityEngine;

public class AMysteriousToolAch : BaseAchievement {
    public AMysteriousToolAch() : base(EAchievement.AMysteriousTool) {}

    protected override void RegisterToEvents_Internal() {
        // Must stay paired with the -= below, naming the same method, so that unregistering
        // detaches this handler.
        NoxBlox.onSomethingUnlocked += OnBloxUnlocked;
    }

    protected override void UnregisterFromEvents_Internal() {
        NoxBlox.onSomethingUnlocked -= OnBloxUnlocked;
    }

    private void OnBloxUnlocked() {
        // Nothing filters what was unlocked, so any onSomethingUnlocked event unlocks this
        // achievement.
        Unlock(CrossPlatformUser.MainUser, true);
    }
}

public class BulliedNoMoreAch : BaseBloxInteractionAchievement {
    public BulliedNoMoreAch() : base(EAchievement.BulliedNoMore) {}

    public override bool IsValidInteractionMode(EInteractionMode mode) {
        // Only Attack and Destroy return true; every other interaction mode is rejected.
        return (mode == EInteractionMode.Attack || mode == EInteractionMode.Destroy);
    }

    protected override void OnInteraction_Internal(Blox.Interaction args) {
        // No count is kept, so a single call is enough to unlock.
        Unlock(CrossPlatformUser.MainUser, true);
    }
}

public class IAmTheBullyAch : BaseLevelStartOrEndAchievement {
    public IAmTheBullyAch() : base(EAchievement.IAmTheBully) { }
    public const int NUM_ATTACKS = 100;

    protected override void OnLevelStartOrEnd() {
        // Uses >=, so a total of exactly 100 attacks already qualifies. The total is checked only
        // at level start or end, so the unlock can lag behind the attack that crossed the
        // threshold.
        if (Singletons.saveGame.stats.GetBloxStats().GetNumTotalAttacks() >= NUM_ATTACKS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class ACautiousApproachAch : BaseLevelStartOrEndAchievement {
    public ACautiousApproachAch() : base(EAchievement.ACautiousApproach) { }
    public const ulong FREE_CONTROL_SPAWNS = 100;

    protected override void OnLevelStartOrEnd() {
        // Unlocks at 100 or more free-control spawns; for example, 99 stays locked and 100
        // unlocks.
        if (Singletons.saveGame.stats.GetBloxStats().GetNumFreeControlSpawns() >= FREE_CONTROL_SPAWNS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class DizzyAch : BaseLevelStartOrEndAchievement {
    public DizzyAch() : base(EAchievement.Dizzy) { }
    public const ulong NUM_WALL_JUMPS = 500;

    protected override void OnLevelStartOrEnd() {
        // Read from the save game's overall blox stats, so wall jumps from all levels add up
        // toward 500.
        if (Singletons.saveGame.stats.GetBloxStats().GetNumWallJumps() >= NUM_WALL_JUMPS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class ProtectMeAch : BaseLevelStartOrEndAchievement {
    public ProtectMeAch() : base(EAchievement.ProtectMe) { }
    public const int NUM_BLOCKS = 100;

    protected override void OnLevelStartOrEnd() {
        if (Singletons.saveGame.stats.GetBloxStats().GetNumShieldBlocks() >= NUM_BLOCKS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class TrustMeImAnEngineerAch : BaseLevelStartOrEndAchievement {
    public TrustMeImAnEngineerAch() : base(EAchievement.TrustMeImAnEngineer) { }
    public const int NUM_SNAPS = 75;

    protected override void OnLevelStartOrEnd() {
        if (Singletons.saveGame.stats.GetBloxStats().GetNumSnaps() >= NUM_SNAPS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class MyKindOfGardeningAch : BaseLevelStartOrEndAchievement {
    public MyKindOfGardeningAch() : base(EAchievement.MyKindOfGardening) { }
    public const int NUM_DESTROYED = 200;

    protected override void OnLevelStartOrEnd() {
        // Same pattern: 200 or more destroyed bushes unlocks, and fewer returns without any
        // change.
        if (Singletons.saveGame.stats.GetBloxStats().GetNumBushesDestroyed() >= NUM_DESTROYED) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}

public class TheShadowTricksterAch : BaseLevelStartOrEndAchievement {
    public TheShadowTricksterAch() : base(EAchievement.TheShadowTrickster) { }
    public const ulong NUM_PLATFORM_JUMPS = 1000;

    protected override void OnLevelStartOrEnd() {
        // Highest threshold in this file: 1000 platform jumps.
        if (Singletons.saveGame.stats.GetBloxStats().GetNumPlatformJumps() >= NUM_PLATFORM_JUMPS) {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}
