/*
 * Keeps the skin lists for Nox and the pet follower in one ScriptableObject and tracks which entry
 * of each list is selected. BaseSkinConfig holds a serialized array plus an index into it.
 * SetSkinId checks the new index and then calls the OnSkinChanged hook, which each subclass
 * forwards to its own static event along with the previous index. LightFallCharacterCustomization
 * reaches both configs through static getters that share one lazily cached instance.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelmeTra;

[Serializable]
public class BaseSkinConfig<T> where T : SecretCodeUnlockable
{
    /// <summary>
    /// This field has no SerializeField, so Unity does not save it, and each load starts at index
    /// 0.
    /// </summary>
    private uint current = 0;
    [SerializeField] private T[] skins = new T[0];

    public T GetCurrentSkin()
    {
        return GetSkinData(current);
    }

    public T GetSkinData(uint id)
    {
        // An out-of-range id gives null rather than throwing: with 3 skins, id 3 returns null.
        return id < skins.Length ? skins[id] : null;
    }

    public uint GetSkinId()
    {
        return current;
    }

    /// <summary>
    /// Returns true when the id is already current, and raises no change event then. An
    /// out-of-range id returns false and leaves current as it was: with 3 skins, SetSkinId(5)
    /// fails. The old index is kept so the hook can report it.
    /// </summary>
    public bool SetSkinId(uint id)
    {
        if (id == current)
            return true;

        if (id >= skins.Length)
            return false;

        uint old = current;
        current = id;
        OnSkinChanged(old);
        return true;
    }

    public uint GetNumSkins()
    {
        return (uint)skins.Length;
    }

    public virtual ELightFallSkin GetSkinType()
    { 
        return ELightFallSkin.None;
    }

    protected virtual void OnSkinChanged(uint old) { }
}


[Serializable]
public class NoxSkinConfig : BaseSkinConfig<NoxSkin>
{
    public static event Action<NoxSkinConfig, uint> onSkinChanged;

    public override ELightFallSkin GetSkinType()
    {
        return ELightFallSkin.NoxAndBlox;
    }

    protected override void OnSkinChanged(uint old)
    {
        onSkinChanged.SafeInvoke(this, old);
    }
}

[Serializable]
public class PetFollowerSkinConfig : BaseSkinConfig<PetFollowerSkin>
{
    public static event Action<PetFollowerSkinConfig, uint> onSkinChanged;

    public override ELightFallSkin GetSkinType()
    {
        return ELightFallSkin.PetFollower;
    }

    protected override void OnSkinChanged(uint old)
    {
        onSkinChanged.SafeInvoke(this, old);
    }
}

public class LightFallCharacterCustomization : ScriptableObject
{
    public const uint DEFAULT_SKIN_ID = 0;

    private const string ASSET_PATH = "Assets/Resources/Config/CharacterCustomization.asset";

    [SerializeField] private NoxSkinConfig nox;
    [SerializeField] private PetFollowerSkinConfig pet;

    public static NoxSkinConfig GetNoxSkinConfig()
    {
        var instance = GetInstance();
        return instance != null ? instance.nox : null;
    }

    public static PetFollowerSkinConfig GetPetSkinConfig()
    {
        var instance = GetInstance();
        return instance != null ? instance.pet : null;
    }

    private static LightFallCharacterCustomization s_Instance = null;

    /// <summary>
    /// The asset is loaded through AssetUtilities only while s_Instance is null, and the result is
    /// cached until OnDisable clears it.
    /// </summary>
    internal static LightFallCharacterCustomization GetInstance()
    {
        if (s_Instance == null) {
            s_Instance = AssetUtilities.LoadOrCreateAsset<LightFallCharacterCustomization>(ASSET_PATH, true);
        }

        return s_Instance;
    }

    private void OnEnable()
    {
        // The first enabled instance becomes the cached one, and any later duplicate is destroyed,
        // so the static getters keep returning the same configs.
        if (s_Instance == null) {
            s_Instance = this;
        }
        else if (s_Instance != this) {
            Destroy(this);
        }
    }

    private void OnDisable()
    {
        if (s_Instance == this) {
            s_Instance = null;
        }
    }
}
