/*
 * Keeps one main user's save data and play statistics in step with gameplay, and queues Unity
 * Analytics events to send later. When the main user engages, new progression, settings and stats
 * objects are built and their buffers are loaded through SaveGameManager. Each buffer that fails
 * to load has its data reset. Once every buffer has reported, the component becomes ready,
 * subscribes to level, checkpoint, collectible, death and interaction events, and runs the
 * callbacks queued by WaitUntilLoaded. Gameplay handlers update the current progression slot and
 * per-level stats, save them, upload speed-run times and queue analytics events. Disengaging the
 * user reverses all of this.
 */
using TelmeTra;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

public class SaveGame : MonoBehaviour
{
    public const ulong PROGRESSION_SAVABLE_ID  = 100UL;
    public const ulong PROGRESSION_SLOT_SAVABLE_ID  = 101UL;
    public const ulong SETTINGS_SAVABLE_ID      = 1UL;
    public const ulong STATS_SAVABLE_ID         = 10000UL;

    public const ulong ACHIEVEMENTS_SAVABLE_ID = 20000UL;
    public const ulong LEADERBOARD_SAVABLE_ID = 30000UL;


    public const string PROGRESSION_BUFFER_NAME = "Progression";
    public const string SETTINGS_BUFFER_NAME    = "Settings";
    public const string STATS_BUFFER_NAME       = "Stats";
    public const string ACHIEVEMENTS_BUFFER_NAME = "Achievements";
    public const string LEADERBOARD_BUFFER_NAME = "Leaderboard";

    /// <summary>
    /// Callbacks queued by WaitUntilLoaded while no data is ready. The field is static, so the
    /// queue is shared by every instance, and it is handed by reference to the helper in
    /// OnAllBuffersLoaded.
    /// </summary>
    private static Action onReady;

    public static event Action<SaveGame> onReadyStateChanged;
    public static event Action<ELoadResult> onProgressionLoaded;
    public static event Action<ELoadResult> onSettingsLoaded;
    public static event Action<ELoadResult> onStatsLoaded;

    /// <summary>
    /// Each value maps to one case in FireBatchedAnalytics. The metaData stored with it is a
    /// Vector3 for DeathLocation, a string for UserId, and a string-to-object dictionary for every
    /// other value.
    /// </summary>
    private enum EAnalyticsEventType
    {
        DeathLocation,
        StartLevel,
        ReachCheckpoint,
        EndLevel,
        CollectNewCollectible,
        DieWithCollectible,
        DieNearCollectible,
        UserId
    }

    /// <summary>
    /// One queued analytics call, held until FireBatchedAnalytics sends it. metaData is cast back
    /// to the type its event type expects, so the two must match when an event is queued.
    /// </summary>
    private class AnalyticsEvent
    {
        public EAnalyticsEventType type;
        public object metaData;

        public AnalyticsEvent(EAnalyticsEventType type, object metaData)
        {
            this.type = type;
            this.metaData = metaData;
        }
    }

    [NonSerialized]
    private List<Collectible> collectiblesBeingCarried;

    /// <summary>
    /// Callbacks waiting for the carried collectibles to be collected. They run once, after the
    /// next CollectCarriedCollectibles call.
    /// </summary>
    private Action onCollect;

    /// <summary>
    /// Time.time at which the current level's timer started, or -1 when no timer is running, as in
    /// a menu scene. Checkpoint and level-end handlers derive the elapsed play time from it.
    /// </summary>
    private float currentLevelStart;
    /// <summary>
    /// Play time already spent in the level before the starting checkpoint was reached, set through
    /// SetLevelStartPlayTime. -1 means none; the value is reset to -1 at each level end.
    /// </summary>
    private float playTimeAtLevelStart;

    private bool isWaitingForNox;
    private bool wantsToSaveStatsOnBlackScreen;
    private int numDeathsForCurrentLevel;
    private LightFallStatsData.LevelSpecificStats currentLevelStats;

    public int maxDeathLocationsInStats = 1000;
    public int maxRunTimesInStats = 1000;

    /// <summary>
    /// Pending analytics calls, in the order they were queued. Events that fail to send stay here
    /// until a later flush.
    /// </summary>
    private List<AnalyticsEvent> batchedAnalytics = new List<AnalyticsEvent>();

    private const string DEATH_LOCATION_ANALYTICS_EVENT = "DeathLocation";
    private const string START_LEVEL_ANALYTICS_EVENT = "StartLevel";
    private const string REACH_CHECKPOINT_ANALYTICS_EVENT = "ReachCheckpoint";
    private const string END_LEVEL_ANALYTICS_EVENT = "EndLevel";
    private const string COLLECT_COLLECTIBLE_ANALYTICS_EVENT = "CollectNewCollectible";
    private const string DIE_WITH_COLLECTIBLE_ANALYTICS_EVENT = "DieWithCollectible";
    private const string DIE_NEAR_COLLECTIBLE_ANALYTICS_EVENT = "DieNearCollectible";

    public bool isReady { get; private set; }
    public CrossPlatformUser user { get; private set; }
    
    public StoryProgressionData currentProgressionSlot { get { return progression.current; } }
    public LightFallProgression progression { get; private set; }
    public LightFallSettings settings { get; private set; }
    public LightFallStatsData stats { get; private set; }

    /// <summary>
    /// Sets up the carried list and marks both timers as unset before Start can trigger any handler
    /// that reads them.
    /// </summary>
    void Awake()
    {
        collectiblesBeingCarried = new List<Collectible>();
        currentLevelStart = -1;
        playTimeAtLevelStart = -1;
        isWaitingForNox = false;
    }

