using System;
using System.Collections.Generic;
using UnityEngine;
using TelmeTra;

/// <summary>
/// ScriptableObject that contains the configuration data for all levels in the game
/// </summary>
public class ELevelsMap : ScriptableObject
{
    #region Public Constants

    /// <summary>
    /// NONE doubles as the full speed run level, so GetData(NONE) returns fullRunData rather than
    /// searching the list.
    /// </summary>
    public const ELevel FULL_SPEED_RUN_LEVEL = ELevel.NONE;
    public const int SPEEDRUN_ACT_NUMBER = 5;

    #endregion

    #region Public Static Attributes

    /// <summary>
    /// Enum.GetValues orders values by their underlying number, so every next/previous walk below
    /// follows declaration value order, not the order of the data list.
    /// </summary>
    public static readonly ELevel[] s_AllLevels = (ELevel[])Enum.GetValues(typeof(ELevel));

    #endregion

    #region Private Constants

    /// <summary>
    /// Path passed to LoadOrCreateAsset when no instance is alive yet; moving the asset means
    /// changing this string too.
    /// </summary>
    private const string ASSET_PATH = "Assets/Resources/Config/Levels.asset";

    #endregion

    #region Private SerializeField Attributes

    [SerializeField]
    private LevelConfigData fullRunData = new LevelConfigData( ELevel.NONE, true, true ); // The config data for the full speed run level

    [SerializeField]
    private List<LevelConfigData> data = new List<LevelConfigData>(); // The config data for all levels

    #endregion

    #region Private Static Attributes

    // ScriptableObject Instance
    private static ELevelsMap s_Instance = null;

    #endregion

    #region Public Static Methods

    /// <summary>
    /// Converts an integer ID into an ELevel enum value
    /// </summary>
    public static ELevel LevelIdToLevel( int id )
    {
        // Disabled all non released levels
        switch( id )
        {
            // Id 16 has no case and maps to NONE, like every other unknown id, so ids are not a
            // dense range.
            case 0:     return ELevel.A0Prologue;
            case 1:     return ELevel.A1L01;
            case 2:     return ELevel.A1L02;
            case 3:     return ELevel.A1L03;

            case 4:     return ELevel.A2L01_Sentinel;
            case 5:     return ELevel.A2L02_Hautes_Herbes;
            case 6:     return ELevel.A2L03_Temple;

            case 7:     return ELevel.A3L01_The_Ghostfields;
            case 8:     return ELevel.A3L02_The_Rogue_Friend;
            case 9:     return ELevel.A3L03_The_Viperas_Forest;
            case 10:    return ELevel.A3L04_Sylveon;

            case 11:    return ELevel.A4L01_Giant_Mouth;
            case 12:    return ELevel.A4L02_Hidden_Grotto;
            case 13:    return ELevel.A4L03_Numbras_Core;
            case 14:    return ELevel.A4L04_CelestialPalace;

            case 15:    return ELevel.SpeedRun_AnimalKingdom;
            case 17:    return ELevel.SpeedRun_HotPursuit;
            case 18:    return ELevel.SpeedRun_SylveonBackDoor;
            
            case 19:    return ELevel.SpeedRun_InvertedWorld;
            case 20:    return ELevel.SpeedRun_VoidHole;
        }

        // In case this level doesn't exist yet
        return ELevel.NONE;
    }

    /// <summary>
    /// Converts a string representing an ELevel enum value into its level configuration data or null if invalid
    /// </summary>
    public static LevelConfigData StringToLevel( string levelname )
    {
        // A null map makes every lookup return null rather than throw.
        ELevelsMap map = GetInstance();
        if( map == null )
        {
            return null;
        }

        if( string.IsNullOrEmpty( levelname ) )
        {
            return null;
        }

        for( int i = 0; i < map.data.Count; i++ )
        {
            // Matches the enum name case-insensitively, so "a1l01" finds A1L01; names that are not
            // enum members never match.
            if( levelname.Equals( map.data[ i ].Level().ToString(), StringComparison.OrdinalIgnoreCase ) )
            {
                return map.data[ i ];
            }
        }

        // Invalid name, not found
        return null;
    }

