using UnityEngine;
using System;
using System.Collections.Generic;
using TelmeTra;

#region Editor-Accessible
[Serializable]
public class PlatformData
{
	/// <summary>
	/// The Unity platform type associated with this data.
	/// </summary>
	public RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
	/// <summary>
	/// The maximum fps to target. Use negative for no target.
	/// </summary>
	public int targetFps;
	/// <summary>
	/// The master volume the game will default to on this platform.
	/// </summary>
	public float masterVolume = 1;
	/// <summary>
	/// The vibration strength to use on this platform.
	/// </summary>
	public float vibrationStrength = 1;
	/// <summary>
	/// If true, will auto-engage to default user on startup.
	/// </summary>
	public bool autoEngage = true;
	/// <summary>
	/// If true, the default user will attempt to log-on to the network after engage.
	/// </summary>
	public bool connectToNetworkOnEngage = true;
	/// <summary>
	/// One of the values of Option_ControllerLayout; default behaviour when layout is set to system.
	/// </summary>
	public bool isAsianLayoutByDefault;
	/// <summary>
	/// If true, when a ghost is too big for the local save buffer, it will be omitted from the save.
	/// </summary>
	public bool doLimitGhostSizeInLocalSave;
	/// <summary>
	/// If true, and if local storage is supported on this platform, will save downloaded ghosts to disk.
	/// </summary>
	public bool saveDownloadedGhostsToDisk = true;
	/// <summary>
	/// Suffix to add to all localization keys. Should always be "" (empty) as this should only occur for 3DS.
	/// </summary>
	public string localizationSuffix = string.Empty;
	/// <summary>
	/// The foldername for all video assets, not including the platform-level directories..
	/// </summary>
	public string videoFolder = "Video-H264/";
	/// <summary>
	/// The default gamer pictures used in this game for each platform.
	/// </summary>
	public Texture2D[] defaultGamerPictures = new Texture2D[]{};
	/// <summary>
	/// Any assets that need to be removed when building this platform.
	/// </summary>
	public AssetPath[] ignoreAssets = new AssetPath[]{};
}
#endregion

/// <summary>
/// Manages platform specific elements. Often, we need a different set of code to execute for specific platforms. Failing this need for code generation, platform-specific data is here as well.
/// </summary>
public class SupportedPlatforms : ScriptableObject
{
	/// <summary>
	/// Path of the asset that LoadOrCreateAsset loads, or creates when it is missing.
	/// </summary>
	private const string ASSET_PATH = "Assets/Resources/Config/Platforms.asset";

	/// <summary>
	/// A list of information that is relevant for each platform the game handles. Need not exist for all platforms.
	/// </summary>
	[SerializeField]
	private List<PlatformData> supportedPlatforms = new List<PlatformData>();

	//API.........................
	/// <summary>
	/// Gets the current platform.
	/// </summary>
	/// <returns>The current platform.</returns>
	public static RuntimePlatform GetCurrentPlatform()
	{
		// Loading the instance first lets its OnEnable set the platform to Application.platform.
		GetInstance();
		return s_Platform;
	}

	/// <summary>
	/// Sets the current preview target, used for extra optimization steps such as removing entire prefabs from a built platform.
	/// </summary>
	/// <param name="platform">The platform to build.</param>
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public static void SetPreviewPlatform(RuntimePlatform platform)
	{
	}

	/// <summary>
	/// Resets the current preview target to the currently active platform.
	/// </summary>
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public static void ResetPreviewPlatform()
	{
	}

    //END API.........................

    //BELOW METHODS ARE NOT INTENDED FOR EXTERNAL USAGE

	internal static SupportedPlatforms GetInstance()
	{
		// The asset loads on first use and is reused afterwards, until OnDisable clears it.
		if(s_Instance == null) {
			s_Instance = AssetUtilities.LoadOrCreateAsset<SupportedPlatforms>(ASSET_PATH, true);
		}
		return s_Instance;
	}

	/// <summary>
	/// Gets this platform's specific data.
	/// </summary>
	/// <returns>The data.</returns>
	public static PlatformData GetData()
	{
		return GetData(SupportedPlatforms.GetCurrentPlatform());
	}

	/// <summary>
	/// Gets the specific data for this platform.
	/// </summary>
	/// <returns>The data associated with the requested platform.</returns>
	/// <param name="platform">The platform to search for.</param>
	public static PlatformData GetData(RuntimePlatform platform)
	{
		SupportedPlatforms s = SupportedPlatforms.GetInstance();
		if(s == null) {
			return null;
		}
		// Entries are searched in list order, so the first entry for a platform wins over any
		// later duplicates.
		for(int i=0; i<s.supportedPlatforms.Count; ++i) {
			if(s.supportedPlatforms[i].platform == platform) {
				return s.supportedPlatforms[i];
			}
		}
		// An unknown platform falls back to the first entry, so the first entry acts as the
		// default; null means the asset is missing or has no entries.
		return (s.supportedPlatforms.Count > 0) ? s.supportedPlatforms[0] : null;
	}

	/// <summary>
	/// Gets the all platform data.
	/// </summary>
	/// <returns>All the data present in the asset.</returns>
	public static List<PlatformData> GetAllPlatforms()
	{
		// A missing asset gives a new empty list, but otherwise the asset's own list is returned
		// and changes to it change the asset.
		SupportedPlatforms s = GetInstance();
		if(s == null) {
			return new List<PlatformData>();
		}
		return s.supportedPlatforms;
	}

	#region Unity Callbacks
	/// <summary>
	/// Called when script is loaded.
	/// </summary>
	private void OnEnable()
	{
		//this checks to see if there are multiple singleton instances present, ensuring we only have one.
		if(s_Instance == null)
        {
            // The first instance to be enabled becomes the singleton.
            s_Instance = this;
        }
        else if(s_Instance != this)
        {
            // Any later instance removes itself so only one set of platform data is active.
            Destroy(this);
            return;
        }
		//since this is the only instance, we set the platform static now.
		if(s_Instance == this)
		{
			// The platform is captured only when the singleton is enabled.
			s_Platform = Application.platform;
		}
	}

	/// <summary>
	/// Called when script is unloaded.
	/// </summary>
	private void OnDisable()
	{
		//since we're no longer active, unassign this value.
		if(s_Instance == this)
		{
			// Clearing the instance lets the next GetInstance call load the asset again.
			s_Instance = null;
		}
	}
	#endregion

	#region Singleton Instance
	private static SupportedPlatforms s_Instance;
	#endregion

	#region Static Settings
	private static RuntimePlatform s_Platform = RuntimePlatform.WindowsEditor;
	#endregion
}
