// Stand-in for I2 Localization's LocalizationManager: the current language, and term and asset look-ups in
// the loaded LanguageSources (Resources "I2Languages" and any added to Sources), with parameter filling.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace I2.Loc
{
    public delegate void OnLocalizeCallback();

    public static class LocalizationManager
    {
        /// <summary>Resources path of the source the game ships.</summary>
        const string GLOBAL_SOURCE_PATH = "I2Languages";

        /// <summary>Language codes (without region) written right to left.</summary>
        static readonly string[] s_RightToLeftCodes = { "ar", "dv", "fa", "he", "ku", "ps", "sd", "ug", "ur", "yi" };

        public static List<LanguageSource> Sources = new List<LanguageSource>();
        public static List<ILocalizationParamsManager> ParamManagers = new List<ILocalizationParamsManager>();

        /// <summary>Raised by LocalizeAll, after every live Localize component was refreshed.</summary>
        public static event OnLocalizeCallback OnLocalizeEvent;

        static string s_CurrentLanguage;
        static string s_CurrentLanguageCode;
        static bool s_Initialized;
        static LanguageSource s_GlobalSource;

        #region Current language

        public static string CurrentLanguage
        {
            get
            {
                InitializeIfNeeded();
                return s_CurrentLanguage;
            }
            set
            {
                InitializeIfNeeded();
                string language = GetSupportedLanguage(value);
                if (!string.IsNullOrEmpty(language) && s_CurrentLanguage != language)
                {
                    SetLanguageAndCode(language, GetLanguageCode(language), false, false);
                }
            }
        }

        public static string CurrentLanguageCode
        {
            get
            {
                InitializeIfNeeded();
                return s_CurrentLanguageCode;
            }
        }

        public static bool IsRight2Left { get; private set; }

        /// <summary>
        /// Makes LanguageName (and LanguageCode) current and refreshes everything localized. With
        /// RemoveNonSupportedLanguages, a language no source holds is refused and the closest supported
        /// name ("Chinese" for "Chinese (Simplified)") is used. Nothing happens when nothing changes,
        /// unless Force.
        /// </summary>
        public static void SetLanguageAndCode(string LanguageName, string LanguageCode, bool RemoveNonSupportedLanguages = true, bool Force = false)
        {
            InitializeIfNeeded();

            if (RemoveNonSupportedLanguages)
            {
                LanguageName = GetSupportedLanguage(LanguageName);
                if (string.IsNullOrEmpty(LanguageName))
                {
                    return;
                }
            }

            if (string.IsNullOrEmpty(LanguageCode))
            {
                LanguageCode = GetLanguageCode(LanguageName);
            }

            if (!Force && s_CurrentLanguage == LanguageName && s_CurrentLanguageCode == LanguageCode)
            {
                return;
            }

            SetCurrent(LanguageName, LanguageCode);
            LocalizeAll(Force);
        }

        /// <summary>The code of the language named Language in the sources ("fr" for "French"), or "" when none has it.</summary>
        public static string GetLanguageCode(string Language)
        {
            InitializeIfNeeded();
            for (int i = 0; i < Sources.Count; ++i)
            {
                int index = Sources[i].GetLanguageIndex(Language);
                if (index >= 0)
                {
                    return Sources[i].mLanguages[index].Code ?? string.Empty;
                }
            }

            return string.Empty;
        }

        public static bool HasLanguage(string Language, bool AllowDiscartingRegion = true, bool Initialize = true)
        {
            if (Initialize)
            {
                InitializeIfNeeded();
            }

            for (int i = 0; i < Sources.Count; ++i)
            {
                if (Sources[i].GetLanguageIndex(Language, AllowDiscartingRegion) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The names of the languages of all sources, each once, in source order.</summary>
        public static List<string> GetAllLanguages()
        {
            InitializeIfNeeded();
            var languages = new List<string>();
            for (int i = 0; i < Sources.Count; ++i)
            {
                var sourceLanguages = Sources[i].mLanguages;
                for (int j = 0; j < sourceLanguages.Count; ++j)
                {
                    if (sourceLanguages[j] != null && !string.IsNullOrEmpty(sourceLanguages[j].Name) && !languages.Contains(sourceLanguages[j].Name))
                    {
                        languages.Add(sourceLanguages[j].Name);
                    }
                }
            }

            return languages;
        }

        /// <summary>The name under which a source holds Language (exact, then without region); null when none does.</summary>
        static string GetSupportedLanguage(string Language)
        {
            for (int pass = 0; pass < 2; ++pass)
            {
                for (int i = 0; i < Sources.Count; ++i)
                {
                    int index = Sources[i].GetLanguageIndex(Language, pass == 1);
                    if (index >= 0)
                    {
                        return Sources[i].mLanguages[index].Name;
                    }
                }
            }

            return null;
        }

        static void SetCurrent(string language, string code)
        {
            s_CurrentLanguage = language;
            s_CurrentLanguageCode = code ?? string.Empty;

            string baseCode = s_CurrentLanguageCode;
            int separator = baseCode.IndexOfAny(new[] { '-', '_' });
            if (separator >= 0)
            {
                baseCode = baseCode.Substring(0, separator);
            }
            IsRight2Left = Array.IndexOf(s_RightToLeftCodes, baseCode.ToLowerInvariant()) >= 0;
        }

        #endregion

        #region Sources

        /// <summary>
        /// Drops destroyed sources and adds the one shipped in Resources ("I2Languages") when it is not
        /// there yet.
        /// </summary>
        public static void UpdateSources()
        {
            Sources.RemoveAll(source => source == null);

            if (s_GlobalSource == null)
            {
                s_GlobalSource = Resources.Load<LanguageSource>(GLOBAL_SOURCE_PATH);
                if (s_GlobalSource != null && string.IsNullOrEmpty(s_GlobalSource.name))
                {
                    s_GlobalSource.name = GLOBAL_SOURCE_PATH;
                }
            }

            if (s_GlobalSource != null && !Sources.Contains(s_GlobalSource))
            {
                Sources.Insert(0, s_GlobalSource);
            }
        }

        /// <summary>
        /// Loads the sources once (and again when one was destroyed), then makes sure the current
        /// language is one they hold: the device's language if they have it, else their first one.
        /// </summary>
        static void InitializeIfNeeded()
        {
            if (s_Initialized && !Sources.Exists(source => source == null))
            {
                return;
            }

            s_Initialized = true;
            UpdateSources();

            if (string.IsNullOrEmpty(s_CurrentLanguage) || GetSupportedLanguage(s_CurrentLanguage) == null)
            {
                string language = GetSupportedLanguage(Application.systemLanguage.ToString());
                if (language == null)
                {
                    List<string> languages = GetAllLanguages();
                    language = languages.Count > 0 ? languages[0] : null;
                }

                if (language != null)
                {
                    SetCurrent(language, GetLanguageCode(language));
                }
            }
        }

        #endregion

        #region Terms

        /// <summary>The term as held by the first source that has it, or null.</summary>
        public static TermData GetTermData(string term)
        {
            InitializeIfNeeded();
            for (int i = 0; i < Sources.Count; ++i)
            {
                TermData data = Sources[i].GetTermData(term);
                if (data != null)
                {
                    return data;
                }
            }

            return null;
        }

        /// <summary>The translation of Term in the current language, or null when no source has one.</summary>
        public static string GetTermTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0)
        {
            string translation;
            return TryGetTermTranslation(Term, out translation, FixForRTL, maxLineLengthForRTL) ? translation : null;
        }

        /// <summary>
        /// Looks Term up in each source for the current language. An empty cell counts as untranslated.
        /// "{[NAME]}" in the text is replaced by the first value a ParamManager gives for NAME; for a
        /// right-to-left language with FixForRTL, each line is put in display order.
        /// </summary>
        public static bool TryGetTermTranslation(string Term, out string Translation, bool FixForRTL = true, int maxLineLengthForRTL = 0)
        {
            Translation = null;
            if (string.IsNullOrEmpty(Term))
            {
                return false;
            }

            InitializeIfNeeded();
            for (int i = 0; i < Sources.Count; ++i)
            {
                TermData data = Sources[i].GetTermData(Term);
                if (data == null)
                {
                    continue;
                }

                string text = data.GetTranslation(Sources[i].GetLanguageIndex(s_CurrentLanguage));
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                text = ApplyLocalizationParams(text);
                if (FixForRTL && IsRight2Left && data.TermType == eTermType.Text)
                {
                    text = FixRTL(text, maxLineLengthForRTL);
                }

                Translation = text;
                return true;
            }

            return false;
        }

        static string ApplyLocalizationParams(string text)
        {
            if (ParamManagers.Count == 0)
            {
                return text;
            }

            int start = text.IndexOf("{[", StringComparison.Ordinal);
            while (start >= 0)
            {
                int end = text.IndexOf("]}", start + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    break;
                }

                string param = text.Substring(start + 2, end - start - 2);
                string value = GetParameterValue(param);
                if (value != null)
                {
                    text = text.Substring(0, start) + value + text.Substring(end + 2);
                    start = text.IndexOf("{[", start + value.Length, StringComparison.Ordinal);
                }
                else
                {
                    start = text.IndexOf("{[", end + 2, StringComparison.Ordinal);
                }
            }

            return text;
        }

        static string GetParameterValue(string param)
        {
            for (int i = 0; i < ParamManagers.Count; ++i)
            {
                var manager = ParamManagers[i];
                // A destroyed component manager is skipped.
                if (manager == null || (manager is UnityEngine.Object unityObject && unityObject == null))
                {
                    continue;
                }

                string value = manager.GetParameterValue(param);
                if (value != null)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Text is drawn left to right, so a right-to-left line is reversed into display order. With
        /// maxLineLength > 0, lines are first wrapped at spaces to at most that many characters.
        /// </summary>
        static string FixRTL(string text, int maxLineLength)
        {
            var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            if (maxLineLength > 0)
            {
                var wrapped = new List<string>();
                foreach (string line in lines)
                {
                    var current = new StringBuilder();
                    foreach (string word in line.Split(' '))
                    {
                        if (current.Length > 0 && current.Length + 1 + word.Length > maxLineLength)
                        {
                            wrapped.Add(current.ToString());
                            current.Length = 0;
                        }
                        if (current.Length > 0)
                        {
                            current.Append(' ');
                        }
                        current.Append(word);
                    }
                    wrapped.Add(current.ToString());
                }
                lines = wrapped;
            }

            for (int i = 0; i < lines.Count; ++i)
            {
                char[] chars = lines[i].ToCharArray();
                Array.Reverse(chars);
                lines[i] = new string(chars);
            }

            return string.Join("\n", lines);
        }

        #endregion

        #region Assets and refresh

        /// <summary>The asset named value in the sources' Assets lists, or null.</summary>
        public static UnityEngine.Object FindAsset(string value)
        {
            InitializeIfNeeded();
            for (int i = 0; i < Sources.Count; ++i)
            {
                UnityEngine.Object asset = Sources[i].FindAsset(value);
                if (asset != null)
                {
                    return asset;
                }
            }

            return null;
        }

        /// <summary>Refreshes every live Localize component, then raises OnLocalizeEvent.</summary>
        public static void LocalizeAll(bool Force = false)
        {
            InitializeIfNeeded();

            // Copied: a component's refresh may enable or destroy others.
            Localize[] components = Localize.s_Live.ToArray();
            for (int i = 0; i < components.Length; ++i)
            {
                if (components[i] != null)
                {
                    components[i].OnLocalize(Force);
                }
            }

            if (OnLocalizeEvent != null)
            {
                OnLocalizeEvent();
            }
        }

        #endregion
    }
}
