using System.Collections.Generic;
using UnityEngine;
using I2.Loc;
using UnityEngine.UI;
using System;
using Steamworks;

/// <summary>
/// Static helpers for choosing the game language, turning keys into per-platform terms, and
/// localizing strings, fonts and objects.
/// </summary>
public class LocalizationUtils
{

  //--Constants------------------------------------------------
  public const float SPREADSHEET_UPDATE_TIMEOUT = 10.0f; // 10 seconds

  public const string LANG_AUTO_DETECT = "Auto-detect"; // "Auto-detect" lang tag
  public const int MAX_USER_NAME_DISPLAY_LENGTH = 16; // 15 chars + an char for truncated marker
  public const string USER_NAME_TRUNC = "..." ; // 3 chars of truncation marker

  public const string ERROR_NO_LOC_KEY = "Empty loc key"; // Cannot have a text with nothing

  public const bool REMOVE_LAST_LANGUAGE = true; // remove last "Auto Select" language used in the scroller

  public const string KEY_FONT_DEFAULT = "Font_Default";
  public const string KEY_FONT_UI_TEXT = "Font_UI-Text";
  public const string KEY_FONT_UI_TEXT_LIGHT = "Font_UI-Text-Light";
  public const string KEY_FONT_UI_TEXT_SEMIBOLD = "Font_UI-Text-SemiBold";
  public const string KEY_FONT_UI_NUMBERS = "Font_UI-Numbers";

  public const string KEY_LANG_SYSTEM = "Options_Language_System"; // For the language selection

  public const string KEY_LANG_ENGLISH = "Options_Language_English";
  public const string KEY_LANG_JAPANESE = "Options_Language_Japanese";
  public const string KEY_LANG_FRENCH = "Options_Language_French";
  public const string KEY_LANG_SPANISH = "Options_Language_Spanish";
  public const string KEY_LANG_PORTUGUESE = "Options_Language_Portuguese";
  public const string KEY_LANG_GERMAN = "Options_Language_German";
  public const string KEY_LANG_RUSSIAN = "Options_Language_Russian";
  public const string KEY_LANG_CHINESE = "Options_Language_Chinese";
  public const string KEY_LANG_KOREAN = "Options_Language_Korean";

  public const string KEY_YES = "Generic_Yes";
  public const string KEY_NO = "Generic_No";
  public const string KEY_OK = "Generic_Ok";
  public const string KEY_PLAY = "Generic_Play";
  public const string KEY_ERASE = "Generic_Erase";
  public const string KEY_CANCEL = "Generic_Cancel";
  public const string KEY_VS = "Generic_Versus";

  // String language constants
  public const string LOC_LANG_ENGLISH = "English";
  public const string LOC_LANG_JAPANESE = "Japanese";
  public const string LOC_LANG_FRENCH = "French";
  public const string LOC_LANG_SPANISH = "Spanish";
  public const string LOC_LANG_PORTUGUESE = "Portuguese";
  public const string LOC_LANG_GERMAN = "German";
  public const string LOC_LANG_RUSSIAN = "Russian";
  public const string LOC_LANG_CHINESE = "Chinese";
  public const string LOC_LANG_KOREAN = "Korean";

  // IETF language codes (cf https://tools.ietf.org/html/bcp47#section-2.1)
  public const string IETF_LANGUAGE_ENGLISH = "en";
  public const string IETF_LANGUAGE_JAPANESE = "ja";
  public const string IETF_LANGUAGE_FRENCH = "fr";
  public const string IETF_LANGUAGE_SPANISH = "es";
  public const string IETF_LANGUAGE_PORTUGUESE = "pt";
  public const string IETF_LANGUAGE_GERMAN = "de";
  public const string IETF_LANGUAGE_RUSSIAN = "ru";
  public const string IETF_LANGUAGE_CHINESE = "zh";
  public const string IETF_LANGUAGE_KOREAN = "ko";

  public const char IETF_SEPARATOR_CHAR = '-';

