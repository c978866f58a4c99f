/*
 * Unlocks WaspRepellent when A2L02_Hautes_Herbes ends with all its wasp nests destroyed. Each
 * level load re-checks the level and, on that level, attaches the level-end handler without
 * stacking it. The handler detaches itself before checking the nests.
 */
using TelmeTra;

public class WaspRepellentAch : BaseAchievement
{
    private bool isValidLevel;


    public WaspRepellentAch() : base(EAchievement.WaspRepellent) { }


    protected override void RegisterToEvents_Internal()
    {
        Singletons.levelManager.onLevelLoaded += OnLevelLoaded;

        // Also checks the level already loaded at registration time.
        OnLevelLoaded();
    }
    protected override void UnregisterFromEvents_Internal()
    {
        LevelManager.onReachedLevelEnd -= OnLevelFinished;

        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
        }
    }

    private void OnLevelLoaded()
    {
        isValidLevel = Singletons.levelManager.currentLevel == ELevel.A2L02_Hautes_Herbes;

        if (isValidLevel)
        {
            LevelManager.onReachedLevelEnd -= OnLevelFinished;

            LevelManager.onReachedLevelEnd += OnLevelFinished;
        }
    }
    private void OnLevelFinished()
    {
        LevelManager.onReachedLevelEnd -= OnLevelFinished;


        if (isValidLevel)
        {
            // Requiring at least one nest keeps a level with zero nests from counting as all
            // destroyed.
            if (WaspNest.NumNestsInCurrentLevel() > 0 && WaspNest.WereAllDestroyedInCurrentLevel())
            {
                Unlock(CrossPlatformUser.MainUser, true);
            }
        }
    }
}