    /// <summary>
    /// The current main user may already be engaged before this subscribes, and that event will not
    /// fire again. The main user is therefore handled directly here.
    /// </summary>
    private void Start()
    {
        SaveGameManager.onFinishLoading += OnFinishLoadingBuffer;
        CrossPlatformUser.onUserEngaged += OnUserEngaged;
        CrossPlatformUser.onUserDisengaged += OnUserDisengaged;

        if (CrossPlatformUser.MainUser.IsValidSafe() && CrossPlatformUser.MainUser.IsEngaged())
        {
            OnUserEngaged(CrossPlatformUser.MainUser);
        }
    }

    /// <summary>
    /// The events are static, so they would keep referencing this object after it is destroyed
    /// unless removed here.
    /// </summary>
    private void OnDestroy()
    {
        StopTrackingEvents();

        SaveGameManager.onFinishLoading -= OnFinishLoadingBuffer;
        CrossPlatformUser.onUserEngaged -= OnUserEngaged;
        CrossPlatformUser.onUserDisengaged -= OnUserDisengaged;
    }

    /// <summary>
    /// Only the main user is tracked. If the same user engages again, nothing happens. If a
    /// different user engages, the previous one is disengaged first, so its savables are
    /// invalidated before new ones are generated and loaded.
    /// </summary>
    private void OnUserEngaged(CrossPlatformUser user)
    {
        if (!user.IsMainUser())
        {
            return;
        }

        if (this.user == user)
        {
            return;
        }

        if (this.user != null)
        {
            OnUserDisengaged(this.user);
        }

        this.user = user;

        // The user id is queued rather than sent, so it goes out with the next flush.
        BatchAnalyticsCall(EAnalyticsEventType.UserId, user.GetUID());

        GenerateSavables();
    }

    /// <summary>
    /// Ignores any user other than the tracked one. Listeners see isReady go false with no user,
    /// and the next ready state arrives only after a new engage and a full load.
    /// </summary>
    private void OnUserDisengaged(CrossPlatformUser user)
    {
        if (user != this.user)
        {
            return;
        }

        InvalidateSavables();

        this.user = null;
        isReady = false;
        onReadyStateChanged.SafeInvoke(this);
    }

    /// <summary>
    /// Creates fresh savables for the current user and starts loading every buffer. Per-buffer
    /// results arrive through OnFinishLoadingBuffer, and the final callback makes the component
    /// ready.
    /// </summary>
    private void GenerateSavables()
    {
        progression = new LightFallProgression(user);
        settings = new LightFallSettings(user);
        stats = new LightFallStatsData(user);

        SaveGameManager.LoadAllBuffers(user, false, OnAllBuffersLoaded);
    }

    /// <summary>
    /// Tracking is stopped first, so no gameplay handler touches the savables while they are torn
    /// down. Each progression slot is unregistered before the progression that holds it.
    /// </summary>
    private void InvalidateSavables()
    {
        StopTrackingEvents();

        SaveGameManager.UnloadAllBuffers(user);

        if (progression != null)
        {
            for (int i = 0, count = progression.GetNumSlots(); i < count; ++i)
            {
                progression.GetSlot(i).UnregisterFromSaveGame();
            }

            progression.UnregisterFromSaveGame();
            progression = null;
        }

        if (settings != null)
        {
            settings.UnregisterFromSaveGame();
        }

        settings = null;

        if (stats != null)
        {
            stats.UnregisterFromSaveGame();
        }

        stats = null;
    }

    /// <summary>
    /// Routes a finished buffer load by comparing its name with the bufferName of each savable.
    /// Loads for any other user are ignored, since their savables are not the ones held here.
    /// </summary>
    private void OnFinishLoadingBuffer(ELoadResult result, CrossPlatformUser user, string buffer)
    {
        if (this.user != user)
        {
            return;
        }

        if (buffer == progression.bufferName)
        {
            OnProgressionLoaded(result);
        }
        else if (buffer == settings.bufferName)
        {
            OnSettingsLoaded(result);
        }
        else if (buffer == stats.bufferName)
        {
            OnStatsLoaded(result);
        }
    }

    /// <summary>
    /// On any result other than Success, progression falls back to reset data, so the game
    /// continues with fresh progress. Listeners still receive the original result.
    /// </summary>
    private void OnProgressionLoaded(ELoadResult result)
    {
        if (result != ELoadResult.Success)
        {
            progression.ResetData();
        }

        onProgressionLoaded.SafeInvoke(result);
    }

    /// <summary>
    /// Failed settings are reset and then applied again, so the runtime uses the default values
    /// rather than whatever was active before.
    /// </summary>
    private void OnSettingsLoaded(ELoadResult result)
    {
        if (result != ELoadResult.Success)
        {
            settings.ResetData();
            settings.ApplyAllSettings();
        }

        onSettingsLoaded.SafeInvoke(result);
    }

    private void OnStatsLoaded(ELoadResult result)
    {
        if (result != ELoadResult.Success)
        {
            stats.ResetData();
        }

        onStatsLoaded.SafeInvoke(result);
    }

    /// <summary>
    /// Ready is set however the combined load went, since failed buffers were already reset in the
    /// per-buffer handlers. Tracking starts before listeners are notified. Queued WaitUntilLoaded
    /// callbacks run last.
    /// </summary>
    private void OnAllBuffersLoaded(ELoadResult result)
    {
        isReady = true;

        StartTrackingEvents();

        onReadyStateChanged.SafeInvoke(this);

        LightfallUtilities.SafeInvokeAndNull(ref onReady);
    }

