/*
 * Maps a serialized index to a narrator name key and returns it localized.
 */
using System;
using UnityEngine;

[Serializable]
public class NarratorSetting
{
    internal static readonly string[] NARRATORS = new string[]
			{ "Narrator_None", "Narrator_MysteriousWatcher", "Narrator_Stryx", "Narrator_Boss" };

    public int loc;

    public string GetLocalizedText()
    {
        // Index 0 and out-of-range values give an empty string; loc 2, for example, localizes the
        // third key.
        if (loc <= 0 || loc >= NARRATORS.Length)
            return string.Empty;

        return LocalizationUtils.LocalizeString(NARRATORS[loc]);
    }
}
