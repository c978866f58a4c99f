using System;
using UnityEngine;

/// <summary>
/// Configuration of one level, as listed in ELevelsMap; the full speed run has its own entry for
/// level NONE. Times are in seconds and the ghost size limit in bytes.
/// </summary>
[Serializable]
public class LevelConfigData
{
    #region Private Constants

    /// <summary>
    /// Completion times at or below this count as no time, as in GhostDataForLevel.
    /// </summary>
    private const float NO_TIME = 0.001f;

    #endregion

    #region Private SerializeField Attributes

    [SerializeField]
    private ELevel level = ELevel.NONE;

    [SerializeField]
    private int act = 0; // 0 for the prologue, 1 to 4 for the story acts, ELevelsMap.SPEEDRUN_ACT_NUMBER for speed-run levels

    [SerializeField]
    private int levelIndexInAct = 0; // Position of the level in its act, from 0

    [SerializeField]
    private string friendlyName = string.Empty; // Localization key of the level's name

    [SerializeField]
    private string description = string.Empty; // Localization key of the level's description

    [SerializeField]
    private string music = string.Empty; // Music played in the level, empty for none

    [SerializeField]
    private ESurfaceType defaultSurface = ESurfaceType.Blox; // Footstep surface where the ground does not say

    [SerializeField]
    private bool canSpeedRun = false; // Part of the speed-run mode

    [SerializeField]
    private bool canSpeedRunAsStandalone = false; // Can be speed run on its own, with its own leaderboards

    [SerializeField]
    private bool isSpeedRunExclusive = false; // Only played in speed-run mode, never in the story

    [SerializeField]
    private float platinumTime = 0f; // Slowest time that earns each tier; 0 leaves the tier out of reach

    [SerializeField]
    private float goldTime = 0f;

    [SerializeField]
    private float silverTime = 0f;

    [SerializeField]
    private float bronzeTime = 0f;

    [SerializeField]
    private float timeToUploadGhost = 0f; // Slowest run whose ghost is uploaded with its score

    [SerializeField]
    private int maxGhostSizeForUpload = 0; // Largest ghost, in bytes, uploaded with a score

    [SerializeField]
    private Sprite levelPreviewLarge = null;

    [SerializeField]
    private Sprite levelPreviewSmall = null;

    [SerializeField]
    private Sprite levelIconOnMap = null;

    #endregion

    #region Constructors

    /// <summary>
    /// A level that can be speed run can also be run on its own, unless it is the full speed run.
    /// </summary>
    public LevelConfigData( ELevel level, bool canSpeedRun, bool isSpeedRunExclusive )
    {
        this.level = level;
        this.canSpeedRun = canSpeedRun;
        this.isSpeedRunExclusive = isSpeedRunExclusive;
        canSpeedRunAsStandalone = canSpeedRun && !ELevelsMap.IsFullSpeedRun( level );
    }

    #endregion

    #region Public Methods

    public ELevel Level()
    {
        return level;
    }

    public int Act()
    {
        return act;
    }

    public int LevelIndexInAct()
    {
        return levelIndexInAct;
    }

    public string FriendlyName()
    {
        return friendlyName;
    }

    public string Description()
    {
        return description;
    }

    public string Music()
    {
        return music;
    }

    public ESurfaceType DefaultSurface()
    {
        return defaultSurface;
    }

    public bool CanSpeedRun()
    {
        return canSpeedRun;
    }

    public bool CanSpeedRunAsStandalone()
    {
        return canSpeedRunAsStandalone;
    }

    /// <summary>
    /// The full speed run is the entry whose level ELevelsMap reads as the full run (NONE or Max).
    /// </summary>
    public bool IsFullSpeedRun()
    {
        return ELevelsMap.IsFullSpeedRun( level );
    }

    public bool IsSpeedRunExclusive()
    {
        return isSpeedRunExclusive;
    }

    public float TimeToUploadGhost()
    {
        return timeToUploadGhost;
    }

    public int MaxGhostSizeForUpload()
    {
        return maxGhostSizeForUpload;
    }

    public Sprite LevelPreviewLarge()
    {
        return levelPreviewLarge;
    }

    public Sprite LevelPreviewSmall()
    {
        return levelPreviewSmall;
    }

    public Sprite LevelIconOnMap()
    {
        return levelIconOnMap;
    }

