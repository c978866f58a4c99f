/*
 * Keeps speed-run settings, which are boolean options and one icon per completion tier, in a
 * serializable data block held by a ScriptableObject asset. GetData and GetInstance load or create
 * that asset once at a fixed path and cache it in a static field. OnEnable and OnDisable keep that
 * cache pointing at a single live instance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class SpeedRunConfigData
{
    public bool showGhostsForTheSamePercentageOnly = false;
    public bool show100PctGhostsOnAnyPctIfNoGhost = false;

    public Sprite noTierIcon = null;
    public Sprite bronzeTierIcon = null;
    public Sprite silverTierIcon = null;
    public Sprite goldTierIcon = null;
    public Sprite platinumTierIcon = null;
    public bool doLimitGhostTimeForUpload = true;

    #region ACCESSORS
    /// <summary>
    /// Tiers without a case here, including any "no tier" value, fall back to noTierIcon, which may
    /// itself be null.
    /// </summary>
    public Sprite GetTierIcon(ESpeedRunCompletionTier tier)
    {
        switch (tier)
        {
            case ESpeedRunCompletionTier.Platinum: return platinumTierIcon;
            case ESpeedRunCompletionTier.Gold: return goldTierIcon;
            case ESpeedRunCompletionTier.Silver: return silverTierIcon;
            case ESpeedRunCompletionTier.Bronze: return bronzeTierIcon;
        }

        return noTierIcon;
    }
    #endregion ACCESSORS
}

public class SpeedRunConfig : ScriptableObject
{
    [SerializeField] SpeedRunConfigData data;

    private const string ASSET_PATH = "Assets/Resources/Config/SpeedRun.asset";

    #region ACCESSORS
    /// <summary>
    /// Returns null when no instance could be loaded or created.
    /// </summary>
    public static SpeedRunConfigData GetData()
    {
        var instance = GetInstance();
        if (instance == null) return null;
        return instance.data;
    }

    /// <summary>
    /// The asset is loaded or created only on the first call or after OnDisable cleared the cache.
    /// Later calls reuse the cached object.
    /// </summary>
    internal static SpeedRunConfig GetInstance()
    {
        if (s_Instance == null)
        {
            s_Instance = TelmeTra.AssetUtilities.LoadOrCreateAsset<SpeedRunConfig>(ASSET_PATH);
        }

        return s_Instance;
    }
    #endregion ACCESSORS

    /// <summary>
    /// The first instance enabled becomes the cached one. Any other instance enabled while one is
    /// cached destroys itself, so only one stays live.
    /// </summary>
    private void OnEnable()
    {
        if (s_Instance == null)
        {
            s_Instance = this;
        }
        else if (s_Instance != this)
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Clears the cache only if it points to this instance, so the next GetInstance reloads the
    /// asset.
    /// </summary>
    private void OnDisable()
    {
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }

    #region CACHE
    private static SpeedRunConfig s_Instance = null;
    #endregion CACHE
}
