/*
 * Menu button that fills a save slot's title, last-played level name, difficulty, level preview
 * and two collectible counters for slotIndex. Each display field is optional and skipped when
 * unassigned. Title, preview and collectibles update at once. The level and difficulty labels wait
 * until save data has loaded and stay unchanged if the slot has no data.
 */
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;

/**
 * This MenuButton provides an easy way to refresh the
 * information on a save slot.
 */
public class SaveSlotMenuButton : MenuButton
{
    public int                  slotIndex;

    public Text                 title;
    public Text                 levelName;
    public Text                 difficultyLabel;
    public LevelPreviewUI       level;
    public CollectibleUI        orbCollectibles;
    public CollectibleUI        kamloopsCollectibles;

    public void RefreshSlot()
    {
        if (title != null)
        {
            // The localized label followed by the slot number; e.g. slotIndex 2 gives the
            // localized text plus " 2". The index is shown as stored.
            string txt = LocalizationUtils.LocalizeString("MainMenu_SaveSlots") + " " + slotIndex;
            LocalizationUtils.LocalizeFont(ref title, txt, "Font_UI-Text");
        }

        if (Singletons.saveGame != null)
        {
            Singletons.saveGame.WaitUntilLoaded(() =>
            {
                StoryProgressionData progressionData = Singletons.saveGame.progression.GetSlot(slotIndex);
                if (progressionData == null) return;

                ELevel level;
                EDifficulty difficulty;
                int lastCheckPoint;
                float progress;
                // Reads last-played data, whereas SaveSlotItem reads GetProgression.
                progressionData.GetLastPlayed(out level, out difficulty, out lastCheckPoint, out progress);

                if (levelName != null)
                {
                    LevelConfigData levelConfig = ELevelsMap.GetData(level);
                    if (levelConfig != null)
                    {
                        LocalizationUtils.LocalizeText(ref levelName, levelConfig.FriendlyName(), "Font_UI-Text");
                    }
                }

                if (difficultyLabel != null)
                {
                    LocalizationUtils.LocalizeFont(ref difficultyLabel, LightFallLocalization.LocalizeDifficulty(difficulty), "Font_UI-Text");
                }
            });
        }
        
        if (level != null)
        {
            level.RefreshPreviewForSaveSlot(slotIndex, false);
        }

        if (orbCollectibles != null)
        {
            // Lore counts go to orbCollectibles and SimplePickUp counts go to
            // kamloopsCollectibles, both with ELevel.NONE.
            orbCollectibles.RefreshCollectibles(slotIndex, ECollectibleType.Lore, ELevel.NONE);
        }

        if (kamloopsCollectibles != null)
        {
            kamloopsCollectibles.RefreshCollectibles(slotIndex, ECollectibleType.SimplePickUp, ELevel.NONE);
        }
    }
}
