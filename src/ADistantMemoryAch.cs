/*
 * Unlocks ADistantMemory as soon as any Lore-type collectible is unlocked, with no further
 * condition.
 */
using TelmeTra;

public class ADistantMemoryAch : BaseCollectibleAchievement
{
    public ADistantMemoryAch() : base(EAchievement.ADistantMemory) { }


    public override ECollectibleType type { get { return ECollectibleType.Lore; } }



    protected override bool ShouldUnlockAchievement(Collectible collectible)
    {
        return true;
    }
}