    /// <summary>
    /// Progression and Stats both register immediately, for a level that may already be loaded.
    /// </summary>
    private void StartTrackingEvents()
    {
        Progression_RegisterEvents();
        Settings_RegisterEvents();
        Stats_RegisterEvents();
    }

    private void StopTrackingEvents()
    {
        Progression_UnregisterEvents();
        Settings_UnregisterEvents();
        Stats_UnregisterEvents();
    }

    public bool IsCarryingCollectibles()
    {
        return collectiblesBeingCarried.Count > 0;
    }

    public int NumCarriedCollectibles()
    {
        return collectiblesBeingCarried.Count;
    }

    /// <summary>
    /// Lets a caller collect whatever is still carried before a level ends. Does nothing when the
    /// player carries nothing.
    /// </summary>
    public void CollectCarriedCollectiblesPreLevelEnd()
    {
        if (IsCarryingCollectibles())
        {
            CollectCarriedCollectibles(null);
        }
    }

    /// <summary>
    /// Unlocks every carried collectible at the given checkpoint (null at level end), then clears
    /// the list and runs the onCollect waiters. Progression is saved only if something was actually
    /// carried. The save is deferred until the savables are loaded.
    /// </summary>
    void CollectCarriedCollectibles(Checkpoint cp)
    {
        bool didCollect = collectiblesBeingCarried.Count > 0;

        for (int i = 0; i < collectiblesBeingCarried.Count; ++i)
        {
            collectiblesBeingCarried[i].Unlock(cp, true);
        }

        collectiblesBeingCarried.Clear();

        LightfallUtilities.SafeInvokeAndNull(ref onCollect);

        if (didCollect)
        {
            WaitUntilLoaded(() => progression.Save(Progression_OnSaved));
        }
    }

    /// <summary>
    /// These overloads resolve the slot through Singletons.saveGame rather than this instance, and
    /// then share the StoryProgressionData version.
    /// </summary>
    public string GetCollectibleProgressString(ECollectibleType type, ELevel level = ELevel.NONE)
    {
        return GetCollectibleProgressString(Singletons.saveGame.currentProgressionSlot, type, level);
    }

    public string GetCollectibleProgressString(int saveSlot, ECollectibleType type, ELevel level = ELevel.NONE)
    {
        return GetCollectibleProgressString(Singletons.saveGame.progression.GetSlot(saveSlot), type, level);
    }

    /// <summary>
    /// Formats as "progress / count". For example, 3 of 4 matching collectibles unlocked gives "3 /
    /// 4". A null slot gives the fixed text "00/00".
    /// </summary>
    public string GetCollectibleProgressString(StoryProgressionData slot, ECollectibleType type, ELevel level = ELevel.NONE)
    {
        if(slot == null)
        {
            return "00/00";
        }

        int progress;
        int count;
        GetCollectibleProgress(slot, type, level, out progress, out count);
        return (progress + " / " + count);
    }

    public void GetCollectibleProgress(ECollectibleType type, ELevel level, out int progress, out int count)
    {
        GetCollectibleProgress(Singletons.saveGame.currentProgressionSlot, type, level, out progress, out count);
    }

    /// <summary>
    /// Counts collectibles of the given type, and how many of them the slot has unlocked. Both
    /// outputs are 0 when the slot is null.
    /// </summary>
    public void GetCollectibleProgress(StoryProgressionData slot, ECollectibleType type, ELevel level, out int progress, out int count)
    {
        progress = 0;
        count = 0;

        if (slot == null)
        {
            return;
        }

        List<StoryData.CollectibleData> collectibles = null;
        // NONE and Max both mean every level. The full list is copied because RemoveAll below
        // edits its list in place, and that would otherwise change the list returned by StoryData.
        if (level == ELevel.NONE || level == ELevel.Max)
        {
            List<StoryData.CollectibleData> collectibleList = StoryData.GetAllCollectibles();
            collectibles = new List<StoryData.CollectibleData>(collectibleList.Count);
            collectibles.AddRange(collectibleList);
        }
        else
        {
            StoryData.GetCollectibles(level, ref collectibles);
        }

        // Keeps only the requested type. For example, from 10 collectibles with 4 of this type, 3
        // of them unlocked, progress ends as 3 and count as 4.
        collectibles.RemoveAll(c => !(c.type == type));
        for (int i = 0; i < collectibles.Count; ++i)
        {
            if (slot.IsCollectibleUnlocked(collectibles[i].id))
            {
                progress += 1;
            }
        }

        count = collectibles.Count;
    }

    /// <summary>
    /// Must be called before the level's Stats_OnLevelLoaded to take effect. That handler uses the
    /// value only when the level is loaded at a checkpoint.
    /// </summary>
    public void SetLevelStartPlayTime(float playTimeAtStartCheckpoint)
    {
        playTimeAtLevelStart = playTimeAtStartCheckpoint;
    }

    public void CollectNewCollectible(Collectible collectible, Checkpoint checkpoint)
    {
        BatchAnalyticsCall(EAnalyticsEventType.CollectNewCollectible, GetCollectibleEventDict(collectible, checkpoint));
    }

    public void DieNearCollectible(Collectible collectible)
    {
        BatchAnalyticsCall(EAnalyticsEventType.DieNearCollectible, GetCollectibleDeathEventDict(collectible));
    }

    public void DieWithCollectible(Collectible collectible)
    {
        BatchAnalyticsCall(EAnalyticsEventType.DieWithCollectible, GetCollectibleDeathEventDict(collectible));
    }