  // String language constants for steam
  public const string STEAM_LANGUAGE_BRAZILIAN = "brazilian";
  public const string STEAM_LANGUAGE_BULGARIAN = "bulgarian";
  public const string STEAM_LANGUAGE_CZECH  = "czech";
  public const string STEAM_LANGUAGE_DANISH  = "danish";
  public const string STEAM_LANGUAGE_DUTCH  = "dutch";
  public const string STEAM_LANGUAGE_ENGLISH  = "english";
  public const string STEAM_LANGUAGE_FINNISH  = "finnish";
  public const string STEAM_LANGUAGE_FRENCH  =  "french";
  public const string STEAM_LANGUAGE_GERMAN  = "german";
  public const string STEAM_LANGUAGE_GREEK  = "greek";
  public const string STEAM_LANGUAGE_HUNGARIAN  = "hungarian";
  public const string STEAM_LANGUAGE_ITALIAN  = "italian";
  public const string STEAM_LANGUAGE_JAPANESE  = "japanese";
  public const string STEAM_LANGUAGE_KOREAN  = "koreana"; // Yes, koreana, not koreaN
  public const string STEAM_LANGUAGE_NORWEGIAN  = "norwegian";
  public const string STEAM_LANGUAGE_POLISH  = "polish";
  public const string STEAM_LANGUAGE_PORTUGUESE  = "portuguese";
  public const string STEAM_LANGUAGE_ROMANIAN  = "romanian";
  public const string STEAM_LANGUAGE_RUSSIAN  = "russian";
  public const string STEAM_LANGUAGE_CHINESE_SIMPLIFIED  = "schinese";
  public const string STEAM_LANGUAGE_SPANISH  = "spanish";
  public const string STEAM_LANGUAGE_SWEDISH  = "swedish";
  public const string STEAM_LANGUAGE_CHINESE_TRADITIONAL  = "tchinese";
  public const string STEAM_LANGUAGE_THAI  = "thai";
  public const string STEAM_LANGUAGE_TURKISH  = "turkish";
  public const string STEAM_LANGUAGE_ARABIC  = "arabic";
  public const string STEAM_LANGUAGE_UKRAINIAN  = "ukrainian";

  //--Language Tag--------------------------------------------

	public static bool IsLanguageIETF(string lang, string ietfTag)
	{
		// True when lang starts with the tag (ignoring case) and the tag is not the front of a
		// longer word. For example, with "en": "en" and "EN-us" match, "en_US" matches because '_'
		// is not a letter, and "eng" does not match.
		return ((lang.IndexOf(ietfTag, StringComparison.OrdinalIgnoreCase) == 0) && (lang.Length <= ietfTag.Length || lang[ietfTag.Length] == IETF_SEPARATOR_CHAR || !char.IsLetter(lang[ietfTag.Length])));
	}

  public static bool IsAsianLanguage(string lang)
  {
      // Compares against the full language names, not the IETF codes.
      return (lang == LOC_LANG_CHINESE ||
              lang == LOC_LANG_JAPANESE ||
              lang == LOC_LANG_KOREAN);
  }

  // use by options popup
  public static bool IsValidLanguage(string lang)
  {
      return (lang == LOC_LANG_ENGLISH ||
              lang == LOC_LANG_CHINESE ||
              lang == LOC_LANG_FRENCH ||
              lang == LOC_LANG_JAPANESE ||
              lang == LOC_LANG_PORTUGUESE ||
              lang == LOC_LANG_RUSSIAN ||
              lang == LOC_LANG_SPANISH ||
              lang == LOC_LANG_KOREAN
        );
  }

  public static string GetLanguage()
  {
    return LocalizationManager.CurrentLanguage;
  }

