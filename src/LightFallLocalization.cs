/// <summary>
/// Maps game values such as difficulty, run type, level and act to localization keys and returns
/// the localized text through LocalizationUtils. Each method picks a key with a switch and
/// localizes it. Levels and acts without a key give an empty string, while an unlisted difficulty
/// falls back to Normal.
/// </summary>
public static class LightFallLocalization
{
	public const string KEY_FONT_ACT_MESSAGE = "Font_Act";

	/// <summary>
	/// The difficulty group also holds the 100 percent and any percent run category keys used by
	/// LocalizeAnyPercent.
	/// </summary>
	public const string KEY_DIFFICULTY_NORMAL = "Difficulty_Normal";
	public const string KEY_DIFFICULTY_HARD = "Difficulty_Hard";
	public const string KEY_DIFFICULTY_100_PCT = "Difficulty_100Pct";
	public const string KEY_DIFFICULTY_ANY_PCT = "Difficulty_AnyPct";
	public const string KEY_FULL_SPEED_RUN_TITLE = "SpeedRun_FullRun_Title";
	public const string KEY_FULL_SPEED_RUN_DESC = "SpeedRun_FullRun_Desc";

	/// <summary>
	/// Controller layout option names; System, Default and Asian each have their own key.
	/// </summary>
	public const string KEY_CTRL_LAYOUT_SYSTEM = "Options_ControllerLayout_System";
	public const string KEY_CTRL_LAYOUT_DEFAULT = "Options_ControllerLayout_Default";
	public const string KEY_CTRL_LAYOUT_ASIAN = "Options_ControllerLayout_Asian";

	public const string KEY_LOADING = "LoadingScreen_Loading";

	public const string KEY_ACT_1_LONG_NAME = "Act1_FriendlyName";
	public const string KEY_ACT_2_LONG_NAME = "Act2_FriendlyName";
	public const string KEY_ACT_3_LONG_NAME = "Act3_FriendlyName";
	public const string KEY_ACT_4_LONG_NAME = "Act4_FriendlyName";
	public const string KEY_ACT_1_SHORT_NAME = "Act1_ShortNameUI";
	public const string KEY_ACT_2_SHORT_NAME = "Act2_ShortNameUI";
	public const string KEY_ACT_3_SHORT_NAME = "Act3_ShortNameUI";
	public const string KEY_ACT_4_SHORT_NAME = "Act4_ShortNameUI";

	/// <summary>
	/// Same key string as KEY_FULL_SPEED_RUN_TITLE, so both constants localize to the same text.
	/// </summary>
	public const string KEY_FULL_RUN = "SpeedRun_FullRun_Title";
	/// <summary>
	/// Level keys follow act.level numbering, with the prologue as 1.0.
	/// </summary>
	public const string KEY_LEVEL_1_0 = "LevelFriendlyName_1.0";
	public const string KEY_LEVEL_1_1 = "LevelFriendlyName_1.1";
	public const string KEY_LEVEL_1_2 = "LevelFriendlyName_1.2";
	public const string KEY_LEVEL_1_3 = "LevelFriendlyName_1.3";
	public const string KEY_LEVEL_2_1 = "LevelFriendlyName_2.1";
	public const string KEY_LEVEL_2_2 = "LevelFriendlyName_2.2";
	public const string KEY_LEVEL_2_3 = "LevelFriendlyName_2.3";
	public const string KEY_LEVEL_3_1 = "LevelFriendlyName_3.1";
	public const string KEY_LEVEL_3_2 = "LevelFriendlyName_3.2";
	public const string KEY_LEVEL_3_3 = "LevelFriendlyName_3.3";
	public const string KEY_LEVEL_3_4 = "LevelFriendlyName_3.4";
	public const string KEY_LEVEL_4_1 = "LevelFriendlyName_4.1";
	public const string KEY_LEVEL_4_2 = "LevelFriendlyName_4.2";
	public const string KEY_LEVEL_4_3 = "LevelFriendlyName_4.3";
	public const string KEY_LEVEL_4_4 = "LevelFriendlyName_4.4";

	public static string LocalizeDifficulty(EDifficulty difficulty)
	{
		string keyToLocalize;
		// Hard selects the hard key; Normal and any other value use the normal key.
		switch(difficulty)
		{
			case EDifficulty.Hard:
				keyToLocalize = KEY_DIFFICULTY_HARD;
				break;
			case EDifficulty.Normal:
			default:
				keyToLocalize = KEY_DIFFICULTY_NORMAL;
				break;
		}
		return LocalizationUtils.LocalizeString(keyToLocalize);
	}