    /// <summary>
    /// Sends whatever is still queued before the application closes.
    /// </summary>
    void OnApplicationQuit()
    {
        FireBatchedAnalytics();
    }

    public LightFallStatsData.LevelSpecificStats GetStatsForCurrentLevel()
    {
        // When a singleton is missing, the level is found through LevelManager.FindCurrentLevel
        // and the difficulty falls back to Normal.
        return GetStatsForLevel((Singletons.levelManager != null ? Singletons.levelManager.currentLevel.ToString() : LevelManager.FindCurrentLevel().ToString()), Singletons.gameMode != null ? Singletons.gameMode.difficulty : EDifficulty.Normal);
    }

    public LightFallStatsData.LevelSpecificStats GetStatsForLevel(string level, EDifficulty difficulty)
    {
        return stats.GetStatsForLevel(level, difficulty);
    }

    public List<LightFallStatsData.LevelSpecificStats> GetAllStats()
    {
        return stats.GetAllStats();
    }

    public float GetBestGlobalRunTime(EDifficulty difficulty, bool isAnyPct)
    {
        return stats.GetBestGlobalRunTime(difficulty, isAnyPct);
    }

    /// <summary>
    /// Runs the callback at once when nothing is carried. Otherwise it runs on the next
    /// CollectCarriedCollectibles call, after the carried collectibles are unlocked.
    /// </summary>
    public void WaitUntilCollectiblesAreCollected(Action callback)
    {
        if (IsCarryingCollectibles())
        {
            onCollect += callback;
        }
        else
        {
            callback.SafeInvoke();
        }
    }

    /// <summary>
    /// Runs the callback at once when ready. Otherwise it is queued on the static onReady list and
    /// runs after the next full buffer load.
    /// </summary>
    public void WaitUntilLoaded(Action callback)
    {
        if (isReady)
        {
            callback.SafeInvoke();
        }
        else
        {
            onReady += callback;
        }
    }

    public GhostDataForLevel GetGhostForLevel(ELevel level, EDifficulty difficulty, bool isAnyPct)
    {
        LightFallStatsData.LevelSpecificStats levelStats = GetStatsForLevel(level.ToString(), difficulty);
        return levelStats.GetGhost(isAnyPct);
    }

    public void SetGhostForLevel(GhostDataForLevel ghost, ELevel level, EDifficulty difficulty, bool isAnyPct)
    {
        LightFallStatsData.LevelSpecificStats levelStats = GetStatsForLevel(level.ToString(), difficulty);
        levelStats.SetGhost(ghost, isAnyPct);
    }

    public void SetFullRunGhost(GhostCollection collection, EDifficulty difficulty, bool isAnyPct)
    {
        stats.SetFullSpeedRunGhosts(collection, difficulty, isAnyPct);
    }

    #region Progression

    /// <summary>
    /// Progression_OnLevelLoaded is called directly because the buffers can finish loading after
    /// the current level has already loaded. Without this call, that level would get no StartLevel
    /// and no death subscription.
    /// </summary>
    private void Progression_RegisterEvents()
    {
        Singletons.levelManager.onLevelLoaded += Progression_OnLevelLoaded;
        Singletons.levelManager.onLevelEnd_BlackFade += Progression_OnLevelUnloaded;

        LevelManager.onReachedLevelEnd += Progression_OnReachedLevelEnd;
        Checkpoint.onInitialActivation += Progression_OnCheckpoint;
        Checkpoint.onCollect += Progression_OnCollectOnCheckpoint;

        Collectible.onPickUp += Progression_OnCollectiblePickUp;
        Collectible.onUnlocked += Progression_OnCollectibleUnlocked;

        Progression_OnLevelLoaded();
    }

    /// <summary>
    /// Level manager and noxState can already be gone, for instance during OnDestroy, so they are
    /// null-checked. The static events are always removed.
    /// </summary>
    private void Progression_UnregisterEvents()
    {
        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= Progression_OnLevelLoaded;
            Singletons.levelManager.onLevelEnd_BlackFade -= Progression_OnLevelUnloaded;
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= Progression_OnPlayerDeath;
        }

        LevelManager.onReachedLevelEnd -= Progression_OnReachedLevelEnd;
        Checkpoint.onInitialActivation -= Progression_OnCheckpoint;
        Checkpoint.onCollect -= Progression_OnCollectOnCheckpoint;