	public static void SetLanguage(string lang)
	{
		// Auto-detect prefers the Steam client language when Steam is up, and falls back to the OS
		// language otherwise.
		bool isAuto = (lang == LANG_AUTO_DETECT);

		if (SteamManager.Initialized && isAuto)
		{
			string platformLang = SteamApps.GetCurrentGameLanguage();
			// Both Simplified and Traditional Chinese map to the single "Chinese" language.
			if (platformLang == STEAM_LANGUAGE_CHINESE_TRADITIONAL ||
			    platformLang == STEAM_LANGUAGE_CHINESE_SIMPLIFIED)
			{
				SetLangCN();
			}
			else if (platformLang == STEAM_LANGUAGE_FRENCH)
			{
				SetLangFR();
			}
			else if (platformLang == STEAM_LANGUAGE_JAPANESE)
			{
				SetLangJP();
			}
			else if (platformLang == STEAM_LANGUAGE_PORTUGUESE)
			{
				SetLangPT();
			}
			else if (platformLang == STEAM_LANGUAGE_RUSSIAN)
			{
				SetLangRU();
			}
			else if (platformLang == STEAM_LANGUAGE_SPANISH)
			{
				SetLangES();
			}
            else if (platformLang == STEAM_LANGUAGE_KOREAN)
            {
                SetLangKR();
            }
			else
			{
				SetLangEN();
			}

			// Set master audio to dynamic language, which will use the SysLang
			Singletons.ReloadMasterAudio();

			return;
		}

		// An explicit choice goes through a SystemLanguage so both paths share one switch. Unknown
		// names end up as English.
		SetLanguage_Internal(isAuto ? Application.systemLanguage : LocalizationLanguageToSystemLanguage(lang));
	}

	static void SetLanguage_Internal(SystemLanguage sysLang)
	{
		// Any OS language without its own case, German included, becomes English.
		switch (sysLang)
		{
			case SystemLanguage.ChineseSimplified:
			case SystemLanguage.ChineseTraditional:
			case SystemLanguage.Chinese:
				SetLangCN();
				break;
			case SystemLanguage.French:
				SetLangFR();
				break;
			case SystemLanguage.Japanese:
				SetLangJP();
				break;
			case SystemLanguage.Portuguese:
				SetLangPT();
				break;
			case SystemLanguage.Russian:
				SetLangRU();
				break;
			case SystemLanguage.Spanish:
				SetLangES();
				break;
            case SystemLanguage.Korean:
                SetLangKR();
                break;
			default:
				SetLangEN();
				break;
		}

        // Set master audio to dynamic language, which will use the SysLang
        Singletons.ReloadMasterAudio();
	}

	static void SetLangCN()
	{
		// Setting the language and code also lets I2 switch to the Chinese font terms.
		LocalizationManager.SetLanguageAndCode(LOC_LANG_CHINESE, LocalizationManager.GetLanguageCode(LOC_LANG_CHINESE));  // Need to set the Chinese version of the font

		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Chinese;

        // Chinese, Portuguese, Russian, Spanish and Korean turn on subtitles unless the user chose
        // a setting. English, French and Japanese leave it alone.
        Singletons.saveGame.settings.EnableSubtitlesIfNotSetByUser();
	}

