using System.Collections.Generic;
using System.Linq;
using TelmeTra;

/// <summary>
/// Unlocks once every lore collectible in the story is unlocked in the current save slot.
/// </summary>
public class CoolStoryBroAch : BaseCollectibleAchievement
{
    /// <summary>
    /// Static, so the list is built once and shared by every instance.
    /// </summary>
    private static List<StoryData.CollectibleData> s_AllLoreCollectibles = null;


    public CoolStoryBroAch() : base(EAchievement.CoolStoryBro) { }


    public override ECollectibleType type { get { return ECollectibleType.Lore; } }

    private void EnsureValidCollectibleIds()
    {
        // An empty list is rebuilt, so a failed early build is retried on the next pickup.
        if (s_AllLoreCollectibles == null || s_AllLoreCollectibles.Count < 1)
        {
            StoryData.GetAllCollectiblesCumulative(ref s_AllLoreCollectibles, IsValidCollectible);
        }
    }

    protected override bool ShouldUnlockAchievement(Collectible collectible)
    {
        EnsureValidCollectibleIds();
        if (s_AllLoreCollectibles == null || s_AllLoreCollectibles.Count < 1)
        {
            return false; // Story data not ready yet, so nothing can be confirmed as collected
        }


        for (int a = 0; a < s_AllLoreCollectibles.Count; a++)
        {
            if (s_AllLoreCollectibles[a].id != collectible.id.id && !Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(s_AllLoreCollectibles[a].id))
            {
                return false; // If at least one lore collectible is not unlocked, dont give the achievement
            }
        }

        return true; // If all lore collectibles were unlocked, consider it valid
    }
}
