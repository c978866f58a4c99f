/*
 * Fills the loading screen when it starts: stops controller vibration, picks normal or hard
 * background art from the difficulty, and shows the localized name of the next level. In speedruns
 * it adds a line stating the time limit for uploading a ghost.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BishopAssetUtils;

public class LoadingScreen : AbstractMenu {
    //======================================
    // FIELDS
    //======================================
    public Text text;
    public Text speedrunText;

    [Header("Difficulty Assets")]
    public Image background;
    public Sprite normalBackground;
    public Sprite hardBackground;

    public Image titleBackground;
    public Sprite normalTitleBgSprite;
    public Sprite hardTitleBgSprite;

    private string DEFAULT_TEXT_KEY     = "LoadingScreen_DiveIntoDarkness";
    private string SPEEDRUN_TEXT_KEY    = "SpeedrunScoreScreen_GhostUploadTimeLimit";

    //======================================
    // PROTECTED METHODS
    //======================================
    protected override void Start() {
        base.Start();

        Singletons.joystickVibration.StopCurrentScenario();

        // Any difficulty other than Hard uses the normal art.
        if(Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            background.sprite = hardBackground;
            titleBackground.sprite = hardTitleBgSprite;
        }
        else
        {
            background.sprite = normalBackground;
            titleBackground.sprite = normalTitleBgSprite;
        }

        var levelText       = LightFallLocalization.LocalizeLevel(Singletons.levelManager.nextLevel);
        // An empty level name means the generic loading line is shown instead, and the speedrun
        // line is then left out.
        var isFallback      = string.IsNullOrEmpty(levelText);
        if (isFallback) {
            levelText   = LocalizationUtils.LocalizeString(DEFAULT_TEXT_KEY);
        }
        LocalizationUtils.LocalizeFont(ref text, levelText, FontUtils.UI_TEXT_LIGHT_FONT_NAME);

        if (Singletons.gameMode.isSpeedRun && !isFallback) {
            // Single-level runs use the next level's config; full runs read the upload limit from
            // the config stored under ELevel.Max.
            var config              = ELevelsMap.GetData(Singletons.gameMode.isSingleLevel ? Singletons.levelManager.nextLevel : ELevel.Max);
            var speedrunTxt         = LocalizationUtils.LocalizeString(SPEEDRUN_TEXT_KEY);
            // The localized text carries a {time} placeholder that is replaced with the formatted
            // upload time.
            var speedrunTxtWTime    = speedrunTxt.Replace("{time}", LightfallUtilities.FormatTime(config.TimeToUploadGhost(), true));
            LocalizationUtils.LocalizeFont(ref speedrunText, speedrunTxtWTime, FontUtils.UI_TEXT_FONT_NAME);
        }
        else {
            // The speedrun line is cleared outside speedruns or when the fallback text is used.
            speedrunText.text   = string.Empty;
        }
    }
}