    /// <summary>
    /// Retrieves a level's configuration data
    /// </summary>
    public static LevelConfigData GetData( ELevel level )
    {
        ELevelsMap map = GetInstance();
        if( map == null )
        {
            return null;
        }

        // Checked before the list so NONE and Max always resolve to fullRunData, even if the list
        // also has an entry for them.
        if( IsFullSpeedRun( level ) )
        {
            return map.fullRunData;
        }

        for( int i = 0; i < map.data.Count; i++ )
        {
            if( map.data[ i ].Level() == level )
            {
                return map.data[ i ];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns whether this is the full speed run level is path of it
    /// </summary>
    public static bool IsFullSpeedRun( ELevel level )
    {
        // Max is treated as the full run too, so callers passing the enum's end marker get
        // fullRunData.
        return level == ELevel.NONE || level == ELevel.Max;
    }

    /// <summary>
    /// Retrieves the previous level that is actually valid
    /// </summary>
    public static LevelConfigData GetPreviousLevel( ELevel level, bool loop = false )
    {
        LevelConfigData result = null;
        LevelConfigData firstValidLevel = null;

        bool prev = false;
        // Walks the enum backwards; the flag goes up on the requested level and the first later
        // entry with data is the answer.
        for( int i = s_AllLevels.Length - 1; i >= 0; i-- )
        {
            // This is a level we never want to successfully return
            if( s_AllLevels[ i ] == ELevel.Max )
            {
                // Max is skipped because GetData would map it to fullRunData.
                continue;
            }

            if( prev )
            {
                result = GetData( s_AllLevels[ i ] );
                if( result != null )
                {
                    break;
                }
            }
            else
            {
                // With loop set, the first entry seen from the far end that has data is kept as
                // the wrap-around answer; for a walk starting at the first level that is the last
                // level.
                if( loop && firstValidLevel == null )
                {
                    firstValidLevel = GetData( s_AllLevels[ i ] );
                }

                // Only assigned while the flag is down, so once set it stays set; a level not in
                // the enum leaves it down and only the loop fallback can be returned.
                prev = s_AllLevels[ i ] == level;
            }
        }

        // Without loop this is null when the level is first in walk order or unknown.
        return result != null ? result : firstValidLevel;
    }

    /// <summary>
    /// Retrieves the next level that is actually valid
    /// </summary>
    public static LevelConfigData GetNextLevel( ELevel level, bool loop = false )
    {
        LevelConfigData result = null;
        LevelConfigData firstValidLevel = null;

        bool prev = false;
        // Same walk as GetPreviousLevel but forwards, so the wrap-around fallback is the first
        // enum entry with data.
        for( int i = 0; i < s_AllLevels.Length; i++ )
        {
            // This is a level we never want to successfully return
            if( s_AllLevels[ i ] == ELevel.Max )
            {
                continue;
            }

            if( prev )
            {
                result = GetData( s_AllLevels[ i ] );
                if( result != null )
                {
                    break;
                }
            }
            else
            {
                if( loop && firstValidLevel == null )
                {
                    firstValidLevel = GetData( s_AllLevels[ i ] );
                }

                prev = s_AllLevels[ i ] == level;
            }
        }

        return result != null ? result : firstValidLevel;
    }

    /// <summary>
    /// Gets the previous level data in the order that they will open
    /// </summary>
    public static LevelConfigData GetPreviousSpeedRunLevel( ELevel prevLevel, bool loop = false, bool includeFullSpeedRun = false )
    {
        // Unlike GetPreviousLevel, the given level itself is returned when it qualifies; the walk
        // only runs when it does not.
        LevelConfigData prevDat = GetData( prevLevel );
        if( prevDat != null && prevDat.CanSpeedRun() )
        {
            // Full-run data is returned only on request; for NONE or Max this falls through to the
            // walk.
            if( includeFullSpeedRun || !prevDat.IsFullSpeedRun() )
            {
                return prevDat;
            }
        }

        LevelConfigData firstLevelData = null;
        bool wasPrevLevel = false;
        // A level qualifies when it has data, can be speed run, and is not the full run unless
        // includeFullSpeedRun is set.
        for( int i = s_AllLevels.Length - 1; i >= 0; i-- )
        {
            // This is a level we never want to successfully return
            if( s_AllLevels[ i ] == ELevel.Max )
            {
                continue;
            }

            if( wasPrevLevel )
            {
                prevDat = GetData( s_AllLevels[ i ] );
                if( prevDat != null && prevDat.CanSpeedRun() )
                {
                    if( includeFullSpeedRun || !prevDat.IsFullSpeedRun() )
                    {
                        return prevDat;
                    }
                }
            }
            else
            {
                if( loop && firstLevelData == null )
                {
                    LevelConfigData dat = GetData( s_AllLevels[ i ] );
                    if( dat != null && dat.CanSpeedRun() )
                    {
                        if( includeFullSpeedRun || !dat.IsFullSpeedRun() )
                        {
                            firstLevelData = dat;
                        }
                    }
                }

                wasPrevLevel = s_AllLevels[ i ] == prevLevel;
            }
        }

        // Null when nothing qualifies before the level and loop is off.
        return firstLevelData;
    }

    /// <summary>
    /// Gets the previous level data for the story mode
    /// </summary>
    public static LevelConfigData GetPreviousStoryLevel( ELevel prevLevel, bool loop = false )
    {
        // The given level is returned unless it is speed-run exclusive; NONE and Max resolve to
        // fullRunData here and pass if that is not exclusive.
        LevelConfigData prevDat = GetData( prevLevel );
        if( prevDat != null && !prevDat.IsSpeedRunExclusive() )
        {
            return prevDat;
        }

        LevelConfigData firstLevelData = null;
        bool wasPrevLevel = false;
        // Searches earlier enum values for the nearest level with data that is not speed-run
        // exclusive.
        for( int i = s_AllLevels.Length - 1; i >= 0; i-- )
        {
            // This is a level we never want to successfully return
            if( s_AllLevels[ i ] == ELevel.Max )
            {
                continue;
            }

            if( wasPrevLevel )
            {
                prevDat = GetData( s_AllLevels[ i ] );
                if( prevDat != null && !prevDat.IsSpeedRunExclusive() )
                {
                    return prevDat;
                }
            }
            else
            {
                if( loop && firstLevelData == null )
                {
                    LevelConfigData dat = GetData( s_AllLevels[ i ] );
                    if( dat != null && !dat.IsSpeedRunExclusive() )
                    {
                        firstLevelData = dat;
                    }
                }

                wasPrevLevel = s_AllLevels[ i ] == prevLevel;
            }
        }

        return firstLevelData;
    }

    /// <summary>
    /// Gets the next level data in the order that they will open
    /// </summary>
    public static LevelConfigData GetNextSpeedRunLevel( ELevel nextLevel, bool loop = false, bool includeFullSpeedRun = false )
    {
        // Returns the given level itself when it qualifies; only otherwise does the forward walk
        // run.
        LevelConfigData nextDat = GetData( nextLevel );
        if( nextDat != null && nextDat.CanSpeedRun() )
        {
            if( includeFullSpeedRun || !nextDat.IsFullSpeedRun() )
            {
                return nextDat;
            }
        }

        LevelConfigData firstLevelData = null;
        bool wasPrevLevel = false;
        for( int i = 0; i < s_AllLevels.Length; i++ )
        {
            // This is a level we never want to successfully return
            if( s_AllLevels[ i ] == ELevel.Max )
            {
                continue;
            }

            if( wasPrevLevel )
            {
                nextDat = GetData( s_AllLevels[ i ] );
                if( nextDat != null && nextDat.CanSpeedRun() )
                {
                    if( includeFullSpeedRun || !nextDat.IsFullSpeedRun() )
                    {
                        return nextDat;
                    }
                }
            }
            else
            {
                if( loop && firstLevelData == null )
                {
                    LevelConfigData dat = GetData( s_AllLevels[ i ] );
                    if( dat != null && dat.CanSpeedRun() )
                    {
                        if( includeFullSpeedRun || !dat.IsFullSpeedRun() )
                        {
                            firstLevelData = dat;
                        }
                    }
                }

                wasPrevLevel = s_AllLevels[ i ] == nextLevel;
            }
        }

        return firstLevelData;
    }

    /// <summary>
    /// Gets the next level data for the story mode
    /// </summary>
    public static LevelConfigData GetNextStoryLevel( ELevel nextLevel, bool loop = false )
    {
        LevelConfigData nextDat = GetData( nextLevel );
        if( nextDat != null && !nextDat.IsSpeedRunExclusive() )
        {
            return nextDat;
        }

        LevelConfigData firstLevelData = null;
        bool wasPrevLevel = false;
        // Unlike the other walks, Max is not skipped, so if reached it resolves to fullRunData and
        // is returned when that is not speed-run exclusive.
        for( int i = 0; i < s_AllLevels.Length; i++ )
        {
            if( wasPrevLevel )
            {
                nextDat = GetData( s_AllLevels[ i ] );
                if( nextDat != null && !nextDat.IsSpeedRunExclusive() )
                {
                    return nextDat;
                }
            }
            else
            {
                if( loop && firstLevelData == null )
                {
                    LevelConfigData dat = GetData( s_AllLevels[ i ] );
                    if( dat != null && !dat.IsSpeedRunExclusive() )
                    {
                        firstLevelData = dat;
                    }
                }

                wasPrevLevel = s_AllLevels[ i ] == nextLevel;
            }
        }

        return firstLevelData;
    }

    #endregion

    #region Internal Static Methods

    /// <summary>
    /// Returns a reference to the ELevelsMap ScriptableObject instance
    /// </summary>
    internal static ELevelsMap GetInstance()
    {
        // Unity Throws a warning when loading a null asset, changed to instantiate it if it doesn't exist
        if( s_Instance == null )
        {
            // The second argument makes the asset be created when missing instead of the load
            // returning null.
            s_Instance = AssetUtilities.LoadOrCreateAsset<ELevelsMap>( ASSET_PATH, true );
        }

        return s_Instance;
    }

    #endregion

    #region Core Methods

    private void OnEnable()
    {
        // The first enabled instance becomes the singleton; a second one is destroyed so lookups
        // always use one map.
        if( s_Instance == null )
        {
            s_Instance = this;
        }
        else if( s_Instance != this )
        {
            Destroy( this );
        }
    }


    private void OnDisable()
    {
        // Clearing only when this is the singleton keeps a destroyed duplicate from wiping the
        // live reference.
        if( s_Instance == this )
        {
            s_Instance = null;
        }
    }

    #endregion
}
