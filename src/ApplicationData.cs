/*
 * Holds the game's global settings as a ScriptableObject asset at ASSET_PATH, reached through the
 * static GetInstance singleton. GetInstance loads the asset on first use, and OnEnable/OnDisable
 * keep s_Instance pointing at one live copy. The static helpers read through that instance:
 * FIXED_DELTA_TIME_MODIFIER compares the configured step to a 0.02 s step, and
 * IsAsianLayoutLanguage looks a language up in asianLayoutLanguages.
 */
using UnityEngine;
using TelmeTra;

public class ApplicationData : ScriptableObject
{
	public const float OLD_FIXED_DELTA_TIME = 0.02f;
	public const int INITIAL_SPEED_RUN_VERSION = 0;

	private const string ASSET_PATH = "Assets/Resources/Config/ApplicationData.asset";

	private static float s_Mod = 1f;
	private static bool s_IsModUpToDate = false;

	public string version;
	public bool recursiveCameraPositionning = true;
	public bool forceFixedDeltaTime = true;
	public float fixedDeltaTime = OLD_FIXED_DELTA_TIME;
	public bool forceMaxDeltaTime = true;
	public float maxDeltaTime = 0.1f;
	public bool showFpsCounter = true;
	public int speedRunVersion;
	public LocalizationLanguageId lang;
	public bool updateLocOnBoot;
	public bool forceKeyboardLayout;
	public EKeyboardInputLayout keyboardLayout;
	public bool forceJoystickLayout;
	public EJoystickInputLayout joystickLayout;
	public LocalizationLanguageId[] asianLayoutLanguages = new LocalizationLanguageId[] { new LocalizationLanguageId(LocalizationUtils.LOC_LANG_JAPANESE), new LocalizationLanguageId(LocalizationUtils.LOC_LANG_CHINESE), new LocalizationLanguageId(LocalizationUtils.LOC_LANG_KOREAN) };
	public PlatformSpecificFont userNameFont;

	/// <summary>
	/// Equals 50 × fixedDeltaTime, so 0.02 gives 1 and 0.01 gives 0.5. It is computed on first read
	/// and cached, and nothing in this class clears s_IsModUpToDate, so later edits to
	/// fixedDeltaTime are not seen.
	/// </summary>
	public static float FIXED_DELTA_TIME_MODIFIER
	{
		get
		{
			if (!s_IsModUpToDate)
			{
				s_IsModUpToDate = true;
				s_Mod = 50f * GetInstance().fixedDeltaTime;
			}
			return s_Mod;
		}
	}

	private static ApplicationData s_Instance = null;

	public static bool IsAsianLayoutLanguage(string lang)
	{
		ApplicationData applicationData = GetInstance();
		if (applicationData == null)
		{
			return false;
		}
		return applicationData.asianLayoutLanguages.FirstIndex((LocalizationLanguageId l) => (string)l == lang) >= 0;
	}

	public static ApplicationData GetInstance()
	{
		if (s_Instance == null)
		{
			s_Instance = AssetUtilities.LoadOrCreateAsset<ApplicationData>(ASSET_PATH, true);
		}
		return s_Instance;
	}

	/// <summary>
	/// The first copy to be enabled becomes the singleton and any other copy destroys itself, so
	/// GetInstance keeps returning one object.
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

	private void OnDisable()
	{
		if (s_Instance == this)
		{
			s_Instance = null;
		}
	}
}
