/*
 * Pairs a story-mode entry and a speedrun entry for one level, shows the one that matches the
 * current mode, and forwards difficulty and selection calls to it. SetMode must run before
 * SetDifficulty, SetIdle or SetSelected, because SetMode is where the current entry is chosen.
 */
using UnityEngine;

public class LevelSelectorLevelComponent : MonoBehaviour
{
    [HideInInspector]
    public ELevel level;
    
    public LevelSelectorLevelAsset storyModeAsset;
    public LevelSelectorLevelAsset speedrunAsset;
    
    // ------------------ Private

    private LevelSelectorLevelAsset curAsset;

    public void Init(ELevel level, EDifficulty difficulty, bool isAnyPct, bool isAvailable)
    {
        storyModeAsset.Init(level, difficulty, isAnyPct, isAvailable);
        speedrunAsset.Init(level, difficulty, isAnyPct, isAvailable);
        this.level = level;
    }

    public void SetMode(bool isStory, bool isAvailable)
    {
        LevelConfigData cfg = ELevelsMap.GetData(level);

        if (isStory)
        {
            storyModeAsset.gameObject.SetActive(!cfg.IsSpeedRunExclusive());
            speedrunAsset.gameObject.SetActive(false);
        }
        else
        {
            storyModeAsset.gameObject.SetActive(false);
            // && binds tighter than ||, so a level that can be speedrun standalone is shown even
            // when it is not a full run.
            speedrunAsset.gameObject.SetActive(cfg.IsFullSpeedRun() && cfg.CanSpeedRun() || cfg.CanSpeedRunAsStandalone());
        }
        
        
        curAsset = isStory ? storyModeAsset : speedrunAsset;
        curAsset.SetAvailability(isAvailable);
        // An available entry is reset to idle, which clears its selection; an unavailable one
        // keeps its selected flag and only switches to the matching disabled state.
        if (!curAsset.isAvailable)
        {
            curAsset.SetDisabled();
        }
        else
        {
            curAsset.SetIdle();
        }
    }
    
    public void SetDifficulty(EDifficulty difficulty, bool isAnyPct)
    {
        curAsset.SetDifficulty(difficulty, isAnyPct);
    }

    public void SetIdle()
    {
        curAsset.SetIdle();
    }
    
    public void SetSelected()
    {
        curAsset.SetSelected();
    }

    public bool CanLaunchLevel()
    {
        // A level launches only when its current entry is both selected and available.
        if (!curAsset.isSelected)
        {
            return false;
        }
        
        if (!curAsset.isAvailable)
        {
            return false;
        }

        return true;
    }
}
