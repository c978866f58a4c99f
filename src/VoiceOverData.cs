/*
 * Describes voice-over sequences as serializable data. A component holds sequences, and each
 * sequence has an optional audio ID and a list of text items. Each item has a localization key, a
 * narrator, an audio ID and a display time that can be overridden per language.
 */
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;

public class VoiceOverData : MonoBehaviour
{
	public List<VoiceOverSequenceData> sequencesData;

	public VoiceOverData()
	{
		sequencesData = new List<VoiceOverSequenceData>();
		sequencesData.Add(new VoiceOverSequenceData());
	}
}

[System.Serializable]
public class VoiceOverSequenceData
{
	public string name;
	public string audioID;		// SFX ID
	public List<VoiceOverInfo> texts;

	public VoiceOverSequenceData()
	{
		texts = new List<VoiceOverInfo>();
		texts.Add(new VoiceOverInfo());
	}

	/// <summary>
	/// Sums the item durations in order, skipping null items; for example, items of 4 and 6 give
	/// 10.
	/// </summary>
	public float GetTotalDuration()
	{
		float duration = 0;

		for (int i = 0; i < texts.Count; i++)
		{
			if (texts[i] != null)
			{
				duration += texts[i].GetDuration();
			}
		}

		return duration;
	}
}

[System.Serializable]
public class VoiceOverInfo
{
	public string locKey;       // Localization Key (should match resource key)
	public NarratorSetting narrator;
	public string audioID;		// SFX ID
	public float showDuration = 4;

	public SubtitleTimingModifier[] subtitleModifiers = new SubtitleTimingModifier[0];

	public float GetDuration()
	{
		// The first modifier whose language equals the current language, ignoring case, sets the
		// duration; if none matches, showDuration applies.
		for (int i = 0; i < subtitleModifiers.Length; i++)
		{
			SubtitleTimingModifier modifier = subtitleModifiers[i];
			if (!string.IsNullOrEmpty(modifier.language) && string.Equals(modifier.language, LocalizationManager.CurrentLanguage, System.StringComparison.OrdinalIgnoreCase))
			{
				return modifier.duration;
			}
		}

		return showDuration;
	}
}

[System.Serializable]
public class SubtitleTimingModifier
{
    public LocalizationLanguageId language;
	public float duration;
}
