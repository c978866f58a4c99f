/*
 * A cycling selector over localized labels, with pending changes that can be committed or rolled
 * back. MoveLeft and MoveRight step index with wrap-around and relabel the text. originalIndex
 * holds the last committed choice: ApplyChanges reports whether index moved away from it and then
 * commits, and RevertChanges puts index back. Text colour comes from the season and difficulty,
 * neutral for any season other than the live one.
 */
using UnityEngine;
using TelmeTra;
using UnityEngine.UI;

public class LeaderboardFilterAsset : MonoBehaviour {
    const string ANIM_PARAM_LEFT = "left";
    const string ANIM_PARAM_RIGHT = "right";
    const string ANIM_PARAM_SELECTED = "isSelected";

    public Text text;
    public string[] locKeys;

    [Header("Difficulty Assets")]
    public Color normalColor;
    public Color hardColor;
    public Color neutralColor;

    Animator anim;
    /// <summary>
    /// index selects the entry of locKeys that is shown. locKeys must not be empty, because
    /// RefreshText indexes into it directly.
    /// </summary>
    protected int index;
    protected int originalIndex;

    int HASH_LEFT;
    int HASH_RIGHT;
    int HASH_SELECTED;

    EDifficulty difficulty;
    int season;


	public void Init (EDifficulty difficulty, int season) {
        SetDifficulty(difficulty, season);

        HASH_LEFT = Animator.StringToHash(ANIM_PARAM_LEFT);
        HASH_RIGHT = Animator.StringToHash(ANIM_PARAM_RIGHT);
        HASH_SELECTED = Animator.StringToHash(ANIM_PARAM_SELECTED);

        // Whatever index holds at Init becomes the committed baseline.
        originalIndex = index;

        anim = GetComponent<Animator>();
        RefreshText();
	}

    /// <summary>
    /// Wraps around, for example with 3 keys index 2 becomes 0.
    /// </summary>
    public void MoveRight () {
        anim.SetTrigger(HASH_RIGHT);
        index++;
        if (index >= locKeys.Length)
            index = 0;

        anim.SetTrigger(HASH_RIGHT);
        RefreshText();
    }

    /// <summary>
    /// Wraps around, for example with 3 keys index 0 becomes 2.
    /// </summary>
    public void MoveLeft () {
        anim.SetTrigger(HASH_LEFT);
        index--;
        if (index < 0)
            index = locKeys.Length - 1;

        anim.SetTrigger(HASH_LEFT);
        RefreshText();
    }

    public void SetSelected () {
        anim.SetBool(HASH_SELECTED, true);
    }

    public void SetDeselected() {
        anim.SetBool(HASH_SELECTED, false);
    }

    /// <summary>
    /// Returns true only when the choice differs from the last committed one, so applying twice in
    /// a row returns false the second time.
    /// </summary>
    public bool ApplyChanges () {
        bool applied = (originalIndex != index);
        originalIndex = index;

        return applied;
    }

    public void RevertChanges () {
        index = originalIndex;
        RefreshText();
    }

    public void SetDifficulty(EDifficulty difficulty, int season) {
        this.season = season;
        this.difficulty = difficulty;

        RefreshTextColor();
    }

    protected void RefreshText() {
        LocalizationUtils.LocalizeText(ref text, locKeys[index], "Font_UI-Text-Light");

        RefreshTextColor();
    }

    private void RefreshTextColor() {
        if (season != ApplicationData.GetInstance().speedRunVersion) {
            text.color = neutralColor;
            return;
        }

        text.color = (difficulty == EDifficulty.Hard) ? hardColor : normalColor;
    }
}
