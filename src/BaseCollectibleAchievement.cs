/*
 * Base for achievements earned by collecting. While registered, it listens to
 * Collectible.onUnlocked. The achievement unlocks for the main user when the collectible's data
 * type equals the subclass's type and the subclass's ShouldUnlockAchievement also agrees.
 */
using TelmeTra;

public abstract class BaseCollectibleAchievement : BaseAchievement
{
    public abstract ECollectibleType type { get; }


    public BaseCollectibleAchievement(EAchievement ach) : base(ach) { }


    protected override void RegisterToEvents_Internal()
    {
        Collectible.onUnlocked += OnCollectibleUnlocked;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        Collectible.onUnlocked -= OnCollectibleUnlocked;
    }


    private void OnCollectibleUnlocked(Collectible collectible)
    {
        if (IsValidCollectible(collectible.info) && ShouldUnlockAchievement(collectible))
        {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
    /// <summary>
    /// Public so subclasses can pass it as a filter when gathering collectible data.
    /// </summary>
    public bool IsValidCollectible(StoryData.CollectibleData collectible)
    {
        return collectible.type == type;
    }

    protected abstract bool ShouldUnlockAchievement(Collectible collectible);
}
