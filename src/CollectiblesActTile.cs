/*
 * Shows one act on a tile: a header with the act's name and one row per level, where each row
 * holds a level label and one animator per collectible. Refresh fills the rows in order from the
 * panel's level list and clears any rows left over. SetSelection highlights a single collectible
 * in a single row and clears the selection in every other row.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class CollectiblesActTile : MenuComponent
{
    [Serializable]
    public class LevelData
    {
        public Text        level;
        public Animator[] collectibles;

        private static readonly int UNLOCKED_ANIM_PARAM = Animator.StringToHash("IsUnlocked");
        private static readonly int SELECTED_ANIM_PARAM = Animator.StringToHash("IsSelected");

        public void Refresh(ELevel lvl, List<StoryData.CollectibleData> data)
        {
            // NONE, Max, SplashScreen or missing data all hide the row.
            bool isActive = lvl != ELevel.NONE && lvl != ELevel.Max && lvl != ELevel.SplashScreen && data != null;

            if (level != null)
            {
                level.gameObject.SetActive(isActive);

                if (isActive)
                {
                    LocalizationUtils.LocalizeFont(ref level, LightFallLocalization.LocalizeLevel(lvl), "Font_UI-Text");
                }
            }

            if (collectibles != null)
            {
                for (int i = 0; i < collectibles.Length; ++i)
                {
                    if (collectibles[i] != null)
                    {
                        // A slot is shown only when the level has a collectible at that index.
                        // With 3 entries and 5 animators, the last two are hidden.
                        bool isActive_ = isActive && data.Count > i;
                        collectibles[i].gameObject.SetActive(isActive_);

                        if (isActive_)
                        {
                            // Unlock state comes from the current progression slot, whatever slot
                            // the data was built for.
                            bool isUnlocked = Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(data[i].id);

                            collectibles[i].SetBool(UNLOCKED_ANIM_PARAM, isUnlocked);
                        }
                    }
                }
            }
        }

        public void SetSelection(int collectible)
        {
            for (int i = 0; i < collectibles.Length; ++i)
            {
                // SetBool is skipped on inactive or uninitialized animators.
                if (collectibles[i] != null && collectibles[i].isActiveAndEnabled && collectibles[i].isInitialized)
                {
                    collectibles[i].SetBool(SELECTED_ANIM_PARAM, collectible == i);
                }
            }
        }
    }

    public const string ACT_SEPARATOR = " - ";

    public Text act;

    public LevelData[] levels = new LevelData[0];

    public CollectiblesActTile() : base(false, false, false)
    {
    }

    public void Refresh(List<CollectiblesPanel.LevelAndCollectibleData> levelsData)
    {
        // Empty or null data leaves the whole tile unchanged.
        if (levelsData == null || levelsData.Count < 1)
        {
            return;
        }

        if (act != null)
        {
            // The act name comes from the first entry's level, as the short name, then " - ", then
            // the long name.
            string actName = LightFallLocalization.LocalizeActShortName(levelsData[0].level.Level()) + ACT_SEPARATOR + LightFallLocalization.LocalizeActLongName(levelsData[0].level.Level());
            LocalizationUtils.LocalizeFont(ref act, actName, "Font_UI-Text-SemiBold");
        }

        if (levelsData != null)
        {
            for (int i = 0; i < levels.Length; ++i)
            {
                if (i < levelsData.Count)
                {
                    levels[i].Refresh(levelsData[i].level.Level(), levelsData[i].collectibles);
                }
                else
                {
                    // Rows beyond the supplied data are refreshed as NONE, which hides them.
                    levels[i].Refresh(ELevel.NONE, null);
                }
            }
        }
    }

    public void SetSelection(int level, int collectible)
    {
        for (int i = 0; i < levels.Length; ++i)
        {
            if (levels[i] != null)
            {
                if (i == level)
                {
                    levels[i].SetSelection(collectible);
                }
                else
                {
                    // -1 matches no index, so every collectible in the other rows is deselected.
                    levels[i].SetSelection(-1);
                }
            }
        }
    }
}
