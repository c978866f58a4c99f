using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI for a single ghost
/// </summary>
public class GhostReplayUI : MonoBehaviour {
    /// <summary>
    /// used for special self ghost
    /// </summary>
    public const string LOC_KEY_SELF_GHOST = "SpeedRun_SelfGhost";
    /// <summary>
    /// used to highlight this setting
    /// </summary>
    public const string HOVER_ANIM_PARAM = "IsSelected";

    /// <summary>
    /// name of the ghost
    /// </summary>
    public Text nameLabel;
    /// <summary>
    /// percentage of the ghost
    /// </summary>
    public Text pctLabel;
    /// <summary>
    /// time of the ghost
    /// </summary>
    public Text timeLabel;

    /// <summary>
    /// cached animator reference
    /// </summary>
    public Animator cachedAnimator { get; private set; }
    /// <summary>
    /// raw ghost data
    /// </summary>
    public GhostDataWrapper rawData { get; private set; }

    private void Awake() {
        // The animator may be missing; SetSelected then does nothing.
        cachedAnimator = this.GetComponentInHierarchy<Animator>();
    }

    /// <summary>
    /// selects this entry
    /// </summary>
    public void Select() {
        this.SetSelected(true);
    }
    /// <summary>
    /// deselects this entry
    /// </summary>
    public void Deselect() {
        this.SetSelected(false);
    }
    /// <summary>
    /// sets whether this item is selected
    /// </summary>
    public void SetSelected(bool selected) {
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(HOVER_ANIM_PARAM, selected);
        }
    }
    /// <summary>
    /// refreshes the UI for the given ghost
    /// </summary>
    public void RefreshForGhost(GhostDataWrapper ghost, bool isInExportMode) {
        // Wrappers that are null or have no valid data blank the row, so unused rows stay empty.
        if (ghost != null && ghost.HasValidData()) {
            rawData = ghost;
            bool isAP = ghost.isCollection ? ghost.collection.IsAnyPercent() : ghost.ghost.IsAnyPercent();
            if (nameLabel != null) {
                if (isInExportMode) {
                    // Collections have no single level, so the zero level's name labels them.
                    ELevel level = ghost.isCollection ? ELevel.__00__ : ghost.ghost.level;
                    EDifficulty difficulty = ghost.isCollection ? ghost.collection.difficulty : ghost.ghost.difficulty;

                    LevelConfigData tLevel = ELevelsMap.GetData(level);
                    // If the level has no config, the name shows only the difficulty.
                    string ghostData = (tLevel != null) ? LocalizationUtils.LocalizeString(tLevel.FriendlyName()) + " - " : string.Empty;
                    ghostData += LightFallLocalization.LocalizeDifficulty(difficulty);

                    LocalizationUtils.LocalizeFont(ref nameLabel, ghostData, "Font_UI-Text");
                } else if (ghost.isSelf) {
                    LocalizationUtils.LocalizeText(ref nameLabel, LOC_KEY_SELF_GHOST, "Font_UI-Text");
                } else {
                    // Other players' names use the user-name font, probably so they can show
                    // characters the UI font lacks.
                    LocalizationUtils.LocalizeFontRaw(ref nameLabel, LocalizationUtils.StripUserName(ghost.GetUserName()), 
                        ApplicationData.GetInstance().userNameFont.font);
                }
            }
            if (pctLabel != null) {
                LocalizationUtils.LocalizeText(ref pctLabel, isAP ? "Difficulty_AnyPct" : "Difficulty_100Pct", 
                    "Font_UI-Text");
            }
            if (timeLabel != null) {
                timeLabel.text = LightfallUtilities.FormatMs(ghost.GetCompletionTime(), true, false);
            }
        } else {
            rawData = null;
            if (nameLabel != null) {
                nameLabel.text = string.Empty;
            }
            if (pctLabel != null) {
                pctLabel.text = string.Empty;
            }
            if (timeLabel != null) {
                timeLabel.text = string.Empty;
            }
        }
    }
}
