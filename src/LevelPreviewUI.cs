/*
 * Sets an Image to the large or small preview sprite of a level, taken from the level config
 * table. The level comes either from the inspector at Start or from the progression stored in a
 * save slot.
 */
using UnityEngine;
using BishopAssetUtils;
using UnityEngine.UI;

public class LevelPreviewUI : MonoBehaviour {
    //======================================
    // FIELDS
    //======================================
    public Image    img;

    public bool     isLargeOnStart;
    public bool     setOnStart      = true;
    public ELevel   levelOnStart    = ELevel.A1L01;


    //======================================
    // UNITY EVENTS
    //======================================
	private void Start () {
        if (setOnStart) {
            // Turn setOnStart off when a caller sets the preview itself, so Start does not
            // overwrite it.
            RefreshPreviewForLevel(levelOnStart, isLargeOnStart);
        }
	}

    //======================================
    // PUBLIC METHODS
    //======================================
    public void RefreshPreviewForSaveSlot(int slot, bool isLargePreview) {
        // The lookup is deferred until save data is loaded; an empty slot leaves the image
        // unchanged. Only the level from the slot's progression is used.
        Singletons.saveGame.WaitUntilLoaded(delegate {
            var savedSlot               = Singletons.saveGame.progression.GetSlot(slot);
            if (savedSlot == null) {
                return;
            }

            ELevel level;
            EDifficulty difficulty;
            int collectibles;
            float preferredHUD;

            savedSlot.GetProgression(out level, out difficulty, out collectibles, out preferredHUD);

            RefreshPreviewForLevel(level, isLargePreview);
        });
    }

    public void RefreshPreviewForLevel(ELevel level, bool isLargePreview) {
        var data                = ELevelsMap.GetData(level);
        // Levels without config data leave the current sprite unchanged.
        if (data == null) {
            return;
        }

        if (img != null) {
            img.sprite          = isLargePreview ? data.LevelPreviewLarge() : data.LevelPreviewSmall();
        }
    }
}
