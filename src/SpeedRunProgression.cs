using TelmeTra;
using CodeStage.AntiCheat.ObscuredTypes;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks the current speed run's collectibles, per-level times and the ghosts of the last run,
/// listening to game events from construction on.
/// </summary>
public class SpeedRunProgression
{
    // Never use these to directly reference a ghost. It should be using the SpeedRunProgression's methods instead.
    /// <summary>
    /// The ghost of the last full speed run played if there was one.
    /// </summary>
    private GhostDataWrapper ghostForLastRun = null;
    private bool wasLastGhostSaved = false;
	/// <summary>
	/// For more granular detail in order to know if we should display any information about a failed upload on the "broken" screen
	/// </summary>
	private EGhostUploadState lastGhostUploadAttempt = default(EGhostUploadState);
    private bool wasLastGhostUploadResultReceived = false;
    private LeaderboardManager.EResult lgScoreUploadResult = default(LeaderboardManager.EResult);
    private LeaderboardManager.EResult lgAttachUploadResult = default(LeaderboardManager.EResult);
    private System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> onLastGhostUploaded = null;

    private GhostDataWrapper ghostForLastSingleLevel = null;
    private bool wasLastSingleGhostSaved = false;
    private EGhostUploadState lastSingleGhostUploadAttempt = default(EGhostUploadState);
    private bool wasLastSingleGhostUploadResultReceived = false;
    private LeaderboardManager.EResult lsgScoreUploadResult = default(LeaderboardManager.EResult);
    private LeaderboardManager.EResult lsgAttachUploadResult = default(LeaderboardManager.EResult);
    private System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> onLastSingleGhostUploaded = null;

    private List<int> unlockedCollectibleIds = new List<int>();
    /// <summary>
    /// List of all collectibles that exist for the current global speed run. For a full run, this will be all collectibles in the game.
    /// Updated when entering a level by calling RefreshCollectiblesForCurrentRun(), and then calls RefreshCollectiblesForCurrentLevel()
    /// </summary>
    private List<StoryData.CollectibleData> allCollectiblesForCurrentRun = new List<StoryData.CollectibleData>();
    /// <summary>
    /// Same as allCollectiblesForCurrentRun, but just for the current single level the player is in.
    /// </summary>
    private List<StoryData.CollectibleData> allCollectiblesForCurrentLevel = new List<StoryData.CollectibleData>();
    /// <summary>
    /// List of all of the times for each level that's part of the current speed run.
    /// To access this list, you need a valid, non-single-level global speed run active, or else the list will be empty.
    /// </summary>
    private List<ObscuredFloat> currentGlobalRunTimes = new List<ObscuredFloat>();
    /// <summary>
    /// All speed run levels that are included in the speed run after The Cat Door
    /// </summary>
    private List<LevelConfigData> speedRunStoryLevels = new List<LevelConfigData>();
    /// <summary>
    /// All speed run levels that are not included in the speed run following The Cat Door, but are included in "Exclusive" run categories.
    /// </summary>
    private List<LevelConfigData> speedRunExclusiveLevels = new List<LevelConfigData>();

    private static SpeedRunProgression s_active = null;

    /// <summary>
    /// Event for when the player starts a new global speed run.
    /// </summary>
    public static event System.Action<SpeedRunProgression> onProgressionReset;
    /// <summary>
    /// Event for when the player's current run's unlocks/run times have changed.
    /// </summary>
    public static event System.Action<SpeedRunProgression> onProgressionChanged;

