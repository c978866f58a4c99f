/*
 * Slot widgets for the save selection screen. The abstract base tracks selection and difficulty
 * and swaps the background sprite and text colors from them. Subclasses set an Animator "mode"
 * integer from selection and erase mode. SaveSlotItem fills its labels from the stored progression
 * of slotIndex and refreshes them on language change. On activation it either plays that slot or,
 * in erase mode, asks for confirmation, resets and saves the slot, then turns it into a new-game
 * slot. Init must run before Select, Unselect or SetEraseMode, since it fetches the Animator and
 * hashes the parameter name.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;

/**
 * This class is attached to a ui component containing save slot informations
 */
public abstract class AbstractSlotItem : MonoBehaviour
{
    /// <summary>
    /// Written to the Animator "mode" integer as 0, 1 and 2 in declaration order.
    /// </summary>
    protected enum EMode {
        Idle,
        Selected,
        Erase
    }

    protected const string ANIM_PARAM_MODE  = "mode";
    
    [HideInInspector]
    public int slotIndex;

    protected Animator anim;
    protected int HASH_MODE;

    /// <summary>
    /// Last difficulty passed to RefreshDifficultyAssets; Select and Unselect reapply it.
    /// </summary>
    protected EDifficulty uiDifficulty;
    protected bool isSelected = false;

    [Header("Difficulty Assets")]
    public Image background;
    public Sprite backgroundOnNormal;
    public Sprite backgroundOnHard;
    public Sprite backgroundOffNormal;
    public Sprite backgroundOffHard;
    public Text[] texts;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;

    public abstract void SetEraseMode(bool isInEraseMode);
    public abstract void Activate(MainMenu menu);

    public virtual void Init(int index) { 
        HASH_MODE = Animator.StringToHash(ANIM_PARAM_MODE);
        anim = GetComponent<Animator>();
        slotIndex = index; 
    }
    
    public virtual void Unselect() { 
        isSelected = false;
        RefreshDifficultyAssets(uiDifficulty);
    }

    public virtual void Select() { 
        isSelected = true;
        RefreshDifficultyAssets(uiDifficulty);
    }

    /// <summary>
    /// Four background sprites cover selected or not times Hard or any other difficulty; e.g.
    /// unselected on Hard uses backgroundOffHard. Selected texts take hoverColor whatever the
    /// difficulty, and null entries in texts are skipped.
    /// </summary>
    public virtual void RefreshDifficultyAssets(EDifficulty difficulty)
    {
        uiDifficulty = difficulty;
        if (isSelected) {
            background.sprite = (difficulty == EDifficulty.Hard) ? backgroundOnHard : backgroundOnNormal;
        } else {
            background.sprite = (difficulty == EDifficulty.Hard) ? backgroundOffHard : backgroundOffNormal;
        }

        for (int i = 0, ilen = texts.Length; i < ilen; ++i)
        {
            if (texts[i] != null)
            {
                if (isSelected)
                {
                    texts[i].color = hoverColor;
                }
                else
                {
                    texts[i].color = (difficulty == EDifficulty.Hard) ? hardColor : normalColor;
                }
            }
        }
    }
}

public class NewGameSlotItem : AbstractSlotItem
{
    /// <summary>
    /// Tracked so Unselect returns to the Erase pose instead of Idle.
    /// </summary>
    bool isInEraseMode = false;

    public override void Activate(MainMenu menu)
    {
        
    }

    public override void Select()
    {
        base.Select();
        anim.SetInteger(HASH_MODE, (int)EMode.Selected);
    }

    public override void Unselect()
    {
        base.Unselect();
        anim.SetInteger(HASH_MODE, isInEraseMode ? (int)EMode.Erase : (int)EMode.Idle);
    }

    /// <summary>
    /// Sets the pose whether or not the slot is selected; a later Select switches it to Selected.
    /// </summary>
    public override void SetEraseMode(bool eraseMode)
    {
        isInEraseMode = eraseMode;
        anim.SetInteger(HASH_MODE, isInEraseMode ? (int)EMode.Erase : (int)EMode.Idle);
    }
}

public class SaveSlotItem : AbstractSlotItem
{
    const string CONFIRM_NEW_GAME_LOC_KEY = "UI_ConfirmNewGame";
    public Sprite                   eraseBackground;

    public Image                    thumbnail;
    public Text                     actNameText;
    public Text                     levelNameText;
    public Text                     difficultyText;
    public Text                     yellowCollectibleText;
    public Text                     blueCollectibleText;

    bool isInEraseMode = false;

    public override void Init(int index)
    {
        base.Init(index);

        // Labels are rebuilt on every language change until OnDestroy removes the handler.
        RefreshDisplay();
        I2.Loc.LocalizationManager.OnLocalizeEvent += OnChangeLang;
    }

    void OnDestroy()
    {
        I2.Loc.LocalizationManager.OnLocalizeEvent -= OnChangeLang;
    }

