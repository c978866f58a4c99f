/*
 * Keeps story configuration in one ScriptableObject asset at a fixed path: shared sprites and
 * prefabs, the collectible list with each entry's level, and in-game sprites for kamloop
 * collectibles. Every static accessor goes through GetInstance, which caches the asset in
 * s_Instance, and OnEnable and OnDisable keep that field pointing to the single live asset.
 * Lookups scan the collectible list in order. The plain getter clears the caller's list, while the
 * Cumulative variants append to it.
 */
using System.Collections.Generic;
using TelmeTra;
using UnityEngine;

[System.Serializable]
public class StoryGlobalDataContainer
{
    public Sprite    orbCollectibleIcon;
    public Sprite kamloopsCollectibleIcon;
        
    public Sprite defaultInGameKamloopSprite;

    public GameObject orbCollectibleFollowerPrefab;
    public GameObject    orbCollectiblePrefab;
    
    public GameObject kamloopCollectibleNPCPrefab;
    public GameObject kamloopCollectiblePrefab;

    public GameObject checkpointCollectibleBackgroundPrefab;
}

public class StoryData : ScriptableObject
{
    private const           string        ASSET_PATH = "Assets/Resources/Config/Story.asset";
    private static          StoryData     s_Instance;
    
    [SerializeField] internal StoryGlobalDataContainer data        = new StoryGlobalDataContainer();

    [SerializeField, HideInInspector] internal List<CollectibleData>               collectibles     = new List<CollectibleData>();

    #region Serialized Types

    [System.Serializable]
    public class CollectibleData
    {
        public int         id;
        public ECollectibleType type;
        public ELevel      assignedLevel;

        /// <summary>
        /// A new entry starts as a SimplePickUp with no assigned level and empty lore.
        /// </summary>
        public CollectibleData(int id)
        {
            this.id = id;
            type = ECollectibleType.SimplePickUp;
            assignedLevel = ELevel.NONE;
            lore = string.Empty;
        }
        
        public string lore;
    }

    [System.Serializable]
    public class KamloopCollectibleDisplayData
    {
        public KamloopCollectibleId id;
        public Sprite     spriteInGame;
    }
    
    [SerializeField] internal List<KamloopCollectibleDisplayData>       kamloopsSprites    = new List<KamloopCollectibleDisplayData>();
    #endregion
    
    /// <summary>
    /// The asset is loaded once and cached until OnDisable clears the field, after which the next
    /// call loads it again.
    /// </summary>
    internal static StoryData GetInstance()
    {
        if (s_Instance == null)
        {
            s_Instance = AssetUtilities.LoadOrCreateAsset<StoryData>(ASSET_PATH, isVisible: true);
        }

        return s_Instance;
    }

    public static StoryGlobalDataContainer GetStoryData()
    {
        var instance = GetInstance();
        if (instance == null)
        {
            return null;
        }

        return instance.data;
    }
    
    /// <summary>
    /// A linear scan returning the first entry with the id; later duplicates are never reached, and
    /// an unknown id gives null.
    /// </summary>
    public static CollectibleData GetCollectible(int id)
    {
        var instance = GetInstance();
        if (instance == null)
        {
            return null;
        }
        
        for (var i = 0; i < instance.collectibles.Count; i++)
        {
            if (instance.collectibles[i].id == id)
            {
                return instance.collectibles[i];
            }
        }
	    
        return null;
    }

    /// <summary>
    /// Reuses the caller's list, clearing it, or creates one when null, so the result holds only
    /// this level's entries.
    /// </summary>
    public static void GetCollectibles(ELevel level, ref List<CollectibleData> collectibles)
    {
        if (collectibles == null)
        {
            collectibles = new List<CollectibleData>();
        }
        else
        {
            collectibles.Clear();
        }

        GetCollectibles_Internal(level, ref collectibles);
    }

    /// <summary>
    /// Appends without clearing, so calling it for two levels gathers both; calling it twice for
    /// the same level adds those entries twice.
    /// </summary>
    public static void GetCollectiblesCumulative(ELevel level, ref List<CollectibleData> collectibles)
    {
        if (collectibles == null)
        {
            collectibles = new List<CollectibleData>();
        }

        GetCollectibles_Internal(level, ref collectibles);
    }

    private static void GetCollectibles_Internal(ELevel level, ref List<CollectibleData> collectibles)
    {
        var instance = GetInstance();
        if (instance == null)
        {
            return;
        }
        
        for (var i = 0; i < instance.collectibles.Count; i++)
        {
            if (instance.collectibles[i].assignedLevel == level)
            {
                collectibles.Add(instance.collectibles[i]);
            }
        }
    }

    /// <summary>
    /// Returns the asset's own list rather than a copy, so edits by the caller change the stored
    /// data.
    /// </summary>
    public static List<CollectibleData> GetAllCollectibles()
    {
        var instance = GetInstance();
        if (instance == null)
        {
            return new List<StoryData.CollectibleData>();
        }

        return instance.collectibles;
    }

    /// <summary>
    /// A null predicate accepts every collectible; entries are appended to whatever the list
    /// already holds.
    /// </summary>
    public static void GetAllCollectiblesCumulative(ref List<StoryData.CollectibleData> collectibles, System.Func<StoryData.CollectibleData, bool> predicate)
    {
        if (collectibles == null)
        {
            collectibles = new List<StoryData.CollectibleData>();
        }

        var instance = GetInstance();
        if (instance == null)
        {
            return;
        }

        for (var i = 0; i < instance.collectibles.Count; i++)
        {
            if (predicate == null || predicate(instance.collectibles[i]))
            {
                collectibles.Add(instance.collectibles[i]);
            }
        }
    }

    public static Sprite GetInGameSpriteForKamloopCollectible(int collectibleId)
    {
        var instance = GetInstance();
        if (instance == null)
        {
            return null;
        }
        
        // The enum id is cast to int and compared with collectibleId; the first match wins.
        var idx = instance.kamloopsSprites.FindIndex((d) =>
        {
            return (int)d.id == collectibleId;
        });
        // An entry with no sprite, or no entry at all, falls back to the default in-game kamloop
        // sprite.
        if (idx >= 0 && instance.kamloopsSprites[idx].spriteInGame != null)
        {
            return instance.kamloopsSprites[idx].spriteInGame;
        }
        
        return instance.data.defaultInGameKamloopSprite;
    }
    
    private void OnEnable()
    {
        // The first enabled asset becomes the instance; any other copy is destroyed, so one
        // remains.
        if (s_Instance == null)
        {
            s_Instance = this;
        }
        // If this instance is not the one that was saved.
        else if (s_Instance != this)
        {
            Destroy(this);    // Let's delete it.
        }
    }

    private void OnDisable()
    {
        // Clear the instance if OnDisable is called for whatever reason (e.g. Unload Unused Assets).
        // The instance will be re-set on the next load.
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
