/*
 * Renders one level entry in a single mode: its title, thumbnail, best time, collectible counts,
 * deathless icon and an animator state for idle, selected and disabled. Init must run first,
 * because it fetches the animator and the level config that the other methods use. SetDifficulty
 * refreshes every value that depends on difficulty or the any% flag. SetIdle, SetSelected and
 * SetDisabled drive the animator and the title colour. The title is localized again whenever the
 * language changes, through a handler added in Init and removed on destroy.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectorLevelAsset : MonoBehaviour
{
    public Image      thumbnailImage;
    public Text       yellowCollectibleText;
    public Text       blueCollectibleText;
    public Text       levelText;
    public Text       timeText;
    
    public Image background;
    public Sprite hardBg;
    public Sprite normalBg;
    
    public Image noDeathIcon;
    public Image hmCompletionIcon;

    [Header("Color")]
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    
    [HideInInspector]public bool isAvailable;
    [HideInInspector]public bool isSelected;
    [HideInInspector]public ELevel level;
    
    private int HASH_MODE;
    private const string CUR_MODE = "curMode";
    private Animator anim;
    private EDifficulty difficulty;
    
    private bool isAnyPct;
    
    private LevelConfigData lcd;

    /// <summary>
    /// These values are written to the animator as integers, so their order fixes the numbers 0 to
    /// 3 sent to curMode.
    /// </summary>
    private enum EMode
    {
        Idle,
        Selected,
        DisabledIdle,
        DisabledSelected
    }

    // ------------------ Init

    public void Init(ELevel levelParam, EDifficulty difficulty, bool isAnyPct, bool isAvailableParam)
    {
        anim = GetComponent<Animator>();
        level = levelParam;
        isAvailable = isAvailableParam;
        lcd = ELevelsMap.GetData(level);
        
        HASH_MODE = Animator.StringToHash(CUR_MODE);
        
        SetDifficulty(difficulty, isAnyPct);
        UpdateTitle();
        SetThumbnail();
        
        LocalizationManager.OnLocalizeEvent += OnChangeLang;
    }

    void OnDestroy()
    {
        LocalizationManager.OnLocalizeEvent -= OnChangeLang;
    }

    public void SetDifficulty(EDifficulty difficulty, bool isAnyPct)
    {
        this.isAnyPct = isAnyPct;
        this.difficulty = difficulty;
        background.overrideSprite = difficulty == EDifficulty.Hard ? hardBg : normalBg;

        SetTime();
        SetCollectibles();
        
        UpdateTextColor();
        UpdateAchievementIcons();
        SetThumbnail();
    }
    
    /// <summary>
    /// Only the thumbnail is refreshed here; the caller must set the idle or disabled state
    /// afterwards to update the animator.
    /// </summary>
    public void SetAvailability(bool isAvailable)
    {
        this.isAvailable = isAvailable;
        SetThumbnail();
    }

    // ------------------ Interface

    public void SetIdle()
    {
        isSelected = false;
        // For an unavailable entry, SetDisabled picks the disabled state from the isSelected value
        // just set, and the next line then writes the same state again.
        if (!isAvailable)
        {
            SetDisabled();
        }
        anim.SetInteger(HASH_MODE, isAvailable ? (int) EMode.Idle : (int) EMode.DisabledIdle);
        UpdateTextColor();
    }
    
    public void SetSelected()
    {
        isSelected = true;
        if (!isAvailable)
        {
            SetDisabled();
        }
        anim.SetInteger(HASH_MODE, isAvailable ? (int) EMode.Selected : (int) EMode.DisabledSelected);
        UpdateTextColor();
    }

    public void SetDisabled()
    {
        anim.SetInteger(HASH_MODE, isSelected ? (int) EMode.DisabledSelected : (int) EMode.DisabledIdle);
        UpdateTextColor();
    }
    
    // ------------------- Internal

    void SetThumbnail()
    {
        // If speed run ended, change the first thumbnail
        if (isFullSpeedrun && Singletons.saveGame.currentProgressionSlot.completedStory)
        {
            thumbnailImage.sprite = Singletons.thumbnailLoader.GetSmallThumbnail(ELevel.Max, difficulty);
        }
        else
        {
            // Otherwise a locked level shows the ELevel.NONE thumbnail instead of its own.
            thumbnailImage.sprite = Singletons.thumbnailLoader.GetSmallThumbnail(isAvailable ? level : ELevel.NONE, difficulty);
        }
    }

    /// <summary>
    /// Decided by the level config. When true, the title uses a fixed localization key, the time
    /// comes from the global best run, and the collectibles are left untouched.
    /// </summary>
    bool isFullSpeedrun { get { return lcd.IsFullSpeedRun(); } }

    void SetCollectibles()
    {
        if (isFullSpeedrun)
        {
            return;
        }
        
        // Either collectible text may be left unassigned; a null one is skipped.
        if (yellowCollectibleText != null)
        {
            LocalizationUtils.LocalizeFont(ref yellowCollectibleText, Singletons.saveGame.GetCollectibleProgressString(ECollectibleType.Lore, level), "Font_UI-Numbers");
        }
        
        if (blueCollectibleText != null)
        {
            LocalizationUtils.LocalizeFont(ref blueCollectibleText, Singletons.saveGame.GetCollectibleProgressString(ECollectibleType.SimplePickUp, level), "Font_UI-Numbers");
        }
        
    }

    void SetTime()
    {
        // Per-level stats are looked up by the enum name and the difficulty. For a full speedrun
        // they are still fetched, but the global best run time is shown instead.
        LightFallStatsData.LevelSpecificStats stats = Singletons.saveGame.GetStatsForLevel(level.ToString(), difficulty);
        
        float playerSpeedRunTime = isFullSpeedrun ? Singletons.saveGame.GetBestGlobalRunTime(difficulty, isAnyPct) : stats.GetBestSpeedRunTime(isAnyPct);
        
        string textStr = LightfallUtilities.FormatMs(playerSpeedRunTime, true, false);
        LocalizationUtils.LocalizeFont(ref timeText, textStr, "Font_UI-Text");

    }
    
    void UpdateTitle()
    {
        if (isFullSpeedrun)
        {
            LocalizationUtils.LocalizeText(ref levelText, "SpeedRun_FullRun_Title", "Font_UI-Text-Light");
        }
        else
        {
            LocalizationUtils.LocalizeText(ref levelText, lcd.FriendlyName(), "Font_UI-Text-Light");
        }
    }

    void OnChangeLang()
    {
        UpdateTitle();
    }

    void UpdateTextColor()
    {
        // Selection wins over difficulty: a selected entry uses the hover colour on both
        // difficulties.
        if (isSelected)
        {
            levelText.color = hoverColor;
        }
        else
        {
            levelText.color = difficultyColor;
        }
    }

    Color difficultyColor => difficulty == EDifficulty.Hard ? hardColor : normalColor;

    void UpdateAchievementIcons()
    {
        if (noDeathIcon != null)
        {
            string levelTitle = level.ToString();
            
            // The icon shows when the level was finished without dying on either difficulty,
            // whichever difficulty is currently shown.
            bool hasAchievement = Singletons.saveGame.stats.GetStatsForLevel(levelTitle, EDifficulty.Normal).WasCompletedDeathless() || 
                                  Singletons.saveGame.stats.GetStatsForLevel(levelTitle, EDifficulty.Hard).WasCompletedDeathless();
            
            noDeathIcon.gameObject.SetActive(hasAchievement);
        }
        
        if (hmCompletionIcon != null)
        {
            // The hard-mode completion icon is always hidden.
            hmCompletionIcon.gameObject.SetActive(false);
        }
    }
}