	static void SetLangFR()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_FRENCH, LocalizationManager.GetLanguageCode(LOC_LANG_FRENCH));

		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.French;
	}

	static void SetLangDE()
	{
		SetLangEN();  // Default To English since we want to remove it, don't need to worry about the loc text
		}

	static void SetLangJP()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_JAPANESE, LocalizationManager.GetLanguageCode(LOC_LANG_JAPANESE));
		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Japanese;
	}

	static void SetLangPT()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_PORTUGUESE, LocalizationManager.GetLanguageCode(LOC_LANG_PORTUGUESE));
		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Portuguese;

		Singletons.saveGame.settings.EnableSubtitlesIfNotSetByUser();
	}

	static void SetLangRU()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_RUSSIAN, LocalizationManager.GetLanguageCode(LOC_LANG_RUSSIAN));
		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Russian;

		Singletons.saveGame.settings.EnableSubtitlesIfNotSetByUser();
	}

	static void SetLangES()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_SPANISH, LocalizationManager.GetLanguageCode(LOC_LANG_SPANISH));
		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Spanish;

		Singletons.saveGame.settings.EnableSubtitlesIfNotSetByUser();
	}

	static void SetLangEN()
	{
		LocalizationManager.SetLanguageAndCode(LOC_LANG_ENGLISH, LocalizationManager.GetLanguageCode(LOC_LANG_ENGLISH));
		// Language logic

		DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.English;
	}

	static void SetLangKR()
	{
        LocalizationManager.SetLanguageAndCode(LOC_LANG_KOREAN, LocalizationManager.GetLanguageCode(LOC_LANG_KOREAN));
        // Language logic

        DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = SystemLanguage.Korean;
        Singletons.saveGame.settings.EnableSubtitlesIfNotSetByUser();
	}

    //-------------------------------------------------------

    // Returns the closest thing to the specified app lang
    public static SystemLanguage LocalizationLanguageToSystemLanguage(string lang)
    {
        // This is the inverse of SystemLanguageToLocalizationLanguage for the supported languages.
        // Anything else, including "Auto-detect", gives English.
        if (lang == LOC_LANG_CHINESE)
        {
            return SystemLanguage.Chinese;
        }
        else if (lang == LOC_LANG_FRENCH)
        {
            return SystemLanguage.French;
        }
        else if (lang == LOC_LANG_JAPANESE)
        {
            return SystemLanguage.Japanese;
        }
        else if (lang == LOC_LANG_PORTUGUESE)
        {
            return SystemLanguage.Portuguese;
        }
        else if (lang == LOC_LANG_RUSSIAN)
        {
            return SystemLanguage.Russian;
        }
        else if (lang == LOC_LANG_SPANISH)
        {
            return SystemLanguage.Spanish;
        }
        else if (lang == LOC_LANG_KOREAN)
        {
            return SystemLanguage.Korean;
        }

        return SystemLanguage.English;
    }

    // Returns the string for the specified Unity SystemLang
    public static string SystemLanguageToLocalizationLanguage(SystemLanguage lang)
    {
        switch (lang)
        {
            case SystemLanguage.ChineseSimplified:
            case SystemLanguage.ChineseTraditional:
            case SystemLanguage.Chinese:
                {
                    return LOC_LANG_CHINESE;
                }
            case SystemLanguage.French:
                {
                    return LOC_LANG_FRENCH;
                }
            case SystemLanguage.Japanese:
                {
                    return LOC_LANG_JAPANESE;
                }
            case SystemLanguage.Portuguese:
                {
                    return LOC_LANG_PORTUGUESE;
                }
            case SystemLanguage.Russian:
                {
                    return LOC_LANG_RUSSIAN;
                }
            case SystemLanguage.Spanish:
                {
                    return LOC_LANG_SPANISH;
                }
            case SystemLanguage.Korean:
                {
                    return LOC_LANG_KOREAN;
                }
            case SystemLanguage.English:
            default:
                {
                    return LOC_LANG_ENGLISH;
                }
        }
    }

    /// <summary>
    /// Index 0 (or below) is the auto-detect entry at the top of the list. Later entries are I2
    /// languages shifted by one.
    /// </summary>
    public static string LanguageIndexToLanguage(int index)
    {
        // Auto detect
        if (index <= 0)
        {
            return LANG_AUTO_DETECT;
        }

        // Shift past the auto-detect slot. For example, list index 2 becomes I2 language 1.
        index--;

        // Reg languages
        List<string> languages = LocalizationManager.GetAllLanguages();
        // Indices past the range fall back to auto-detect.
        if (index < languages.Count - 1)
        {
            return languages[index];
        }

        // Auto select last
        return LANG_AUTO_DETECT;
    }

    // remove "_pc" etc for all platform suffixed tags
    public static string RemovePlatformSuffixes(string key)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // get suffixes
        var platforms = SupportedPlatforms.GetAllPlatforms();
        // Several platforms can share a suffix, so duplicates are dropped.
        var suffixes = new List<string>(platforms.Count);
        for (int i = 0; i < platforms.Count; ++i)
        {
            if (!string.IsNullOrEmpty(platforms[i].localizationSuffix))
            {
                suffixes.AddIfUnique(platforms[i].localizationSuffix);
            }
        }

        // Removes at most one suffix, matched without regard to case. For example, "Title_PC" with
        // suffix "_pc" becomes "Title".
        for (int i = 0; i < suffixes.Count; ++i)
        {
            if (key.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase))
            {
                key = key.Remove(key.Length - suffixes[i].Length);
                break;
            }
        }

        return key;
    }

    // returns "key_ps4" for ps4 if found, else "key" if found, else a key of another platform if found, else an empty string
    public static string GetFinalKeyFromGeneric(string key)
    {
        return GetFinalKeyFromGeneric(key, SupportedPlatforms.GetCurrentPlatform());
    }

    // returns "key_ps4" for ps4 if found, else "key" if found, else a key of another platform if found, else an empty string
    static string GetFinalKeyFromGeneric(string key, RuntimePlatform platform)
    {
        // Order of lookups: the key with this platform's suffix, then the plain key, then the key
        // with any other platform's suffix. A null or empty key, or no match, gives an empty
        // string.
        if (!string.IsNullOrEmpty(key))
        {
            // get suffixes
            var platforms = SupportedPlatforms.GetAllPlatforms();
            var keys = new List<string>(platforms.Count);
            for (int i = 0; i < platforms.Count; ++i)
            {
                if (platforms[i].platform == platform)
                {
                    // correct platform! try to find loc and if so, return it
                    if (!string.IsNullOrEmpty(platforms[i].localizationSuffix))
                    {
                        var locKey = key + platforms[i].localizationSuffix;
                        // GetTermData returning null means the term is not in any loaded source.
                        if (LocalizationManager.GetTermData(locKey) != null)
                        {
                            return locKey;
                        }
                    }

                    // use default loc or whatever is found loc
                    if (LocalizationManager.GetTermData(key) != null)
                    {
                        return key;
                    }
                }
                else if (!string.IsNullOrEmpty(platforms[i].localizationSuffix))
                {
                    // Other platforms' suffixes are collected in platform list order, which
                    // decides which fallback wins.
                    keys.Add(platforms[i].localizationSuffix);
                }
            }

            // use default loc when this platform has no data of its own
            if (LocalizationManager.GetTermData(key) != null)
            {
                return key;
            }

            // try all non-matching platforms
            for (int i = 0; i < keys.Count; ++i)
            {
                var locKey = key + keys[i];
                if (LocalizationManager.GetTermData(locKey) != null)
                {
                    return locKey;
                }
            }
        }

        return string.Empty;
    }

    //-----------------------------------------------

    // truncates long user names for display
    public static string StripUserName(string userName)
    {
        if (userName.Length > MAX_USER_NAME_DISPLAY_LENGTH)
        {
            // Cuts to MAX_USER_NAME_DISPLAY_LENGTH - 2 characters and then appends the marker.
            return userName.Remove(MAX_USER_NAME_DISPLAY_LENGTH - 2) + USER_NAME_TRUNC;
        }

        return userName;
        }

    //--Localize-------------------------------------------------

    // Takes a loc key and returns the localized string
    public static string LocalizeString(string locKey)
    {
        return LocalizeString(locKey, SupportedPlatforms.GetCurrentPlatform());
    }

  // Takes a loc key and returns the localized string
  static string LocalizeString(string locKey, RuntimePlatform platform)
    {
    // Returns a visible error text instead of null, so callers can assign the result straight to
    // UI.
    if (string.IsNullOrEmpty(locKey))
    {
      return ERROR_NO_LOC_KEY;
    }

    string tmp;

    // Keep a printable copy of the key for the "not found" message
    string rawKey = locKey;
    // Walks backwards so that replacing a character does not shift the indices still to be
    // visited. Each control character becomes "{IC}".
    for (int i = rawKey.Length - 1; i >= 0; --i)
      if (char.IsControl(rawKey[i]))
      {
        rawKey = rawKey.Remove(i, 1);
        rawKey = rawKey.Insert(i, "{IC}");
      }

    // try to find a specific subkey location localization
    locKey = GetFinalKeyFromGeneric(RemovePlatformSuffixes(locKey), platform);

    // Try to get string
    if (!LocalizationManager.TryGetTermTranslation(locKey, out tmp))
    {
      // The message shows the key as passed in, not the resolved one, which is empty when nothing
      // matched.
      return "Loc key (" + rawKey + ") not found";
    }
    
    return tmp;
  }

    // Takes a loc key and returns the localized object (usually a sprite)
    public static ObjType LocalizeObject<ObjType>(string locKey) where ObjType : UnityEngine.Object
    {
        return LocalizeObject<ObjType>(locKey, SupportedPlatforms.GetCurrentPlatform());
    }

  // Takes a loc key and returns the localized object (usually a sprite)
  static ObjType LocalizeObject<ObjType>(string locKey, RuntimePlatform platform) where ObjType : UnityEngine.Object
  {
      // An empty key gives null, unlike LocalizeString, so callers must null-check.
      if (string.IsNullOrEmpty(locKey))
      {
        return null;
      }

      locKey = GetFinalKeyFromGeneric(RemovePlatformSuffixes(locKey), platform);

    // Considering we don't know the tag, try to do local first then default
    string locAssetTag = LocalizeString(locKey, platform);

    // I2's asset list is tried first and the ResourceManager only as a fallback.
    var obj = LocalizationManager.FindAsset(locAssetTag) as ObjType;

    if (obj == null)
    {    
      obj = ResourceManager.pInstance.GetAsset<ObjType>(locAssetTag);
    }

    return obj;
  }
  
  //--Localized Object/String-------------------------------------------------

  public class LocalizedStringAndObject<ObjType> where ObjType : UnityEngine.Object
  {
    public string str;
    public ObjType obj;
  }

  // Convenience function to localize text and an object at once
  public static LocalizedStringAndObject<ObjType> LocalizeStringAndObject<ObjType>(string textLocKey, string objLocKey) where ObjType : UnityEngine.Object
  {
        return LocalizeStringAndObject<ObjType>(textLocKey, objLocKey, SupportedPlatforms.GetCurrentPlatform());
  }

  // Convenience function to localize text and an object at once
  static LocalizedStringAndObject<ObjType> LocalizeStringAndObject<ObjType>(string textLocKey, string objLocKey, RuntimePlatform platform) where ObjType : UnityEngine.Object
  {
    // The text and the object are resolved separately, so either one can fail without affecting
    // the other.
    return new LocalizedStringAndObject<ObjType>()
    {
            str = LocalizeString(textLocKey, platform),
            obj = LocalizeObject<ObjType>(objLocKey, platform)
    };
  }

  //--Localized Text GameObjects-----------------------------------------------

  // Allows for a text object to be localized with an optional font key
  public static void LocalizeText(ref Text text, string locKey, string fontKey = KEY_FONT_DEFAULT)
  {
    LocalizeText(ref text, locKey, SupportedPlatforms.GetCurrentPlatform(), fontKey);
  }

    // Allows for a text object to be localized with an optional font key
    static void LocalizeText(ref Text text, string locKey, RuntimePlatform platform, string fontKey = KEY_FONT_DEFAULT)
  {
    var StringAndFont = LocalizeStringAndObject<Font>(locKey, fontKey, platform);
    // When no font is found the text is still set and the old font is kept.
    LocalizeFontRaw(ref text, StringAndFont.str, StringAndFont.obj);    
  }

  // Allows text object to be localized with just a font key
  public static void LocalizeFont(ref Text text, string fontKey = KEY_FONT_DEFAULT)
  {
    Font font = LocalizeObject<Font>(fontKey);
    LocalizeFontRaw(ref text, font);
    }

  // Allows text object to be localized with just a font key and a raw string
  public static void LocalizeFont(ref Text text, string rawText, string fontKey = KEY_FONT_DEFAULT)
  {
    LocalizeFont(ref text, rawText, SupportedPlatforms.GetCurrentPlatform(), fontKey);
  }

  // Allows text object to be localized with just a font key and a raw string
  static void LocalizeFont(ref Text text, string rawText, RuntimePlatform platform, string fontKey = KEY_FONT_DEFAULT)
  {
    Font font = LocalizeObject<Font>(fontKey, platform);
    LocalizeFontRaw(ref text, rawText, font);
  }

  //--Localize Text-------------------------------------------

  // Just changes the font and doesn't mangle the text string
  public static void LocalizeFontRaw(ref Text text, Font font)
  {
    // Both overloads ignore a null Text, so callers can pass optional fields.
    if (text == null)
    {
      return;
    }

    // If we found a localized asset for this font, then set it, else just leave it as is
    if (font != null)
    {
      text.font = font;
    }    
  }

  // Changes the font and the text string to the ones specified
  public static void LocalizeFontRaw(ref Text text, string rawText, Font font)
  {
    if (text == null)
    {
      return;
    }
    
    // Set the font so it will change to the proper character set
    LocalizeFontRaw(ref text, font);

    text.text = rawText;
  }

  //--Spreadsheet Updating------------------------------------

  // provide a 10 sec timeout for google spreadsheets
  // So it's possible to get a URL that returns a BLANK string if the sheet is too big
  // in which case the import will freeze up for a couple minutes on failing to parse the empty string
  // so here we create requests w/ a 10 sec timeout, so it won't hang for 2 minutes
  // an "up to date" result also counts as success, so that doesn't trigger a failure
  // since it's set to auto download spreadsheets that are out of date, but timing out without
  // a valid response can trigger that prematurely
  class HandleAndLocSource
  {
    public HTTPRequestHandle handle;
    public LanguageSource source;
    public eSpreadsheetUpdateMode mode;

    public HandleAndLocSource(HTTPRequestHandle h, LanguageSource s, eSpreadsheetUpdateMode m)
    {
      handle = h;
      source = s;
      mode = m;
    }
  }

  /// <summary>
  /// Requests still in flight for the current UpdateLoc. When this list becomes empty the stored
  /// callback is fired.
  /// </summary>
  static List<HandleAndLocSource> s_UpdateLocHandles = new List<HandleAndLocSource>();
  static Action<bool> s_UpdateLocCallback = null;

    public static void UpdateLoc(eSpreadsheetUpdateMode mode, Action<bool> callback)
    {
        // A new update cancels the previous one. The list is copied and cleared first so that
        // completions fired by the cancel find no entry.
        HandleAndLocSource[] handles = s_UpdateLocHandles.ToArray();
        s_UpdateLocHandles.Clear();

        for (int i = 0; i < handles.Length; ++i)
        {
            handles[i].handle.Cancel();
        }

        // The earlier caller is still answered, with failure, before its callback is replaced.
        LightfallUtilities.SafeInvokeAndNull(ref s_UpdateLocCallback, false);

        s_UpdateLocCallback = callback;

        // Sources are refreshed before the list is read, so the count below matches the requests.
        LocalizationManager.UpdateSources();

        int failToRunCount = 0;

        for (int i = 0; i < LocalizationManager.Sources.Count; ++i)
        {
            var www = LocalizationManager.Sources[i].Import_Google_CreateWWWcall(true);
            var handle = new HTTPRequestHandle(www, SPREADSHEET_UPDATE_TIMEOUT, OnRequestCompleted, null, true);
            var hns = new HandleAndLocSource(handle, LocalizationManager.Sources[i], mode);
            // The handle is added before Run, in case Run completes synchronously and the callback
            // searches for it.
            s_UpdateLocHandles.Add(hns);

            if (!handle.Run())
            {
                ++failToRunCount;
                // A request that fails to start is dropped. The others still report through
                // OnRequestCompleted.
                s_UpdateLocHandles.Remove(hns);
            }
        }

        // With no sources there is nothing to fetch, which counts as success.
        if (LocalizationManager.Sources.Count < 1)
        {
            LightfallUtilities.SafeInvokeAndNull(ref s_UpdateLocCallback, true);
        }
        else if (failToRunCount >= LocalizationManager.Sources.Count)
        {
            LightfallUtilities.SafeInvokeAndNull(ref s_UpdateLocCallback, false);
        }
    }

  static void OnRequestCompleted(HTTPRequestHandle handle)
  {
    // A handle that is not found was cancelled or already counted, so it is ignored.
    var index = s_UpdateLocHandles.FindIndex(hns => hns.handle == handle);

    if (index < 0)
    {
      // already handled
      return;
    }

    var source = s_UpdateLocHandles[index].source;
    var mode = s_UpdateLocHandles[index].mode;

    s_UpdateLocHandles.RemoveAt(index);

    bool success;

    if (handle.wasCompleted && handle.hasSucceeded)
    {
        // output is "" on success and error message on failure
        var error = source.Import_Google_Result(handle.targetRequest.text, mode, false);

        // "Up to date" counts as success, so a current sheet is not treated as a failed download.
        success = string.IsNullOrEmpty(error) || error == "LanguageSource is up-to-date";
    }
    else
    {
      success = false;
    }

    // Only the last request to finish reports, and its own result becomes the overall result.
    if (s_UpdateLocHandles.Count < 1)
    {
      LightfallUtilities.SafeInvokeAndNull(ref s_UpdateLocCallback, success);
    }
  }
}
