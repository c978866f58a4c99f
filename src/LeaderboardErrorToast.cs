/*
 * Shows a localized error message for a set time. Show sets the animator flag and records the
 * start time, and Update clears the flag once that time has passed. The background sprite follows
 * the same season/difficulty rule as the other leaderboard widgets. Init must run before Show,
 * because Show uses the animator and hash that Init stores.
 */
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardErrorToast : MonoBehaviour {
    const string ANIM_PARAM_IS_SHOWN = "isShown";

    public Text text;

    [Header("Difficulty Assets")]
    public Image background;
    public Sprite backgroundNormalSprite;
    public Sprite backgroundHardSprite;
    public Sprite backgroundNeutralSprite;

    bool isShown;
    float shownTime;
    float showDuration;

    Animator anim;

    int HASH_IS_SHOWN;

    EDifficulty difficulty;
    int season;

    public void Init(EDifficulty difficulty, int season) {
        SetDifficulty(difficulty, season);

        anim = GetComponent<Animator>();

        HASH_IS_SHOWN = Animator.StringToHash(ANIM_PARAM_IS_SHOWN);
    }


    /// <summary>
    /// duration is in seconds of Time.time, so it follows Unity's time scale.
    /// </summary>
    public void Show(string locKey, float duration) {
        LocalizationUtils.LocalizeText(ref text, locKey, "Font_UI-Text");
        anim.SetBool(HASH_IS_SHOWN, true);
        isShown = true;
        showDuration = duration;
        shownTime = Time.time;
    }

	void Update () {
        if (!isShown) return;
        // Example: shown at 10.0 with duration 3, the toast hides on the first frame where
        // Time.time is past 13.0.
        if (shownTime + showDuration < Time.time) {
            isShown = false;
            anim.SetBool(HASH_IS_SHOWN, false);
        }
	}

    public void SetDifficulty(EDifficulty difficulty, int season) {
        this.season = season;
        this.difficulty = difficulty;

        RefreshDifficultyAssets();
    }

    /// <summary>
    /// Only the season equal to the live speedRunVersion gets difficulty art; any other season uses
    /// the neutral sprite.
    /// </summary>
    private void RefreshDifficultyAssets() {
        if (season != ApplicationData.GetInstance().speedRunVersion) {
            background.sprite = backgroundNeutralSprite;
            return;
        }

        background.sprite = (difficulty == EDifficulty.Hard) ? backgroundHardSprite : backgroundNormalSprite;
    }

}
