/*
 * Base for achievements that react both when a level loads and at a level's end black fade,
 * routing both events to one abstract handler. It also keeps a static list of level names, shared
 * by all subclasses, from A1L01 through the last story level, built on demand.
 */
using System.Collections.Generic;
using TelmeTra;

public abstract class BaseLevelStartOrEndAchievement : BaseAchievement
{
    protected static List<string> s_AllLevelNames = null;


    public BaseLevelStartOrEndAchievement(EAchievement ach) : base(ach) { }


    protected override void RegisterToEvents_Internal()
    {
        // Registration assumes Singletons.levelManager exists; unregistration checks for null
        // instead.
        Singletons.levelManager.onLevelLoaded += OnLevelStartOrEnd;
        Singletons.levelManager.onLevelEnd_BlackFade += OnLevelStartOrEnd;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLevelStartOrEnd;
            Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelStartOrEnd;
        }
    }


    protected abstract void OnLevelStartOrEnd();


    protected static void CacheLevelNamesOnce()
    {
        // A non-empty list means the names are already cached; an existing but empty list is
        // scanned again.
        if (s_AllLevelNames == null) { s_AllLevelNames = new List<string>(); }
        else if (s_AllLevelNames.Count > 0) return;


        for (int a = 0; a < ELevelsMap.s_AllLevels.Length; a++)
        {
            // Relies on enum order, so the A1L01 to LAST_STORY_LEVEL range includes every value
            // declared between them.
            if (ELevelsMap.s_AllLevels[a] >= ELevel.A1L01 && ELevelsMap.s_AllLevels[a] <= LightFallProgression.LAST_STORY_LEVEL) // Only 20 to 40. No bonus worlds
            {
                s_AllLevelNames.Add(ELevelsMap.s_AllLevels[a].ToString());
            }
        }
    }
}