	public static string LocalizeAnyPercent(bool isAnyPercent)
	{
		// True selects the any-percent key, false the 100-percent key.
		return LocalizationUtils.LocalizeString(isAnyPercent ? KEY_DIFFICULTY_ANY_PCT : KEY_DIFFICULTY_100_PCT);
	}

	public static string LocalizeLevel(ELevel level)
	{
		// Checked before the switch, so a level that counts as a full speed run always shows the
		// full-run title rather than its own name.
		if(ELevelsMap.IsFullSpeedRun(level))
		{
			return LocalizationUtils.LocalizeString(KEY_FULL_RUN);
		}
		// Example: A2L02_Hautes_Herbes maps to LevelFriendlyName_2.2; any level not listed returns
		// an empty string.
		switch(level)
		{
			case ELevel.A0Prologue:             return LocalizationUtils.LocalizeString(KEY_LEVEL_1_0);
			case ELevel.A1L01:                  return LocalizationUtils.LocalizeString(KEY_LEVEL_1_1);
			case ELevel.A1L02:                  return LocalizationUtils.LocalizeString(KEY_LEVEL_1_2);
			case ELevel.A1L03:                  return LocalizationUtils.LocalizeString(KEY_LEVEL_1_3);
			case ELevel.A2L01_Sentinel:         return LocalizationUtils.LocalizeString(KEY_LEVEL_2_1);
			case ELevel.A2L02_Hautes_Herbes:    return LocalizationUtils.LocalizeString(KEY_LEVEL_2_2);
			case ELevel.A2L03_Temple:           return LocalizationUtils.LocalizeString(KEY_LEVEL_2_3);
			case ELevel.A3L01_The_Ghostfields:  return LocalizationUtils.LocalizeString(KEY_LEVEL_3_1);
			case ELevel.A3L02_The_Rogue_Friend: return LocalizationUtils.LocalizeString(KEY_LEVEL_3_2);
			case ELevel.A3L03_The_Viperas_Forest:return LocalizationUtils.LocalizeString(KEY_LEVEL_3_3);
			case ELevel.A3L04_Sylveon:          return LocalizationUtils.LocalizeString(KEY_LEVEL_3_4);
			case ELevel.A4L01_Giant_Mouth:      return LocalizationUtils.LocalizeString(KEY_LEVEL_4_1);
			case ELevel.A4L02_Hidden_Grotto:    return LocalizationUtils.LocalizeString(KEY_LEVEL_4_2);
			case ELevel.A4L03_Numbras_Core:     return LocalizationUtils.LocalizeString(KEY_LEVEL_4_3);
			case ELevel.A4L04_CelestialPalace:  return LocalizationUtils.LocalizeString(KEY_LEVEL_4_4);
			default: return string.Empty;
		}
	}

	public static string LocalizeActLongName(ELevel level)
	{
		// The act comes from the level's config data, not the enum name; acts 1 to 4 pick a key
		// and any other number returns an empty string. Example: a level whose data reports act 3
		// yields the localized Act3_FriendlyName.
		LevelConfigData data = ELevelsMap.GetData(level);
		switch(data.Act())
		{
			case 1: return LocalizationUtils.LocalizeString(KEY_ACT_1_LONG_NAME);
			case 2: return LocalizationUtils.LocalizeString(KEY_ACT_2_LONG_NAME);
			case 3: return LocalizationUtils.LocalizeString(KEY_ACT_3_LONG_NAME);
			case 4: return LocalizationUtils.LocalizeString(KEY_ACT_4_LONG_NAME);
			default: return string.Empty;
		}
	}

	public static string LocalizeActShortName(ELevel level)
	{
		// Same act lookup as LocalizeActLongName, but picks the short UI keys.
		LevelConfigData data = ELevelsMap.GetData(level);
		switch(data.Act())
		{
			case 1: return LocalizationUtils.LocalizeString(KEY_ACT_1_SHORT_NAME);
			case 2: return LocalizationUtils.LocalizeString(KEY_ACT_2_SHORT_NAME);
			case 3: return LocalizationUtils.LocalizeString(KEY_ACT_3_SHORT_NAME);
			case 4: return LocalizationUtils.LocalizeString(KEY_ACT_4_SHORT_NAME);
			default: return string.Empty;
		}
	}
}