    /// <summary>
    /// Returns the best tier whose time the given time does not exceed; no time (0 or less) earns
    /// no tier. timeForThisTier is the time of the tier earned (0 for none) and timeForNextTier the
    /// time of the tier above it (0 above Platinum). With tiers at 60/90/120/180 s, 100 s earns
    /// Silver, with 120 and 90.
    /// </summary>
    public ESpeedRunCompletionTier GetSpeedRunPerformance( float time, out float timeForThisTier, out float timeForNextTier )
    {
        ESpeedRunCompletionTier tier = ESpeedRunCompletionTier.None;
        if( time > NO_TIME )
        {
            for( ESpeedRunCompletionTier t = ESpeedRunCompletionTier.Platinum; t > ESpeedRunCompletionTier.None; t-- )
            {
                float tierTime = GetTierTime( t );
                if( tierTime > 0f && time <= tierTime )
                {
                    tier = t;
                    break;
                }
            }
        }

        timeForThisTier = GetTierTime( tier );
        timeForNextTier = tier < ESpeedRunCompletionTier.Platinum ? GetTierTime( tier + 1 ) : 0f;
        return tier;
    }

    /// <summary>
    /// A finished run is kept in the save only when it holds data for this level and beats the
    /// player's own ghost already saved for it (same difficulty and percentage), if any.
    /// </summary>
    public bool CanBeSavedLocally( GhostDataWrapper ghost )
    {
        if( !HoldsValidRun( ghost ) )
        {
            return false;
        }

        float savedTime = GetSavedTime( ghost );
        return savedTime <= NO_TIME || ghost.GetCompletionTimeForLevel( level ) < savedTime;
    }

    /// <summary>
    /// Returns this level's part of the ghost as bytes to attach to a score, or null with the
    /// reason: InvalidData when it holds no valid run of this level, CompletionTimeTooLong when the
    /// run is slower than TimeToUploadGhost (unless SpeedRunConfig lifts the limit),
    /// FileSizeTooLarge when the bytes exceed MaxGhostSizeForUpload.
    /// </summary>
    public byte[] GetGhostDataForUpload( GhostDataWrapper ghost, out EGhostUploadState state )
    {
        state = EGhostUploadState.InvalidData;
        if( !HoldsValidRun( ghost ) )
        {
            return null;
        }

        SpeedRunConfigData config = SpeedRunConfig.GetData();
        bool doLimitTime = config == null || config.doLimitGhostTimeForUpload;
        if( doLimitTime && ghost.GetCompletionTimeForLevel( level ) > timeToUploadGhost )
        {
            state = EGhostUploadState.CompletionTimeTooLong;
            return null;
        }

        // Null only when writing the data fails.
        byte[] bytes = ghost.GetBytesForLevel( level );
        if( bytes == null )
        {
            return null;
        }

        if( bytes.Length > maxGhostSizeForUpload )
        {
            state = EGhostUploadState.FileSizeTooLarge;
            return null;
        }

        state = EGhostUploadState.CanAttemptToUpload;
        return bytes;
    }

    #endregion

    #region Private Methods

    private float GetTierTime( ESpeedRunCompletionTier tier )
    {
        switch( tier )
        {
            case ESpeedRunCompletionTier.Platinum:  return platinumTime;
            case ESpeedRunCompletionTier.Gold:      return goldTime;
            case ESpeedRunCompletionTier.Silver:    return silverTime;
            case ESpeedRunCompletionTier.Bronze:    return bronzeTime;
        }

        return 0f;
    }

    /// <summary>
    /// Whether the ghost holds a valid run of this level: a whole valid collection for the full
    /// speed run, else this level's own ghost, alone or from a collection.
    /// </summary>
    private bool HoldsValidRun( GhostDataWrapper ghost )
    {
        if( ghost == null )
        {
            return false;
        }

        if( IsFullSpeedRun() )
        {
            return ghost.isCollection && ghost.HasValidData();
        }

        GhostDataForLevel run = GetLevelRun( ghost );
        return run != null && run.HasGhostData();
    }

    /// <summary>
    /// This level's ghost in the wrapper, or null when it holds another level's.
    /// </summary>
    private GhostDataForLevel GetLevelRun( GhostDataWrapper ghost )
    {
        GhostDataForLevel run = ghost.isCollection ? ( ghost.collection != null ? ghost.collection.GetGhost( level ) : null ) : ghost.ghost;
        return run != null && run.level == level ? run : null;
    }

    /// <summary>
    /// Completion time of the ghost saved for this level in the ghost's difficulty and percentage,
    /// or 0 when there is none or the save is not loaded.
    /// </summary>
    private float GetSavedTime( GhostDataWrapper ghost )
    {
        SaveGame saveGame = Singletons.saveGame;
        if( saveGame == null || !saveGame.isReady )
        {
            return 0f;
        }

        if( IsFullSpeedRun() )
        {
            GhostCollection collection = ghost.collection;
            return collection != null ? saveGame.GetBestGlobalRunTime( collection.difficulty, collection.IsAnyPercent() ) : 0f;
        }

        GhostDataForLevel run = GetLevelRun( ghost );
        if( run == null )
        {
            return 0f;
        }

        GhostDataForLevel saved = saveGame.GetGhostForLevel( level, run.difficulty, run.IsAnyPercent() );
        return saved != null ? saved.completionTime : 0f;
    }

    #endregion
}
