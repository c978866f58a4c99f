/*
 * Base for achievements earned on reaching a level's end. It listens to
 * LevelManager.onReachedLevelEnd and checks the level filter first, then the story or speed-run
 * restriction. Only after both pass does the overridable ShouldUnlock decide whether to unlock for
 * the main user.
 */
using TelmeTra;

public abstract class BaseCompleteLevelAchievement : BaseAchievement
{
    public abstract ELevel toComplete { get; }
    public abstract bool isStoryOnly { get; }
    public abstract bool isSpeedRunOnly { get; }


    public BaseCompleteLevelAchievement(EAchievement ach) : base(ach) { }

    protected override void RegisterToEvents_Internal()
    {
        LevelManager.onReachedLevelEnd += OnReachLevelEnd;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        LevelManager.onReachedLevelEnd -= OnReachLevelEnd;
    }


    private void OnReachLevelEnd()
    {
        // ELevel.NONE matches any level; otherwise the level manager must exist and be on
        // toComplete. isStoryOnly is checked before isSpeedRunOnly, so if both are true only story
        // mode counts.
        if (toComplete == ELevel.NONE || (Singletons.levelManager != null && Singletons.levelManager.currentLevel == toComplete))
        {
            if (isStoryOnly)
            {
                if (Singletons.gameMode.isSpeedRun == false && ShouldUnlock())
                {
                    Unlock(CrossPlatformUser.MainUser, true);
                }
            }
            else if (isSpeedRunOnly)
            {
                if (Singletons.gameMode.isSpeedRun && ShouldUnlock())
                {
                    Unlock(CrossPlatformUser.MainUser, true);
                }
            }
            else if (ShouldUnlock())
            {
                Unlock(CrossPlatformUser.MainUser, true);
            }
        }
    }


    /// <summary>
    /// The default accepts every matching level end.
    /// </summary>
    protected virtual bool ShouldUnlock() { return true; }
}
