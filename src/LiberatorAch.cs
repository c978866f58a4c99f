using System.Collections.Generic;
using System.Linq;
using TelmeTra;

/// <summary>
/// Unlocks once every simple pick-up collectible is unlocked in the current save slot.
/// </summary>
public class LiberatorAch : BaseCollectibleAchievement
{
    private static List<StoryData.CollectibleData> s_AllKamloopCollectibles = null;


    public LiberatorAch() : base(EAchievement.Liberator) { }


    public override ECollectibleType type { get { return ECollectibleType.SimplePickUp; } }

    private void EnsureValidCollectibleIds()
    {
        // An empty cache is rebuilt on the next call instead of being kept empty.
        if (s_AllKamloopCollectibles == null || s_AllKamloopCollectibles.Count < 1)
        {
            StoryData.GetAllCollectiblesCumulative(ref s_AllKamloopCollectibles, IsValidCollectible);
        }
    }

    protected override bool ShouldUnlockAchievement(Collectible collectible)
    {
        EnsureValidCollectibleIds();
        if (s_AllKamloopCollectibles == null || s_AllKamloopCollectibles.Count < 1)
        {
            return false; // Story data not ready yet, so nothing can be confirmed as collected
        }


        for (int a = 0; a < s_AllKamloopCollectibles.Count; a++)
        {
            if (s_AllKamloopCollectibles[a].id != collectible.id.id && !Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(s_AllKamloopCollectibles[a].id))
            {
                return false; // If at least one pick-up collectible is not unlocked, dont give the achievement
            }
        }

        return true; // If all pick-up collectibles were unlocked, consider it valid
    }
}
