/*
 * Builds a scrolling row of level entries for one act and keeps one of them centred and selected.
 * InitPreheating sizes the level array from the anchors and reads the player's best level.
 * PreheatNextLevel then spawns one entry per call, or PreheatAllRemainingLevels spawns all the
 * rest at once. Init must run only after every anchor has been spawned, because it scans the whole
 * array and pushes mode and difficulty to every entry. MoveToLevel slides the container so the
 * chosen entry sits on the centre anchor, and moves the selection to it.
 */
using DG.Tweening;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectorActComponent : MonoBehaviour
{
    public GameObject             levelAssetPrefab;
    public RectTransform          levelsContainer;
    public RectTransform          centerAnchor;
    /// <summary>
    /// Each anchor gives a spawn position and, through its LevelSelectorLevelAnchor component, the
    /// level to show. Their order is the order of the indices used by MoveToLevel and
    /// GetLevelAtIndex.
    /// </summary>
    public RectTransform[]        levelAnchors;
    
    private LevelSelectorLevelComponent[] levels;
    private LevelSelectorLevelComponent curLevel;
    
    private Tweener levelTween;

    private CanvasGroup group;
    private EDifficulty difficulty;
    private bool        isAnyPct;
    private bool        isStory;

    private bool areLevelsSpawned = false;

    private ELevel playerBestLevel;

    /// <summary>
    /// Index of the next anchor to spawn, which is also the count of entries spawned so far.
    /// </summary>
    private int curPreheatIndex;
    
    // ------------------ Properties

    public LevelSelectorLevelComponent
        curLevelAsset
    {
        get { return curLevel; }
    }

    /// <summary>
    /// Reads the entry at index 0, so at least one level must have been spawned.
    /// </summary>
    public ELevel firstLevel => levels[0].level;

    public float alpha
    {
        get => group.alpha;
        set => group.alpha = value;
    }

    // ------------------ Interface

    public void InitPreheating()
    {
        levels = new LevelSelectorLevelComponent[levelAnchors.Length];
        curPreheatIndex = 0;
        EDifficulty diff;
        int freeze;
        float healingMul;
        // Only the best level is kept; the other progression values go into locals and are
        // discarded.
        Singletons.saveGame.currentProgressionSlot.GetProgression(out playerBestLevel, out diff, out freeze, out healingMul);
    }
    
    public void Init(bool isStoryParam, EDifficulty difficulty, bool isAnyPct)
    {
        
        // Falls back to the first entry when no spawned level equals the player's best level.
        curLevel = levels[0];
        for (int i = 0; i < levels.Length; ++i)
        {
            if (levels[i].level == playerBestLevel)
            {
                curLevel = levels[i];
                break;
            }
        }
        
        group = GetComponent<CanvasGroup>();
        
        
        SetMode(isStoryParam);
        SetDifficulty(difficulty, isAnyPct);
    }

    public void SetMode(bool isStoryParam)
    {
        isStory = isStoryParam;
        // Before InitPreheating the value is only stored, and it is used when the entries spawn.
        if (levels == null)
        {
            return;
        }
        
        for (int i = 0; i < levels.Length; i++)
        {
            levels[i].SetMode(isStory, IsUnlocked(levels[i].level, playerBestLevel, isStory));
        }
    }

    public void SetDifficulty(EDifficulty difficulty, bool isAnyPct)
    {
        this.difficulty = difficulty;
        this.isAnyPct = isAnyPct;
        if (levels == null)
        {
            return;
        }
        
        for (int i = 0; i < levels.Length; i++)
        {
            levels[i].SetDifficulty(difficulty, isAnyPct);
        }
    }

    public void PreheatAllRemainingLevels()
    {
        while (curPreheatIndex < levelAnchors.Length)
        {
            PreheatNextLevel();
        }
    }

    /// <summary>
    /// Spawn a level each frame, to be sure lag spikes are distributed over several frames 
    /// </summary>
    /// <returns>false is all levels are spawned</returns>
    public bool PreheatNextLevel()
    {
        if (curPreheatIndex >= levelAnchors.Length)
        {
            return false;
        }

        GameObject levelAsset = Instantiate(levelAssetPrefab, levelAnchors[curPreheatIndex].position, Quaternion.identity, levelsContainer);
        levelAsset.GetComponent<RectTransform>().AnchorsToCorners();
        LevelSelectorLevelComponent lvl = levelAsset.GetComponent<LevelSelectorLevelComponent>();
        ELevel lvlToInit = levelAnchors[curPreheatIndex].GetComponent<LevelSelectorLevelAnchor>().levelToLoad;
        // Uses the difficulty, any% flag and mode stored at this moment; Init applies them again
        // through SetMode and SetDifficulty.
        lvl.Init(lvlToInit, difficulty, isAnyPct, IsUnlocked(lvlToInit, playerBestLevel, isStory));
        levels[curPreheatIndex] = lvl;
        curPreheatIndex++;
        return true;
    }

    public static bool IsUnlocked(ELevel level, ELevel playerBestLevel, bool isStory)
    {
        bool isLevelAvailable = false;
        if (isStory)
        {
            // Story mode includes the best level itself, other modes stop one before it. For
            // example, with the best level at enum value 5, story unlocks up to 5 and other modes
            // up to 4.
            isLevelAvailable = level <= playerBestLevel;    
        }
        else
        {
            isLevelAvailable = level < playerBestLevel;
        }

        bool completedStory = Singletons.saveGame.currentProgressionSlot.completedStory;

        // Once the story is completed, these three values are unlocked whatever the mode or best
        // level.
        if (completedStory)
        {
            // Take the last level as the last +1
            if (level == ELevel.A4L04_CelestialPalace)
            {
                isLevelAvailable = true;
            }
            else if (level == default(ELevel) || level == ELevel.Max)
            {
                isLevelAvailable = true;
            }
        }

        return isLevelAvailable;
    }
    
    public void UnselectCurLevel()
    {
        curLevel.SetIdle();
    }
    
    public void SelectCurLevel()
    {
        curLevel.SetSelected();
    }
    
    public void MoveToLevel(ELevel level, bool skipTween = false)
    {
        
        for (int i = 0; i < levels.Length; i++)
        {
            if (levels[i].level == level)
            {
                MoveToLevel(i, skipTween);
                return;
            }
        }

        MoveToLevel(0, skipTween);
    }
    
    public void MoveToLevel(int levelIndex, bool skipTween = false)
    {
        // Out-of-range indices are clamped to the first or last entry instead of throwing.
        if (levelIndex < 0)
        {
            levelIndex = 0;
        }
        else if (levelIndex >= levels.Length)
        {
            levelIndex = levels.Length - 1;
        }

        if (levelTween != null)
        {
            levelTween.Kill();
        }
        // Sets the container x that places the entry on the centre anchor. For example, with the
        // centre at 500, the container at 100 and the entry at 700, the offset is 600 and the
        // container moves to -100, which puts the entry at 500.
        float newXPositionAnchor = centerAnchor.position.x - (levels[levelIndex].transform.position.x - levelsContainer.position.x);
        if (!skipTween)
        {
            // Only x is animated, over 0.2 seconds; y and z are read again on each step.
            levelTween = DOTween.To(() => levelsContainer.position.x, newPos => levelsContainer.position = new Vector3(newPos, levelsContainer.position.y, levelsContainer.position.z), newXPositionAnchor, 0.2f);
        }
        else
        {
            levelsContainer.position = new Vector3(newXPositionAnchor, levelsContainer.position.y, levelsContainer.position.z);
        }

        // curLevel must already be set by Init. The old entry is idled before the new one is
        // selected.
        curLevel.SetIdle();
        curLevel = levels[levelIndex];
        curLevel.SetSelected();
    }

    public ELevel GetLevelAtIndex(int levelIndex)
    {
        // Unlike MoveToLevel, this index is not clamped.
        return levels[levelIndex].level;
    }
}
