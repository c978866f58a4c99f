using UnityEngine;
using System;
using System.Collections.Generic;
using TelmeTra;


[Serializable]
public class BishopBuildConstant
{
    public bool isEnabled;
    public string constant;    


    public BishopBuildConstant()
    {
        isEnabled = false;
        constant = string.Empty;
    }

    public BishopBuildConstant(string name, bool enabled)
    {
        isEnabled = enabled;
        constant = name;
    }
}


#region Build config
[Serializable]
public class BuildConfigData
{
    public bool doAutoConnectProfiler;
    public bool doShowFolderAfterBuild = true;
}
#endregion


/// <summary>
/// This is a core framework configs. Every config it added should be documented here.
/// </summary>
public class BishopBuildConfig : ScriptableObject
{
    #region ------------------------ METHODS

    public static BuildConfigData GetConfig()
    {
        BishopBuildConfig instance = GetInstance();

        // Null when the asset could not be loaded or created.
        return instance == null ? null : instance.data;
    }

    /// <summary>
    /// Gets all build constants.
    /// </summary>
    /// <returns> True if action is successful and at least one constant is listed. </returns>
    public static bool GetConstants(out BishopBuildConstant[] result)
    {
        BishopBuildConfig instance = GetInstance();

        if (instance == null)
        {
            result = new BishopBuildConstant[0];
            return false;
        }

        // Returns a copy of the list, so callers cannot change the stored constants through
        // result.
        result = instance.constants.ToArray();

        // An existing config with no constants still yields an empty array but reports false.
        return instance.constants.Count > 0;
    }

    /// <summary>
    /// Returns constant's enabled state as specified in the config. If constant's name is invalid, returns false.
    /// </summary>
    public static bool IsContantEnabledByDefault(string constant)
    {
        if (string.IsNullOrEmpty(constant))
        {
            return false;
        }

        return IsConstantEnabledByDefaultUnsafe(constant);
    }
    /// <summary>
    /// Retrieves if a constant is enabled as it's specified in the config. The constant's name is not validated.
    /// </summary>
    public static bool IsConstantEnabledByDefaultUnsafe(string constant)
    {
        BishopBuildConfig instance = GetInstance();

        if (instance == null)
        {
            return false;
        }

        // Names match exactly and case-sensitively; a duplicate name uses its first entry.
        int index = instance.constants.FindIndex( c => constant.Equals(c.constant, StringComparison.Ordinal));

        if (index >= 0)
        {
            return instance.constants[index].isEnabled;
        }
        return false;
    }

    internal static BishopBuildConfig GetInstance()
    {
        if (s_Instance == null)
        {
            // Loads the asset at ASSET_PATH, creating it when absent, and keeps it as the single
            // cached instance.
            s_Instance = TelmeTra.AssetUtilities.LoadOrCreateAsset<BishopBuildConfig>(ASSET_PATH, true);
        }

        return s_Instance;
    }
    #endregion ------------------------ METHODS

    #region ------------------------ CONSTANTS

    public const bool IS_BUILD_CONSTANT_ENABLED_BY_DEFAULT = false;

    private const string ASSET_PATH = "Assets/Resources/Config/BishopBuild.asset";
    #endregion ------------------------ CONSTANTS


    #region ------------------------ MEMBERS
    [SerializeField]
    private BuildConfigData data;

    [SerializeField]
    private List<BishopBuildConstant> constants = new List<BishopBuildConstant>();

    private static BishopBuildConfig s_Instance;
    #endregion ------------------------ MEMBERS


    #region ------------------------ MEMBER ACCESSORS

    #endregion ------------------------ MEMBER ACCESSORS

    #region ------------------------ MONO BEHAVIOUR METHODS

    //------------------
    // OnEnable
    //------------------
    private void OnEnable()
    {
        if (s_Instance == null)
        {
            s_Instance = this;
        }
        else if (s_Instance != this)
        {
            // A second loaded copy removes itself so only s_Instance is used.
            Destroy(this);
        }
    }
    #endregion ------------------------ MONO BEHAVIOUR METHODS

    void OnDisable()
    {
        // Clears the cache so the next GetInstance loads the asset again.
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
