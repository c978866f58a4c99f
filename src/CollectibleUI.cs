/*
 * Fills an icon and an "unlocked / total" label for one collectible type, taken from a save slot's
 * progression. Every refresh waits until the save game has loaded. A refresh counts either all
 * collectibles or one level's, keeps only the requested type, then counts those the slot has
 * unlocked. Start runs one refresh with the inspector values when setOnStart is true.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class CollectibleUI : MonoBehaviour
{
    [Header("Collectibles")]
    public Image icon;
    public Text text;
    public int saveSlotOnStart;
    public ELevel levelOnStart;

    [Header("Auto Activation")]
    public bool setOnStart = true;
    public ECollectibleType typeOnStart = ECollectibleType.Lore;

    private List<StoryData.CollectibleData> collectibles;

    private void Start()
    {
        if(setOnStart)
        {
            RefreshCollectibles(saveSlotOnStart, typeOnStart, levelOnStart);
        }
    }

    public void RefreshCollectiblesForLevel(ECollectibleType type, ELevel level = ELevel.NONE)
    {
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            // The active slot is read inside the callback, once loading is done, not at call time.
            RefreshCollectibles(Singletons.saveGame.progression.GetActiveSlot(), type, level);
        });
    }

    public void RefreshCollectibles(int saveSlot, ECollectibleType type, ELevel level = ELevel.NONE)
    {
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            // An unknown slot returns early and leaves the icon and text as they were.
            StoryProgressionData progression = Singletons.saveGame.progression.GetSlot(saveSlot);
            if(progression == null)
            {
                return;
            }

            if(icon != null)
            {
                if(type == ECollectibleType.Lore)
                {
                    icon.sprite = StoryData.GetStoryData().orbCollectibleIcon;
                }
                else
                {
                    icon.sprite = StoryData.GetStoryData().kamloopsCollectibleIcon;
                }
            }

            if(text != null)
            {
                // NONE and Max both mean counting across every level.
                if(level == ELevel.NONE || level == ELevel.Max)
                {
                    List<StoryData.CollectibleData> allCollectibles = StoryData.GetAllCollectibles();
                    if(collectibles == null)
                    {
                        // The list is kept between refreshes and refilled, so repeated refreshes
                        // reuse the same instance.
                        collectibles = new List<StoryData.CollectibleData>(allCollectibles.Count);
                    }
                    else
                    {
                        collectibles.Clear();
                    }

                    collectibles.AddRange(allCollectibles);
                }
                else
                {
                    StoryData.GetCollectibles(level, ref collectibles);
                }

                // Type filtering happens after gathering, so the total counts only collectibles of
                // the requested type.
                collectibles.RemoveAll((c) => c.type != type);

                int unlocked = 0;
                for(int i = 0; i < collectibles.Count; i++)
                {
                    if(progression.IsCollectibleUnlocked(collectibles[i].id))
                    {
                        unlocked++;
                    }
                }

                // For example, 3 unlocked out of 5 Lore collectibles shows "3 / 5".
                text.text = unlocked + " / " + collectibles.Count;
            }

        });
    }
}
