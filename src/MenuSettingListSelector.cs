/*
 * Ties each list entry to one int or float value of a single game setting. Start selects the entry
 * matching the saved value, exactly for ints or within a tolerance based on neighbouring entries
 * for floats, before base.Start draws it. Every later refresh writes the selected entry's value to
 * the setting and then updates the label.
 */
using System;
using UnityEngine;

public class MenuSettingListSelector : MenuListSelector
{
    public const string LOC_KEY_REQUIRE_REBOOT = "Options_RequireReboot";

    public ELightFallSetting affectedSetting;
    /// <summary>
    /// Parallel to items: entry i holds the value written when item i is selected.
    /// </summary>
    public SettingItemMetaData[] metaData = new SettingItemMetaData[] { new SettingItemMetaData() };

    #region Classes
    [Serializable]
    public class SettingItemMetaData : ItemMetaData
    {
        public bool useInt;
        public int settingIntValue;
        public float settingFloatValue;
    }
    #endregion Classes

    #region Initializers
    protected override void Start()
    {
        for (int i = 0; i < metaData.Length; i++)
        {
            // Int entries need an exact match, and the first matching entry wins.
            if (metaData[i].useInt)
            {
                int value = Singletons.saveGame.settings.GetIntValue(affectedSetting, true);
                if (value == metaData[i].settingIntValue)
                {
                    currentSelection = i;
                    break;
                }
            }
            else
            {
                // calculate the delta between each item
                int deltaCount = 0;
                // The tolerance is half the smaller gap to neighbouring entries, at least 0.001. For
                // example, values 0.5, 1 and 2 give 0.25 for the middle entry.
                float delta = float.MaxValue;
                if (i > 0)
                {
                    delta = Mathf.Min(delta, Mathf.Abs(metaData[i].settingFloatValue - metaData[i - 1].settingFloatValue));
                    ++deltaCount;
                }
                if (i < metaData.Length - 1)
                {
                    delta = Mathf.Min(delta, Mathf.Abs(metaData[i].settingFloatValue - metaData[i + 1].settingFloatValue));
                    ++deltaCount;
                }
                // A single entry has no neighbours and gets the minimum tolerance of 0.001.
                delta = deltaCount > 0 ? Mathf.Max(0.001f, delta * 0.5f) : 0.001f;

                float value = Singletons.saveGame.settings.GetFloatValue(affectedSetting);
                if (LightfallUtilities.IsApproxEqual(value, metaData[i].settingFloatValue, delta))
                {
                    currentSelection = i;
                    break;
                }
            }
        }

        // If nothing matched, currentSelection keeps the 0 from Awake, and the refresh inside this
        // call writes entry 0's value to the setting.
        base.Start();
    }
    #endregion Initializers

    #region Selection and Refresh
    protected override ItemMetaData GetItemMetaData(int index)
    {
        return metaData[index];
    }

    public override ELightFallSetting GetAffectedSetting()
    {
        return affectedSetting;
    }

    public override void RefreshCurrentSelection()
    {
        // Out-of-range indices skip the write but still refresh the label and raise the event.
        if (currentSelection >= 0 && currentSelection < metaData.Length)
        {
            if (metaData[currentSelection].useInt)
                Singletons.saveGame.settings.SetValue(affectedSetting, metaData[currentSelection].settingIntValue);
            else
                Singletons.saveGame.settings.SetValue(affectedSetting, metaData[currentSelection].settingFloatValue);
        }

        base.RefreshCurrentSelection();
    }
    #endregion Selection and Refresh
}
