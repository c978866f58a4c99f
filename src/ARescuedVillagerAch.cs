/*
 * Unlocks ARescuedVillager as soon as any SimplePickUp-type collectible is unlocked, with no
 * further condition.
 */
using TelmeTra;

public class ARescuedVillagerAch : BaseCollectibleAchievement
{
    public ARescuedVillagerAch() : base(EAchievement.ARescuedVillager) { }


    public override ECollectibleType type { get { return ECollectibleType.SimplePickUp; } }



    protected override bool ShouldUnlockAchievement(Collectible collectible)
    {
        return true;
    }
}