    public SpeedRunProgression()
    {
        ghostForLastRun = null;
        ghostForLastSingleLevel = null;
        unlockedCollectibleIds = new List<int>();
        allCollectiblesForCurrentRun = new List<StoryData.CollectibleData>();
        allCollectiblesForCurrentLevel = new List<StoryData.CollectibleData>();
        currentGlobalRunTimes = new List<ObscuredFloat>();
        speedRunStoryLevels = new List<LevelConfigData>();
        speedRunExclusiveLevels = new List<LevelConfigData>();

        // These subscriptions keep this object reachable from static events, so a newer instance
        // removes the previous one's subscriptions.
        if (s_active != null)
        {
            s_active.Unsubscribe();
        }
        s_active = this;
        Collectible.onUnlocked += OnCollectibleUnlocked;
        GameMode.onPreGlobalRunStart += OnStartGlobalRun;
        Singletons.levelManager.onLevelLoaded += OnLevelLoaded;
        Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
    }
    // Still needs the destructor because of the static event.
    ~SpeedRunProgression()
    {
        Collectible.onUnlocked -= OnCollectibleUnlocked;
        GameMode.onPreGlobalRunStart -= OnStartGlobalRun;
        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
            Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
        }
    }

    private void Unsubscribe()
    {
        Collectible.onUnlocked -= OnCollectibleUnlocked;
        GameMode.onPreGlobalRunStart -= OnStartGlobalRun;
        OnLevelUnloaded();
        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
            Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
        }
    }

    private void OnStartGlobalRun()
    {
        // Levels must be listed before the run collectibles are gathered from them.
        RefreshSpeedRunLevelsOnce();
        ResetProgression(); // fires event
        RefreshCollectiblesForCurrentRun();
    }

    private void OnLevelLoaded()
    {
        if (Singletons.startup.isMenuScene)
        {
        }
        else if (Singletons.gameMode.isSpeedRun)
        {
            // A single-level run starts fresh on every load, while a global run keeps its progress
            // and only swaps the level's collectible list.
            if (Singletons.gameMode.isSingleLevel)
            {
                ResetProgression();
                RefreshCollectiblesForCurrentRun();
            }
            else
            {
                RefreshCollectiblesForCurrentLevel();
            }
            // Paired with the unsubscribe in OnLevelUnloaded so each load adds one handler, not a
            // growing pile.
            Singletons.noxState.onDeath += OnPlayerDeath;
        }
    }


    private void OnLevelUnloaded()
    {
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= OnPlayerDeath;
        }
    }

    private void OnCollectibleUnlocked(Collectible collectible)
    {
        if (Singletons.gameMode.isSpeedRun)
        {
            // Duplicates are skipped so the unlocked count can be compared against the collectible
            // total.
            unlockedCollectibleIds.AddIfUnique((int)collectible.id);
            onProgressionChanged.SafeInvoke(this);
        }
    }

    /// <summary>
    /// If the player dies on hard mode, make sure they don't keep any collectibles from that level
    /// </summary>
    private void OnPlayerDeath()
    {
        // Only hard mode strips this level's collectibles on death; normal mode keeps them.
        if (Singletons.gameMode.isSpeedRun && Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            if (allCollectiblesForCurrentLevel == null || allCollectiblesForCurrentLevel.Count < 1)
            {
                return;
            }
            for (int i = 0; i < allCollectiblesForCurrentLevel.Count; i++)
            {
                unlockedCollectibleIds.Remove(allCollectiblesForCurrentLevel[i].id);
            }
            onProgressionChanged.SafeInvoke(this);
        }
    }

    /// <summary>
    /// Called before Seek Restart or Seek Active Hub to make sure we don't reload them with collectibles they didn't really get
    /// </summary>
    public void PrepareToRestartLevel()
    {
        if (allCollectiblesForCurrentLevel != null)
        {
            // Anything that was in our last save but not in this save means we didn't get it on our previous visit to the level
            for (int i = 0; i < allCollectiblesForCurrentLevel.Count; i++)
            {
                // Removes every copy of the id, not just the first.
                unlockedCollectibleIds.RemoveAll(id => id == allCollectiblesForCurrentLevel[i].id);
            }
        }
        // Note, we can't tell if we got any new collectibles from this level or not, so there's no point triggering them anyway
        onProgressionChanged.SafeInvoke(this);
    }


    public void AddCompletionTimeToGlobalRun(float time)
    {
        // Times are appended in completion order, so index i lines up with the i-th speed run
        // story level.
        currentGlobalRunTimes.Add(time);
        onProgressionChanged.SafeInvoke(this);
    }

    public void ResetProgression()
    {
        unlockedCollectibleIds.Clear();
        currentGlobalRunTimes.Clear();
        onProgressionReset.SafeInvoke(this);
    }


    public void RefreshCollectiblesForCurrentRun()
    {
        RefreshCollectiblesForCurrentLevel();
        // A global run gathers the collectibles of every story level; a single-level run uses just
        // the current level's.
        if (!Singletons.gameMode.isSingleLevel)
        {
            allCollectiblesForCurrentRun.Clear();
            for (int i = 0; i < speedRunStoryLevels.Count; i++)
            {
                StoryData.GetCollectiblesCumulative(speedRunStoryLevels[i].Level(), ref allCollectiblesForCurrentRun);
            }
        }
        else
        {
            allCollectiblesForCurrentRun.Clear();
            allCollectiblesForCurrentRun.AddRange(allCollectiblesForCurrentLevel);
        }
    }

    public void RefreshCollectiblesForCurrentLevel()
    {
        StoryData.GetCollectibles(Singletons.levelManager.currentLevel, ref allCollectiblesForCurrentLevel);
    }

    public void RefreshSpeedRunLevelsOnce()
    {
        // The level lists are built only once; call RefreshSpeedRunLevels directly to rebuild
        // them.
        if (speedRunStoryLevels.Count < 1)
        {
            RefreshSpeedRunLevels();
        }
    }

        public void RefreshSpeedRunLevels()
        {
            speedRunStoryLevels.Clear();
            speedRunExclusiveLevels.Clear();
            for (int i = 0; i < ELevelsMap.s_AllLevels.Length; i++)
            {
                // The full-run entries themselves are skipped so only real levels get listed.
                if (ELevelsMap.IsFullSpeedRun(ELevelsMap.s_AllLevels[i]))
                {
                    continue;
                }
                LevelConfigData configData = ELevelsMap.GetData(ELevelsMap.s_AllLevels[i]);
                if (configData != null && configData.CanSpeedRun())
                {
                    // Exclusive levels are kept apart so story indices match the order of recorded
                    // run times.
                    if (configData.IsSpeedRunExclusive())
                    {
                        speedRunExclusiveLevels.Add(configData);
                    }
                    else
                    {
                        speedRunStoryLevels.Add(configData);
                    }
                }
            }
        }


    /// <summary>
    /// Returns the total number of completion times we've recorded for levels in the current speed run.
    /// This will always be 0 for single-level speed runs.
    /// </summary>
    public int GetNumTimesInGlobalRun()
    {
        return currentGlobalRunTimes.Count;
    }
    /// <summary>
    /// Returns the completion time for a level at a given index in the current speed run, or -1 if the index is invalid.
    /// </summary>
    public float GetTimeAtGlobalRunIndex(int index)
    {
        if (index < 0 || index >= currentGlobalRunTimes.Count)
        {
            return -1;
        }
        return GetTimeAtGlobalRunIndexUnsafe(index);
    }
    /// <summary>
    /// Returns the completion time for a level at a given index in the current speed run, without checking to make sure the index is valid.
    /// </summary>
    public float GetTimeAtGlobalRunIndexUnsafe(int index)
    {
        return currentGlobalRunTimes[index];
    }


    /// <summary>
    /// Returns number of speed run levels after The Cat Door.
    /// </summary>
    public int GetNumSpeedRunStoryLevels()
    {
        return speedRunStoryLevels.Count;
    }
    /// <summary>
    /// Returns number of speed run levels exclusive to speed run, and are not part of the normal game.
    /// </summary>
    public int GetNumSpeedRunExclusiveLevels()
    {
        return speedRunExclusiveLevels.Count;
    }

    // This and the next one are used for getting the completion time of the level while playing its game mode, so the timer can show how far ahead/behind the player is.
    /// <summary>
    /// Gets the index in the speed run of the speed run story level for a specific level, or -1 if that level isn't in the list.
    /// </summary>
    public int GetSpeedRunStoryLevelIndex(ELevel level)
    {
        return speedRunStoryLevels.FindIndex(lcd => lcd.Level() == level);
    }
    public int GetSpeedRunExclusiveLevelIndex(ELevel level)
    {
        return speedRunExclusiveLevels.FindIndex(lcd => lcd.Level() == level);
    }
    /// <summary>
    /// Returns the level config for a speed run level at a given index in the speed run, or null if the index is invalid.
    /// </summary>
    public LevelConfigData GetSpeedRunStoryLevelAtIndex(int index)
    {
        if (index < 0 || index >= speedRunStoryLevels.Count)
        {
            return null;
        }
        return speedRunStoryLevels[index];
    }
    public LevelConfigData GetSpeedRunExclusiveLevelAtIndex(int index)
    {
        if (index < 0 || index >= speedRunExclusiveLevels.Count)
        {
            return null;
        }
        return speedRunExclusiveLevels[index];
    }
    /// <summary>
    /// Returns the level config for a speed run level at a given index in the speed run, without checking to make sure the index is valid.
    /// </summary>
    public LevelConfigData GetSpeedRunStoryLevelAtIndexUnsafe(int index)
    {
        return speedRunStoryLevels[index];
    }
    public LevelConfigData GetSpeedRunExclusiveLevelAtIndexUnsafe(int index)
    {
        return speedRunExclusiveLevels[index];
    }

    /// <summary>
    /// Returns the proportion of the entire run's collectibles we've collected so far, as a value between 0 and 1.
    /// </summary>
    public float GetRunProgressionPercentage()
    {
        // An empty collectible list counts as complete rather than dividing by zero.
        if (allCollectiblesForCurrentRun.Count <= 0)
        {
            return 1;
        }
        // Assumes every unlocked id belongs to the run, otherwise the value could go above 1.
        return ((float)unlockedCollectibleIds.Count / (float)allCollectiblesForCurrentRun.Count);
    }

    /// <summary>
    /// Returns the proportion of the level's collectibles we've collected on this playthrough, as a value between 0 and 1.
    /// </summary>
    public float GetCurrentLevelProgressionPercentage()
    {
        // A level with no collectibles counts as fully collected.
        if (allCollectiblesForCurrentLevel.Count <= 0)
        {
            return 1;
        }
        int numInLevel = 0;
        for (int i = 0; i < allCollectiblesForCurrentLevel.Count; i ++)
        {
            if (unlockedCollectibleIds.Contains(allCollectiblesForCurrentLevel[i].id))
            {
                numInLevel ++;
            }
        }
        return (float)numInLevel / (float)allCollectiblesForCurrentLevel.Count;
    }

    /// <summary>
    /// Checks if all collectibles have been collected in the current global speed run.
    /// </summary>
    public bool Is100PercentRun()
    {
        if (allCollectiblesForCurrentRun == null)
        {
            return false;
        }
        // An empty run list counts as 100 percent.
        for (int i = 0; i < allCollectiblesForCurrentRun.Count; i ++)
        {
            if (!unlockedCollectibleIds.Contains(allCollectiblesForCurrentRun[i].id))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks if all collectibles have NOT been collected in the current global speed run.
    /// </summary>
    public bool IsAnyPercentRun()
    {
        return !Is100PercentRun();
    }

    /// <summary>
    /// Check if all collectibles for a level have been collected in the current playthrough.
    /// </summary>
    public bool IsCurrentLevel100Percent()
    {
        if (allCollectiblesForCurrentLevel == null)
        {
            return false;
        }
        for (int i = 0; i < allCollectiblesForCurrentLevel.Count; i ++)
        {
            if (!unlockedCollectibleIds.Contains(allCollectiblesForCurrentLevel[i].id))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Checks if all collectibles have NOT been collected in the current global speed run for the current level.
    /// </summary>
    public bool IsCurrentLevelAnyPercent()
    {
        return !IsCurrentLevel100Percent();
    }


    public float GetCurrentGlobalRunTimeForLevel(ELevel level)
    {
        // Returns -1 outside a global speed run; a level not in the story list also gives -1
        // through the index check.
        if (!Singletons.gameMode.isSpeedRun || Singletons.gameMode.isSingleLevel)
        {
            return -1;
        }
        // Story level index doubles as the index into the recorded times.
        int levelMapIndex = GetSpeedRunStoryLevelIndex(level);
        return GetTimeAtGlobalRunIndex(levelMapIndex);
    }

    /// <summary>
    /// Returns the total time of the current run, saved or not, for the current save file.
    /// For single-level speed runs, only the current run time is used.
    /// </summary>
    public float GetCurrentGlobalRunTime(bool withCurrentTime = true)
    {
        float ret = 0;
        if (!Singletons.gameMode.isSpeedRun)
        {
            return ret;
        }
        // If single level speed run, return the current run time if the player has set one
        if (Singletons.gameMode.isSingleLevel)
        {
            // A zero or negative current time means no run time is set yet, so 0 is returned.
            if (withCurrentTime && Singletons.gameMode.currentRunTime > 0)
            {
                return Singletons.gameMode.currentRunTime;
            }
            return ret;
        }
        
        // If it's a global speedrun, get all times added to the run up to the point the run has been completed up to
        for (int i = 0; i < currentGlobalRunTimes.Count; i ++)
        {
            ret += currentGlobalRunTimes[i];
        }
        // Also add current run time if not every level of the run has a recorded time yet (in case we're checking in the middle of a run)
        if (withCurrentTime && currentGlobalRunTimes.Count < speedRunStoryLevels.Count && Singletons.gameMode.currentRunTime > 0)
        {
            ret += Singletons.gameMode.currentRunTime;
        }
        
        return ret;
    }

    // Ghost stuff
    /// <summary>
    /// Gets the ghost recorded for the last full run, and whether a save and an upload were attempted for it.
    /// Returns true if that ghost exists and has valid data.
    /// </summary>
    public bool GetLastGhost(out GhostDataWrapper ghost, out bool didAttemptSave, out EGhostUploadState didAttemptUpload)
    {
        ghost = ghostForLastRun;
        didAttemptSave = wasLastGhostSaved;
        didAttemptUpload = lastGhostUploadAttempt;
        return (ghost != null && ghost.HasValidData());
    }
    /// <summary>
    /// If an upload result was already received, returns an operation already completed and invokes the callback with the result.
    /// Otherwise returns a running operation that invokes the callback when the result comes back, unless it was canceled.
    /// </summary>
    public UnhandledOperation GetLastGhostUploadResult(System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> onUploadFinished)
    {
        // The operation is started straight away so callers always get a running or completed one.
        UnhandledOperation ret = new UnhandledOperation(false);
        ret.Run();
        if (wasLastGhostUploadResultReceived)
        {
            ret.Complete(true);
            onUploadFinished.SafeInvoke(lgScoreUploadResult, lgAttachUploadResult);
        }
        else
        {
            System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> lambda =
                (LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachResult) => {
                    // A canceled operation drops the result but stays subscribed until the
                    // one-time invocation clears the handler.
                    if (ret.wasCanceled)
                    {
                        return;
                    }
                    ret.Complete(true);
                    onUploadFinished.SafeInvoke(scoreResult, attachResult);
                };
            onLastGhostUploaded += lambda;
        }
        return ret;
    }
    /// <summary>
    /// Clears the received upload result, so a result left over from a previous attempt isn't reported again.
    /// </summary>
    public void ResetLastGhostUploadResult()
    {
        wasLastGhostUploadResultReceived = false;
    }

    public void SetLastGhost(GhostDataWrapper ghost)
    {
        ghostForLastRun = ghost;
    }

    public void SetLastGhostSaveState(bool didAttemptSave)
    {
        wasLastGhostSaved = didAttemptSave;
    }

	public void SetLastGhostUploadAttemptState(EGhostUploadState didAttemptUpload)
	{
		lastGhostUploadAttempt = didAttemptUpload;
	}

	public void SetLastGhostUploadResult(LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachResult)
    {
        // The result is stored first so callers asking afterwards get it right away, then the
        // waiting handlers fire once and are cleared.
        wasLastGhostUploadResultReceived = true;
        lgScoreUploadResult = scoreResult;
        lgAttachUploadResult = attachResult;
        LightfallUtilities.SafeInvokeAndNull(ref onLastGhostUploaded, scoreResult, attachResult);
    }

    /// <summary>
    /// Gets the single level ghost recorded during the last full run, and whether a save and an upload were attempted for it.
    /// Returns true if that ghost exists and has valid data.
    /// </summary>
    public bool GetLastSingleLevelGhostFromFullRun(out GhostDataWrapper ghost, out bool didAttemptSave, out EGhostUploadState didAttemptUpload)
    {
        ghost = ghostForLastSingleLevel;
        didAttemptSave = wasLastSingleGhostSaved;
        didAttemptUpload = lastSingleGhostUploadAttempt;
        return (ghost != null && ghost.HasValidData());
    }
    /// <summary>
    /// If an upload result was already received, returns an operation already completed and invokes the callback with the result.
    /// Otherwise returns a running operation that invokes the callback when the result comes back, unless it was canceled.
    /// </summary>
    public UnhandledOperation GetLastSingleGhostUploadResult(System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> onUploadFinished)
    {
        UnhandledOperation ret = new UnhandledOperation(false);
        ret.Run();
        if (wasLastSingleGhostUploadResultReceived)
        {
            ret.Complete(true);
            onUploadFinished.SafeInvoke(lsgScoreUploadResult, lsgAttachUploadResult);
        }
        else
        {
            System.Action<LeaderboardManager.EResult, LeaderboardManager.EResult> lambda =
                (LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachResult) => {
                    if (ret.wasCanceled)
                    {
                        return;
                    }
                    ret.Complete(true);
                    onUploadFinished.SafeInvoke(scoreResult, attachResult);
                };
            onLastSingleGhostUploaded += lambda;
        }
        return ret;
    }
    /// <summary>
    /// Clears the received upload result, so a result left over from a previous attempt isn't reported again.
    /// </summary>
    public void ResetLastSingleGhostUploadResult()
    {
        wasLastSingleGhostUploadResultReceived = false;
    }

    public void SetLastSingleLevelGhostFromFullRun(GhostDataWrapper ghost)
    {
        ghostForLastSingleLevel = ghost;
    }

    public void SetLastSingleLevelGhostSaveState(bool didAttemptSave)
    {
        wasLastSingleGhostSaved = didAttemptSave;
    }

    public void SetLastSingleLevelGhostUploadAttemptState(EGhostUploadState didAttemptUpload)
    {
        lastSingleGhostUploadAttempt = didAttemptUpload;
    }

    public void SetLastSingleGhostUploadResult(LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachResult)
    {
        // Same order as the full-run version: store the result, then fire and clear the waiting
        // handlers.
        wasLastSingleGhostUploadResultReceived = true;
        lsgScoreUploadResult = scoreResult;
        lsgAttachUploadResult = attachResult;
        LightfallUtilities.SafeInvokeAndNull(ref onLastSingleGhostUploaded, scoreResult, attachResult);
    }
}
