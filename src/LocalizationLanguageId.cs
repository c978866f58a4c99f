/*
 * Wraps a serializable language name that defaults to auto-detect, with implicit conversions to
 * and from string.
 */
using System;
using UnityEngine;

[Serializable]
public class LocalizationLanguageId
{
    public string language;

    public LocalizationLanguageId()
    {
        language = LocalizationUtils.LANG_AUTO_DETECT;
    }

    public LocalizationLanguageId(string lang)
    {
        // Unsupported names such as German fall back to auto-detect, whereas the string conversion
        // stores any value unchecked.
        language = LocalizationUtils.IsValidLanguage(lang) ? lang : LocalizationUtils.LANG_AUTO_DETECT;
    }

    public static implicit operator string(LocalizationLanguageId obj)
    {
        return obj.language;
    }

    public static implicit operator LocalizationLanguageId(string val)
    {
        return new LocalizationLanguageId { language = val };
    }
}