    public override void Activate(MainMenu menu) 
    {
        if (isInEraseMode)
        {
            RequestGameErase(menu);
        }
        else
        {
            // The slot must be made active before the menu plays the current progression.
            Singletons.saveGame.progression.SetActiveSlot(slotIndex);
            menu.PlayCurrentProgression();
        }
    }

#region Erase
    void RequestGameErase(MainMenu menu)
    {
        // Made active first, because the progression read and the reset below work on
        // currentProgressionSlot rather than on slotIndex.
        Singletons.saveGame.progression.SetActiveSlot(slotIndex);
        
        ELevel level;
        EDifficulty difficulty;
        int lastCheckpoint;
        float progression;
        Singletons.saveGame.currentProgressionSlot.GetProgression(out level, out difficulty, out lastCheckpoint, out progression);

        Action doResetActiveSlot = () =>
        {
            Singletons.saveGame.currentProgressionSlot.ResetData();
            // Only once Save calls back is the slot shown as a new game, erase mode left and the
            // slot reselected. Declining the popup changes nothing.
            Singletons.saveGame.progression.Save((ESaveResult result) =>
            {
                menu.saveSlotPanel.SetSlotToNewGame(slotIndex);
                menu.saveSlotPanel.SetEraseMode(false);
                menu.saveSlotPanel.SelectSlot(slotIndex);
            });
        };

        Action<bool> OnConfirmReset = (bool success) =>
        {
            if (success)
            {
                doResetActiveSlot();
            }
        };

        var info = new YesNoPopup.Info
        {
            text = LocalizationUtils.LocalizeString(CONFIRM_NEW_GAME_LOC_KEY),
            yesText = LocalizationUtils.LocalizeString("Generic_Ok"),
            noText = LocalizationUtils.LocalizeString("Generic_Cancel"),
            callback = OnConfirmReset
        };

        Singletons.menu.ShowMenu(EMenu.YesNoPopup, info);
    }
#endregion

#region Custom Event Functions
    public override void Unselect() 
    { 
        base.Unselect();
        UpdateDisplayMode();
    }

    public override void Select()
    {
        base.Select();
        UpdateDisplayMode();
    }

    public override void SetEraseMode(bool isErase)
    {
         isInEraseMode = isErase;
         UpdateDisplayMode();
         RefreshDifficultyAssets(uiDifficulty);
    }

    /// <summary>
    /// In erase mode, a selected slot shows Erase and the erase background, and an unselected one
    /// shows Idle; otherwise the pose is Selected or Idle. Select and Unselect call this after the
    /// base refresh, so the erase background replaces the difficulty sprite.
    /// </summary>
    void UpdateDisplayMode()
    {
         if (isInEraseMode)
         {
             anim.SetInteger(HASH_MODE, isSelected ? (int)EMode.Erase : (int)EMode.Idle);
             if (isSelected)
             {
                 background.sprite = eraseBackground;
             }
         }
         else
         {
             anim.SetInteger(HASH_MODE, isSelected ? (int)EMode.Selected : (int)EMode.Idle);
         }
    }
#endregion

    /// <summary>
    /// Level, act, difficulty and thumbnail wait until saves are loaded, and they stay unchanged if
    /// the slot has no data; the level name also needs a level config. The two collectible counters
    /// are set at once, outside the wait.
    /// </summary>
    void RefreshDisplay()
    {
        Singletons.saveGame.WaitUntilLoaded(() =>
        {   
            StoryProgressionData progressionData = Singletons.saveGame.progression.GetSlot(slotIndex);

            if (progressionData == null) return;

            ELevel level;
            EDifficulty difficulty;
            int lastCheckPoint;
            float progress;
            progressionData.GetProgression(out level, out difficulty, out lastCheckPoint, out progress);

            LevelConfigData levelConfig = ELevelsMap.GetData(level);
            if(levelConfig != null)
            {
                LocalizationUtils.LocalizeText(ref levelNameText, levelConfig.FriendlyName(), "Font_UI-Text");
            }

            LocalizationUtils.LocalizeFont(ref actNameText, LightFallLocalization.LocalizeActLongName(level), "Font_UI-Text");
            LocalizationUtils.LocalizeFont(ref difficultyText, LightFallLocalization.LocalizeDifficulty(difficulty), "Font_UI-Text-SemiBold");
            // The thumbnail always uses the Normal variant, whatever the slot's difficulty.
            thumbnail.overrideSprite = Singletons.thumbnailLoader.GetSmallThumbnail(level, EDifficulty.Normal);
        });

        LocalizationUtils.LocalizeFont(ref yellowCollectibleText, Singletons.saveGame.GetCollectibleProgressString(slotIndex, ECollectibleType.Lore, ELevel.NONE), "Font_UI-Numbers");

        LocalizationUtils.LocalizeFont(ref blueCollectibleText, Singletons.saveGame.GetCollectibleProgressString(slotIndex, ECollectibleType.SimplePickUp, ELevel.NONE), "Font_UI-Numbers");
    }

    void OnChangeLang()
    {
        RefreshDisplay();
    }
}
