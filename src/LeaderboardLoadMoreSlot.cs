/*
 * The list slot that requests more entries. Init stores a callback and a range [loadFrom, loadTo]
 * with a head-or-tail flag. OK input passes these to the callback, and UpdateLoadRange lets the
 * owner shift the range without a new Init. Selection drives the animator and the text colour. The
 * stored difficulty and season are reapplied on every select and deselect, so Init must run before
 * either one.
 */
using UnityEngine;
using UnityEngine.UI;

using TelmeTra;
using System;

public class LeaderboardLoadMoreSlot : LeaderboardAbstractSlot {
    const string PARAM_IS_SELECTED = "isSelected";

    [Header("Difficulty assets")]
    public Image background;
    public Sprite normalBackgroundSprite;
    public Sprite hardBackgroundSprite;
    public Sprite neutralBackgroundSprite;

    public Text text;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    public Color neutralColor;

    Animator anim;
    int HASH_SELECTED;

    Action<int, int, bool> onLoadMore;

    int loadFrom;
    int loadTo;
    bool loadAtTail;

    bool isSelected;

    EDifficulty difficulty;
    int season;

    public void Init(Action<int, int, bool> onLoadMore, int loadFrom, int loadTo, bool loadAtTail, EDifficulty difficulty, int season) {
        this.loadFrom = loadFrom;
        this.loadTo = loadTo;
        this.loadAtTail = loadAtTail;
        this.onLoadMore = onLoadMore;

        anim = GetComponent<Animator>();
        HASH_SELECTED = Animator.StringToHash(PARAM_IS_SELECTED);

        SetDifficultyAssets(difficulty, season);
    }

    /// <summary>
    /// Both values are stored, so that later selection changes can repaint with the same season and
    /// difficulty.
    /// </summary>
    public override void SetDifficultyAssets(EDifficulty difficulty, int season) {
        this.difficulty = difficulty;
        this.season = season;

        background.sprite = GetDifficultySprite(difficulty, season);
        text.color = GetDifficultyColor(difficulty, season);
    }

    /// <summary>
    /// Selection comes first: a selected slot shows hoverColor whatever the season. Otherwise the
    /// live season gets the difficulty colour and any other season gets the neutral colour.
    /// </summary>
    private Color GetDifficultyColor(EDifficulty difficulty, int season) {
        if (isSelected) return hoverColor;

        if (season != ApplicationData.GetInstance().speedRunVersion) return neutralColor;

        return (difficulty == EDifficulty.Hard) ? hardColor : normalColor;
    }

    /// <summary>
    /// Selection does not affect the background; only the season and difficulty choose it.
    /// </summary>
    private Sprite GetDifficultySprite(EDifficulty difficulty, int season) {
        if (season != ApplicationData.GetInstance().speedRunVersion) return neutralBackgroundSprite;

        return (difficulty == EDifficulty.Hard) ? hardBackgroundSprite : normalBackgroundSprite;
    }

    public void UpdateLoadRange(int loadFrom, int loadTo) {
        this.loadFrom = loadFrom;
        this.loadTo = loadTo;
    }

    public void OnOkInput() {
        onLoadMore.SafeInvoke(loadFrom, loadTo, loadAtTail);
    }

    public override void SetDeselected() {
        isSelected = false;
        anim.SetBool(HASH_SELECTED, false);
        SetDifficultyAssets(difficulty, season);
    }

    public override void SetSelected() {
        isSelected = true;
        anim.SetBool(HASH_SELECTED, true);
        SetDifficultyAssets(difficulty, season);
    }
}