        Collectible.onPickUp -= Progression_OnCollectiblePickUp;
        Collectible.onUnlocked -= Progression_OnCollectibleUnlocked;
    }

    /// <summary>
    /// Starts the level in the current slot and saves it. The death handler is removed before it is
    /// added, so loading several levels never subscribes it twice.
    /// </summary>
    private void Progression_OnLevelLoaded()
    {
        currentProgressionSlot.StartLevel(Singletons.levelManager.currentLevel, Singletons.gameMode.difficulty);
        progression.Save(Progression_OnSaved);
        
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= Progression_OnPlayerDeath;
            Singletons.noxState.onDeath += Progression_OnPlayerDeath;
        }
    }
    
    /// <summary>
    /// Collectibles still carried at the level end are unlocked with no checkpoint. The death
    /// handler is then removed, so a later death cannot clear collectibles from a finished level.
    /// </summary>
    private void Progression_OnReachedLevelEnd()
    {
        currentProgressionSlot.FinishLevel(Singletons.levelManager.currentLevel);

        if (IsCarryingCollectibles())
        {
            CollectCarriedCollectibles(null);
        }
        
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= Progression_OnPlayerDeath;
        }
    }
    
    private void Progression_OnLevelUnloaded()
    {
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= Progression_OnPlayerDeath;
        }
    }

    /// <summary>
    /// Elapsed time is 0 when no timer is running. LevelPlayTime is left out of the event when the
    /// elapsed time is not above zero.
    /// </summary>
    private void Progression_OnCheckpoint(Checkpoint cp)
    {
        var time = currentLevelStart >= 0 ? (Time.time - currentLevelStart) : 0f;
        currentProgressionSlot.SetCheckpoint(Singletons.levelManager.currentLevel, cp.id, time);

        if (cp != null)
        {
            var eventDict = GetLevelEventDict();
            if (!time.IsApproxOrLess(0f))
            {
                eventDict.Add("LevelPlayTime", time);
            }
            eventDict.Add("CheckpointId", cp.id);
            BatchAnalyticsCall(EAnalyticsEventType.ReachCheckpoint, eventDict);
        }

        progression.Save(Progression_OnSaved);
    }

    private void Progression_OnCollectiblePickUp(Collectible collectible)
    {
        collectiblesBeingCarried.Add(collectible);
    }

    private void Progression_OnCollectibleUnlocked(Collectible collectible)
    {
        currentProgressionSlot.UnlockCollectible((int) collectible.id);
    }

    private void Progression_OnCollectOnCheckpoint(Checkpoint cp)
    {
        CollectCarriedCollectibles(cp);
    }

    /// <summary>
    /// Dying loses every collectible not yet collected at a checkpoint.
    /// </summary>
    private void Progression_OnPlayerDeath()
    {
        collectiblesBeingCarried.Clear();
    }

    private void Progression_OnSaved(ESaveResult result)
    {
        if (result != ESaveResult.Success)
        {
        }
    }

    #endregion Progression

    #region Settings

    private void Settings_RegisterEvents()
    {

    }

    private void Settings_UnregisterEvents()
    {

    }

    #endregion Settings

    #region Stats

    /// <summary>
    /// Speed-run levels are refreshed before the level handler runs, since Stats_OnLevelLoaded
    /// reads the first speed-run level.
    /// </summary>
    private void Stats_RegisterEvents()
    {
        Singletons.speedRunProgression.RefreshSpeedRunLevelsOnce();

        Blox.onInteraction += Stats_OnBloxInteraction;

        Singletons.levelManager.onLevelLoaded += Stats_OnLevelLoaded;
        Singletons.levelManager.onLevelEnd_BlackFade += Stats_OnLevelEnded;

        Stats_OnLevelLoaded();
    }

    private void Stats_UnregisterEvents()
    {
        Blox.onInteraction -= Stats_OnBloxInteraction;

        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelLoaded -= Stats_OnLevelLoaded;
            Singletons.levelManager.onLevelEnd_BlackFade -= Stats_OnLevelEnded;
        }

        Stats_CleanUpNoxDeathEvents();

        Stats_CleanUpSpeedRunEvents();
        Stats_CleanUpStoryEvents();
    }

    /// <summary>
    /// noxState may not exist yet when a level loads. The update loop polls until it does, and
    /// isWaitingForNox stops a second poll from being added.
    /// </summary>
    private void Stats_ListenToNoxDeath()
    {
        if (isWaitingForNox)
        {
            return;
        }

        isWaitingForNox = true;
        Singletons.gameUpdate.onUpdate += Stats_CheckIfNoxIsInit;
    }

    /// <summary>
    /// Stops both the polling and the death subscription, whichever is active. It is safe to call
    /// when neither is active.
    /// </summary>
    private void Stats_CleanUpNoxDeathEvents()
    {
        isWaitingForNox = false;
        if (Singletons.gameUpdate != null)
        {
            Singletons.gameUpdate.onUpdate -= Stats_CheckIfNoxIsInit;
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= Stats_OnNoxDeath;
        }
    }

    /// <summary>
    /// Runs every update until noxState appears, then swaps polling for a single death
    /// subscription.
    /// </summary>
    private void Stats_CheckIfNoxIsInit(float deltaTime)
    {
        if(Singletons.noxState == null)
        {
            return;
        }

        isWaitingForNox = false;
        Singletons.gameUpdate.onUpdate -= Stats_CheckIfNoxIsInit;
        Singletons.noxState.onDeath += Stats_OnNoxDeath;
    }

    private void Stats_ListenToSpeedRunEvents()
    {
        LevelManager.onReachedLevelEnd += Stats_OnReachedSpeedRunEnd;
    }

    private void Stats_CleanUpSpeedRunEvents()
    {
        LevelManager.onReachedLevelEnd -= Stats_OnReachedSpeedRunEnd;
    }

    private void Stats_ListenToStoryEvents()
    {
        LevelManager.onReachedLevelEnd += Stats_OnReachedStoryLevelEnd;
    }

    private void Stats_CleanUpStoryEvents()
    {
        LevelManager.onReachedLevelEnd -= Stats_OnReachedStoryLevelEnd;
    }

    /// <summary>
    /// Caches the stats for this level and difficulty, starts the timer, queues StartLevel, and
    /// listens for the matching level-end event. Menu scenes only clear the timer.
    /// </summary>
    private void Stats_OnLevelLoaded()
    {
        currentLevelStats = GetStatsForLevel(Singletons.levelManager.currentLevel.ToString(), Singletons.gameMode.difficulty);

        if (!Singletons.startup.isMenuScene)
        {
            int checkpointId = (Singletons.levelManager != null && Singletons.levelManager.loadData != null && Singletons.levelManager.loadData.checkpointId > 0) ? Singletons.levelManager.loadData.checkpointId : 0;
            // When resuming at a checkpoint with a stored play time, the start is moved back. For
            // example, 120 s stored at Time.time 500 gives a start of 380, so at 530 the level
            // reads 150 s.
            if (checkpointId > 0 && playTimeAtLevelStart.IsApproxOrMore(0f))
            {
                // If the playtime at level start was stored, we skip forward to continue the timer
                currentLevelStart = Time.time - playTimeAtLevelStart;
            }
            else
            {
                currentLevelStart = Time.time;
            }

            var eventDict = GetLevelEventDict();
            eventDict.Add("CheckpointId", checkpointId);
            BatchAnalyticsCall(EAnalyticsEventType.StartLevel, eventDict);

            // Speed runs and story play listen to the same level-end event with different
            // handlers, and only one is added per load. Reaching the first speed-run level in a
            // multi-level run starts the global run.
            if (Singletons.gameMode.isSpeedRun)
            {
                Stats_ListenToSpeedRunEvents();
                LevelConfigData firstSpeedRunLevel = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndexUnsafe(0);
                if (!Singletons.gameMode.isSingleLevel && firstSpeedRunLevel != null && firstSpeedRunLevel.Level() == Singletons.levelManager.currentLevel)
                {
                    GameMode.StartGlobalRun();
                }
            }
            else
            {
                Stats_ListenToStoryEvents();
            }
        
            Stats_ListenToNoxDeath();
        }
        else
        {
            currentLevelStart = -1;
        }
    }

    /// <summary>
    /// At the black fade, stats are saved, the stored checkpoint play time is dropped, every
    /// per-level listener is removed and the analytics queue is flushed.
    /// </summary>
    private void Stats_OnLevelEnded()
    {
        stats.Save(Stats_OnSaved);
        playTimeAtLevelStart = -1;

        Stats_CleanUpNoxDeathEvents();

        Stats_CleanUpSpeedRunEvents();
        Stats_CleanUpStoryEvents();

        FireBatchedAnalytics();
    }

    private void Stats_OnReachedStoryLevelEnd()
    {
        // Passes -1 when no timer is running. TrackLevelCompletion then omits LevelPlayTime.
        TrackLevelCompletion(currentLevelStart >= 0 ? (Time.time - currentLevelStart) : -1);
    }

    private void Stats_OnReachedSpeedRunEnd()
    {
        TrackSpeedRunEnd();
    }

    /// <summary>
    /// Deaths are flushed at once instead of waiting for the level end.
    /// </summary>
    private void Stats_OnNoxDeath()
    {
        TrackDeath();
        FireBatchedAnalytics();
    }

    private void Stats_OnSaved(ESaveResult result)
    {
        if(result != ESaveResult.Success)
        {
        }
    }

    void Stats_OnBloxInteraction(Blox.Interaction args)
    {
        TrackBloxInteraction(args);
    }

    /// <summary>
    /// Records the completion with the game mode's death count in the cached level stats. The
    /// second argument is true only outside speed runs. An EndLevel event is queued with the time
    /// when that time is positive.
    /// </summary>
    private void TrackLevelCompletion(float time)
    {
        currentLevelStats.CompleteLevel(Singletons.gameMode.deathCount, !Singletons.gameMode.isSpeedRun);

        var eventDict = GetLevelEventDict();
        if (!time.IsApproxOrLess(0f))
        {
            eventDict.Add("LevelPlayTime", time);
        }

        BatchAnalyticsCall(EAnalyticsEventType.EndLevel, eventDict);
    }

    private void TrackDeath()
    {
        Vector3 deathLocation = Singletons.noxController.transform.position;
        BatchAnalyticsCall(EAnalyticsEventType.DeathLocation, deathLocation);
    }

    /// <summary>
    /// A run time at or below zero is ignored. In a multi-level run the time is added to the global
    /// run. The level and difficulty are captured before deferring, because the work waits until
    /// carried collectibles are collected and must still refer to this level.
    /// </summary>
    private void TrackSpeedRunEnd()
    {
        if (Singletons.gameMode.currentRunTime.IsApproxOrLess(0f))
        {
            return;
        }

        currentLevelStats.CompleteLevel(Singletons.gameMode.deathCount, false);
        float current = Singletons.gameMode.currentRunTime;
        
        if(!Singletons.gameMode.isSingleLevel)
        {
            Singletons.speedRunProgression.AddCompletionTimeToGlobalRun(current);
        }

        ELevel level = Singletons.levelManager.currentLevel;
        EDifficulty difficulty = Singletons.gameMode.difficulty;
        WaitUntilCollectiblesAreCollected(delegate ()
        {
            bool isAnyPct = Singletons.speedRunProgression.IsCurrentLevelAnyPercent();
            float pb = currentLevelStats.GetBestSpeedRunTime(isAnyPct);
            GameMode.FinishSpeedRunLevel(level, current, pb);

            TrackLevelCompletion(current);
            UploadToCurrentLevelLeaderboard(current, level, difficulty, isAnyPct);

            // The global run ends once it holds a time for every speed-run story level. With 8
            // such levels, the 8th completion triggers the global finish and the full-run upload.
            if (!Singletons.gameMode.isSingleLevel && Singletons.speedRunProgression.GetNumTimesInGlobalRun() >= Singletons.speedRunProgression.GetNumSpeedRunStoryLevels())
            {
                bool anyPct = Singletons.speedRunProgression.IsAnyPercentRun();

                float finalCurrent = Singletons.speedRunProgression.GetCurrentGlobalRunTime();
                float finalBest = GetBestGlobalRunTime(difficulty, anyPct);
                GameMode.FinishGlobalRun(finalCurrent, finalBest);
                
                UpdateGlobalLeaderboard(finalCurrent, anyPct);
            }
        });
    }

    /// <summary>
    /// Uploads the level time, with a ghost when one can be produced, and records the attempt state
    /// and result. Single-level runs also write them to the global ghost slots. The per-level slots
    /// are always written.
    /// </summary>
    private void UploadToCurrentLevelLeaderboard(float current, ELevel level, EDifficulty difficulty, bool isAnyPct)
    {
        Action<EGhostUploadState> AttemptResultSetter = (EGhostUploadState uState) => 
        {
            if (Singletons.gameMode.isSingleLevel)
            {
                Singletons.speedRunProgression.SetLastGhostUploadAttemptState(uState);
                Singletons.speedRunProgression.ResetLastGhostUploadResult();
            }

            Singletons.speedRunProgression.SetLastSingleLevelGhostUploadAttemptState(uState);
            Singletons.speedRunProgression.ResetLastSingleGhostUploadResult();
        };

        Action<LeaderboardManager.EResult, LeaderboardManager.EResult> ResultSetter = (LeaderboardManager.EResult scrResult, LeaderboardManager.EResult attchResult) => 
        {
            if (Singletons.gameMode.isSingleLevel)
            {
                Singletons.speedRunProgression.SetLastGhostUploadResult(scrResult, attchResult);
            }

            Singletons.speedRunProgression.SetLastSingleGhostUploadResult(scrResult, attchResult);
        };

        // No leaderboard, no level config, or a level that cannot be speed-run standalone each end
        // the upload with InvalidData and NotAllowed, and no score is sent.
        LeaderboardData data = ELeaderboardsMap.GetData(level, difficulty, isAnyPct);
        if(data == null)
        {
            AttemptResultSetter.Invoke(EGhostUploadState.InvalidData);
            ResultSetter.Invoke(LeaderboardManager.EResult.NotAllowed, LeaderboardManager.EResult.NotAllowed);
            return;
        }

        LevelConfigData levelData = ELevelsMap.GetData(level);
        if(levelData == null)
        {
            AttemptResultSetter.Invoke(EGhostUploadState.InvalidData);
            ResultSetter.Invoke(LeaderboardManager.EResult.NotAllowed, LeaderboardManager.EResult.NotAllowed);
            return;
        }

        if(!levelData.CanSpeedRunAsStandalone())
        {
            AttemptResultSetter.Invoke(EGhostUploadState.InvalidData);
            ResultSetter.Invoke(LeaderboardManager.EResult.NotAllowed, LeaderboardManager.EResult.NotAllowed);
            return;
        }

        byte[] ghostData;
        EGhostUploadState ghostDataState;
        // Without a ghost singleton there is no ghost data, but the score upload below still goes
        // ahead with null data.
        if (Singletons.ghost != null)
        {
            ghostData = levelData.GetGhostDataForUpload(Singletons.ghost.ghostForCurrentRun, out ghostDataState);
        }
        else
        {
            ghostData = null;
            ghostDataState = EGhostUploadState.InvalidData;
        }

        AttemptResultSetter.Invoke(ghostDataState);

        LeaderboardManager.GetInstance().UpdateScore(user, data.LeaderboardId(), ApplicationData.GetInstance().speedRunVersion, current, ghostData, delegate (LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachmentResult)
        {
            ResultSetter(scoreResult, attachmentResult);
        });
    }

    /// <summary>
    /// The NONE level config stands for the full run. When it is missing or is not a full speed
    /// run, the global slots record InvalidData and NotAllowed and nothing is uploaded.
    /// </summary>
    private void UpdateGlobalLeaderboard(float current, bool isAnyPct)
    {
        LevelConfigData globalLevelData = ELevelsMap.GetData(ELevel.NONE);
        if(globalLevelData == null || !globalLevelData.IsFullSpeedRun())
        {
            Singletons.speedRunProgression.SetLastGhostUploadAttemptState(EGhostUploadState.InvalidData);
            Singletons.speedRunProgression.ResetLastGhostUploadResult();
            Singletons.speedRunProgression.SetLastGhostUploadResult(LeaderboardManager.EResult.NotAllowed, LeaderboardManager.EResult.NotAllowed);
            return;
        }

        // Any-percent runs use FullRun or FullRun_HM, other runs use the _Complete boards, and
        // Hard difficulty picks the HM variants. The difficulty here is read live from the game
        // mode.
        ELeaderboardId leaderboardId;
        if (isAnyPct)
        {
            if (Singletons.gameMode.difficulty == EDifficulty.Hard)
            {
                leaderboardId = ELeaderboardId.FullRun_HM;
            }
            else
            {
                leaderboardId = ELeaderboardId.FullRun;
            }
        }
        else if (Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            leaderboardId = ELeaderboardId.FullRun_HM_Complete;
        }
        else
        {
            leaderboardId = ELeaderboardId.FullRun_Complete;
        }


        byte[] ghostData;
        EGhostUploadState ghostDataState;
        if (Singletons.ghost != null)
        {
            ghostData = globalLevelData.GetGhostDataForUpload(Singletons.ghost.ghostForCurrentRun, out ghostDataState);
        }
        else
        {
            ghostData = null;
            ghostDataState = EGhostUploadState.InvalidData;
        }

        Singletons.speedRunProgression.SetLastGhostUploadAttemptState(ghostDataState);
        Singletons.speedRunProgression.ResetLastGhostUploadResult();

        LeaderboardManager.GetInstance().UpdateScore(user, leaderboardId, ApplicationData.GetInstance().speedRunVersion, current, ghostData, delegate (LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachmentResult)
        {
            Singletons.speedRunProgression.SetLastGhostUploadResult(scoreResult, attachmentResult);
            
        });
    }

    /// <summary>
    /// Every interaction is counted. Block also counts a shield block, Attack and Destroy are
    /// tracked by the interaction's type, and other modes are only counted.
    /// </summary>
    private void TrackBloxInteraction(Blox.Interaction args)
    {
        stats.GetBloxStats().AddInteraction();

        if (args.interaction == EInteractionMode.Block)
        {
            stats.GetBloxStats().AddShieldBlock();
        }
        else if (args.interaction == EInteractionMode.Attack || args.interaction == EInteractionMode.Destroy)
        {
            stats.TrackAttack(args.type);
        }
    }

    #endregion Stats

    #region Analytics

    /// <summary>
    /// Common fields for level events. When the singletons are missing, the level comes from
    /// FindCurrentLevel, SpeedRun is false and Difficulty is Normal.
    /// </summary>
    private Dictionary<string, object> GetLevelEventDict()
    {
        var eventDict = new Dictionary<string, object>();
        eventDict.Add("Level", Singletons.levelManager != null ? Singletons.levelManager.currentLevel.ToString() : LevelManager.FindCurrentLevel().ToString());
        eventDict.Add("SpeedRun", Singletons.gameMode != null ? Singletons.gameMode.isSpeedRun : false);
        eventDict.Add("Difficulty", Singletons.gameMode != null ? Singletons.gameMode.difficulty : EDifficulty.Normal);

        return eventDict;
    }

    private Dictionary<string, object> GetCollectibleEventDict(Collectible collectible, Checkpoint cp)
    {
        var eventDict = new Dictionary<string, object>();
        // The id is stored twice: once joined to a prefix as text, and once as the raw value.
        eventDict.Add("Collectible", "Collectible" + collectible.id.id);
        eventDict.Add("CollectibleId", collectible.id.id);
        eventDict.Add("CollectibleType", collectible.info.type.ToString());

        if (cp != null)
        {
            eventDict.Add("CheckpointId", cp.id);
        }

        eventDict.Add("SpeedRun", Singletons.gameMode != null ? Singletons.gameMode.isSpeedRun : false);

        return eventDict;
    }

    private Dictionary<string, object> GetCollectibleDeathEventDict(Collectible collectible)
    {
        var eventDict = new Dictionary<string, object>();
        eventDict.Add("Collectible", "Collectible" + collectible.id.id);
        eventDict.Add("CollectibleId", collectible.id.id);
        eventDict.Add("CollectibleType", collectible.info.type.ToString());

        // Position is added only when the player controller exists.
        if (Singletons.noxController != null)
        {
            eventDict.Add("Position", Singletons.noxController.transform.position);
        }

        eventDict.Add("SpeedRun", Singletons.gameMode != null ? Singletons.gameMode.isSpeedRun : false);

        return eventDict;
    }

    /// <summary>
    /// Only queues the call. Nothing is sent until FireBatchedAnalytics runs.
    /// </summary>
    private void BatchAnalyticsCall(EAnalyticsEventType type, object metaData)
    {
        batchedAnalytics.Add(new AnalyticsEvent(type, metaData));
    }

    /// <summary>
    /// Sends each queued event and removes those that returned Ok or UnsupportedPlatform. Other
    /// results stay queued for the next flush, in their original order.
    /// </summary>
    public void FireBatchedAnalytics()
    {
        for(int i = 0; i < batchedAnalytics.Count; ++i)
        {
            AnalyticsResult ret;
            switch(batchedAnalytics[i].type)
            {
                case EAnalyticsEventType.DeathLocation:
                {
                    ret = Analytics.CustomEvent(DEATH_LOCATION_ANALYTICS_EVENT, (Vector3)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.StartLevel:
                {
                    ret = Analytics.CustomEvent(START_LEVEL_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.ReachCheckpoint:
                {
                    ret = Analytics.CustomEvent(REACH_CHECKPOINT_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.EndLevel:
                {
                    ret = Analytics.CustomEvent(END_LEVEL_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.CollectNewCollectible:
                {
                    ret = Analytics.CustomEvent(COLLECT_COLLECTIBLE_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.DieWithCollectible:
                {
                    ret = Analytics.CustomEvent(DIE_WITH_COLLECTIBLE_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.DieNearCollectible:
                {
                    ret = Analytics.CustomEvent(DIE_NEAR_COLLECTIBLE_ANALYTICS_EVENT, (Dictionary<string, object>)batchedAnalytics[i].metaData);
                    break;
                }
                case EAnalyticsEventType.UserId:
                {
                    ret = Analytics.SetUserId((string) batchedAnalytics[i].metaData);
                    break;
                }
                // An unknown type is treated as sent, so it is dropped rather than kept in the
                // queue forever.
                default:
                {
                    ret = AnalyticsResult.Ok;
                    break;
                }
            }

            if (ret == AnalyticsResult.Ok || ret == AnalyticsResult.UnsupportedPlatform)
            {
                // The index steps back after a removal, so the element that moves into this slot
                // is not skipped. For example, removing at 0 sets i to -1, and the loop's
                // increment brings it back to 0.
                batchedAnalytics.RemoveAt(i--);
            }
        }
    }

    #endregion Analytics
}
