/*
 * Shows one leaderboard row: rank, formatted time, stripped player name and a ghost icon. Init
 * fills these from a LeaderboardEntry, or shows placeholders when the entry is null, then resets
 * the slot to idle and applies the season/difficulty look. Selection and loading states reach the
 * animator only as the integer "mode" parameter.
 */
using UnityEngine;
using UnityEngine.UI;

using TelmeTra;

public class LeaderboardRunSlot : LeaderboardAbstractSlot {
    private const string PARAM_MODE = "mode";
    private const string KEY_UNRANKED = "Leaderboard_Unranked";

    public Text rank;
    public Text time;
    public Text playerName;
    public Image ghostIcon;
    public Sprite ghostON;
    public Sprite ghostOFF;
    public Sprite ghostNeutral;

    [Header("Difficulty Assets")]
    public Color normalColor;
    public Color hardColor;
    public Color neutralColor;
    public Text[] texts;

    public Image loadingIcon;
    public Image[] backgrounds;
    public Sprite normalBgSprite;
    public Sprite hardBgSprite;
    public Sprite neutralBgSprite;

    [HideInInspector]
    public LeaderboardEntry entry;

    /// <summary>
    /// These integer values are sent to the animator's "mode" parameter, so they must match the
    /// states the controller expects.
    /// </summary>
    private enum AnimMode {
        Idle = 0,
        Selected = 1,
        Disabled = 2,
        Loading = 3
    }

    private Animator anim;
    int HASH_MODE;

	/// <summary>
	/// The animator and the hash are cached in Awake, so the mode setters work even before Init.
	/// </summary>
	void Awake () {
        anim = GetComponent<Animator>();
        HASH_MODE = Animator.StringToHash(PARAM_MODE);
    }

    public void Init(LeaderboardEntry entry, EDifficulty difficulty, int season) {
        this.entry = entry;

        if (entry != null) {
            SetTime(entry.value);
            SetRankText(entry.rank);
            SetNameText(entry.user.GetDisplayName());
            SetGhost(entry.HasAttachmentId(), season);
        }
        else {
            SetTime(0f);
            SetRankText(0);
            SetNameText("-");
            SetGhost(false, season);
        }

        SetDeselected();
        SetDifficultyAssets(difficulty, season);
    }

    /// <summary>
    /// Null slots in backgrounds or texts are skipped. The loading icon takes the same colour as
    /// the texts.
    /// </summary>
    public override void SetDifficultyAssets(EDifficulty difficulty, int season) {
        loadingIcon.color = GetDifficultyColor(difficulty, season);

        for (int i = 0; i < backgrounds.Length; i++) {
            if (backgrounds[i] != null) {
                backgrounds[i].sprite = GetDifficultySprite(difficulty, season);
            }
        }

        for (int i = 0; i < texts.Length; i++) {
            if (texts[i] != null) {
                texts[i].color = GetDifficultyColor(difficulty, season);
            }
        }
    }

    /// <summary>
    /// The live season gets the difficulty colour; any other season is neutral.
    /// </summary>
    private Color GetDifficultyColor(EDifficulty difficulty, int season) {
        if (season != ApplicationData.GetInstance().speedRunVersion) return neutralColor;

        return (difficulty == EDifficulty.Hard) ? hardColor : normalColor;
    }

    private Sprite GetDifficultySprite(EDifficulty difficulty, int season) {
        if (season != ApplicationData.GetInstance().speedRunVersion) return neutralBgSprite;

        return (difficulty == EDifficulty.Hard) ? hardBgSprite : normalBgSprite;
    }

    private void SetNameText(string name) {
        // The name is run through StripUserName and drawn with the font asset from userNameFont,
        // rather than through a font key.
        LocalizationUtils.LocalizeFontRaw(ref playerName, LocalizationUtils.StripUserName(name), ApplicationData.GetInstance().userNameFont.font);
    }

    private void SetTime(float tme) {
        LocalizationUtils.LocalizeFont(ref time, LightfallUtilities.FormatMs(tme, true, false), "Font_UI-Numbers");
    }

    /// <summary>
    /// A rank of 0 or below shows the localized unranked label instead of a number.
    /// </summary>
    private void SetRankText(int rnk) {
        if (rnk > 0) {
            LocalizationUtils.LocalizeFont(ref rank, rnk.ToString(), "Font_UI-Numbers");
        }
        else {
            LocalizationUtils.LocalizeText(ref rank, KEY_UNRANKED, "Font_UI-Text");
        }
    }

    /// <summary>
    /// Seasons before the live one always get the neutral ghost. The live season, or a later one,
    /// shows on or off depending on whether the entry has an attachment.
    /// </summary>
    private void SetGhost(bool hasGhost, int season) {
        if (season < ApplicationData.GetInstance().speedRunVersion) {
            ghostIcon.overrideSprite = ghostNeutral;
            return;
        }

        ghostIcon.overrideSprite = hasGhost ? ghostON : ghostOFF;
    }

    public override void SetDeselected() {
        anim.SetInteger(HASH_MODE, (int)AnimMode.Idle);
    }

    public override void SetSelected() {
        anim.SetInteger(HASH_MODE, (int)AnimMode.Selected);
    }

    public void SetLoading() {
        anim.SetInteger(HASH_MODE, (int)AnimMode.Loading);
    }
}
