/*
 * Hosts one leaderboard per speed-run season and lets the player page between them. Show starts at
 * the live season, taken from speedRunVersion, and creates boards lazily through GetLeaderboard.
 * Each board is cached by season until Hide destroys them all. Directional, tab, OK and cancel
 * input goes either to the hovered prev/next season buttons or to the current board. Season
 * changes slide the old board out and the new one in with DOTween, and the prompt labels switch
 * between browse and filter wording.
 */
using UnityEngine;
using System.Collections.Generic;
using TelmeTra;

using DG.Tweening;
using UnityEngine.UI;

public class LeaderboardPanel : MonoBehaviour {
    private const string LOC_SEASON_TITLE = "Leaderboard_SeasonNumberTitle";

    private const string LOC_KEY_GENERIC_APPLY = "Generic_Apply";
    private const string LOC_KEY_GENERIC_REVERT = "Generic_Revert";

    private const string LOC_KEY_LEADERBOARD_RACE = "Leaderboard_RaceAgainstGhost";
    private const string LOC_KEY_GENERIC_BACK = "Generic_Back";

    public GameObject leaderboardPrefab;
    public RectTransform leaderboardContainer;
    public LeaderboardErrorToast errorToast;
    
    [Header("Leaderboard Anchors")]
    public RectTransform leftAnchor;
    public RectTransform rightAnchor;

    [Header("Input Anchors")]
    public GameObject selectObj;
    public GameObject filtersObj;
    public GameObject backObj;

    public RectTransform prevSeasonBackAnchor;
    public RectTransform prevSeasonFiltersAnchor;
    public RectTransform curSeasonBackAnchor;
    public RectTransform curSeasonFiltersAnchor;

    [Header("Buttons")]
    public MenuButton nextLeaderboardBtn;
    public MenuButton prevLeaderboardBtn;

    [Header("Input")]

    public Text actionText;
    public Text backText;

    [Header("Difficulty Assets")]
    public Color neutralColor;
    public Color hardColor;
    public Color normalColor;

    public Text screenTitle;

    private ELevel curLevel;
    private LevelSelectorFilters filters;

    /// <summary>
    /// Forwards to the current board, which is only set once Show has run.
    /// </summary>
    public bool isLoading { 
        get {
            return curLeaderboard.isLoading;
        }
        private set {
        } 
    }

    private Tweener outTween;
    private Tweener inTween;

    /// <summary>
    /// curSeason is kept within 0 to liveSeason; liveSeason is the live speedRunVersion captured in
    /// Show.
    /// </summary>
    private int curSeason;
    private int liveSeason;
    private Leaderboard curLeaderboard;
    private Dictionary<int, Leaderboard> leaderboardByVersion;

	/// <summary>
	/// Stays hidden until Show is called.
	/// </summary>
	void Start () {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Show and Hide must be called in pairs: each Show adds the click handlers again and starts a
    /// new board cache.
    /// </summary>
    public void Show(ELevel level, LevelSelectorFilters filters) {
        curLevel = level;
        this.filters = filters;

        gameObject.SetActive(true);

        leaderboardByVersion = new Dictionary<int, Leaderboard>();

        liveSeason = ApplicationData.GetInstance().speedRunVersion;

        curSeason = liveSeason;
        curLeaderboard = GetLeaderboard(liveSeason);

        nextLeaderboardBtn.onClick += OnNextPrevBoardButtonClick;
        prevLeaderboardBtn.onClick += OnNextPrevBoardButtonClick;

        RefreshTitleText();
        SetBrowseInputText();
        UpdateButtonVisibility();
        UpdateInputVisibility();
    }

    /// <summary>
    /// Destroys every cached board so that the next Show builds fresh ones.
    /// </summary>
    public void Hide() {
        nextLeaderboardBtn.onClick -= OnNextPrevBoardButtonClick;
        prevLeaderboardBtn.onClick -= OnNextPrevBoardButtonClick;

        gameObject.SetActive(false);

        foreach (KeyValuePair<int, Leaderboard> entry in leaderboardByVersion) {
            Destroy(entry.Value.gameObject);
        }
    }

    public void RefreshDifficulty(EDifficulty difficulty, bool isAnyPercent) {
        screenTitle.color = GetDifficultyColor();

        foreach (KeyValuePair<int, Leaderboard> entry in leaderboardByVersion) {
            entry.Value.RefreshDifficulty();
        }
    }

    /// <summary>
    /// Only the live season gets the difficulty colour; earlier seasons use the neutral colour.
    /// </summary>
    private Color GetDifficultyColor() {
        if (curSeason != ApplicationData.GetInstance().speedRunVersion) return neutralColor;

        return (filters.difficulty == EDifficulty.Hard) ? hardColor : normalColor;
    }

    private void RefreshTitleText() {
        string txt = LocalizationUtils.LocalizeString(LOC_SEASON_TITLE);
        // Seasons are zero-based, so season 0 appears as 1 in the title.
        txt = txt.Replace("{nb}", (curSeason + 1).ToString());

        LocalizationUtils.LocalizeFont(ref screenTitle, txt, "Font_UI-Text");
    }

    /// <summary>
    /// Hides prev on the first season and next on the live season, so the player cannot page
    /// outside the range.
    /// </summary>
    private void UpdateButtonVisibility() {
        prevLeaderboardBtn.gameObject.SetActive(curSeason > 0);
        nextLeaderboardBtn.gameObject.SetActive(curSeason < liveSeason);
    }

    /// <summary>
    /// The select prompt exists only on the live season. The filters and back prompts use one pair
    /// of anchors for the live season and another pair for past seasons.
    /// </summary>
    private void UpdateInputVisibility() {
        RectTransform fr = filtersObj.GetComponent<RectTransform>();
        RectTransform br = backObj.GetComponent<RectTransform>();

        selectObj.SetActive(curSeason == liveSeason);

        if (curSeason == liveSeason) {
            curSeasonFiltersAnchor.CopyValues(fr);
            curSeasonBackAnchor.CopyValues(br);
        }
        else {
            prevSeasonFiltersAnchor.CopyValues(fr);
            prevSeasonBackAnchor.CopyValues(br);
        }
    }

    private void SetFiltersInputText() {
        LocalizationUtils.LocalizeText(ref actionText, LOC_KEY_GENERIC_APPLY, "Font_UI-Text");
        LocalizationUtils.LocalizeText(ref backText, LOC_KEY_GENERIC_REVERT, "Font_UI-Text");
    }

    private void SetBrowseInputText() {
        LocalizationUtils.LocalizeText(ref actionText, LOC_KEY_LEADERBOARD_RACE, "Font_UI-Text");
        LocalizationUtils.LocalizeText(ref backText, LOC_KEY_GENERIC_BACK, "Font_UI-Text");
    }

    /// <summary>
    /// Vertical input first clears any hover on the season buttons, so that focus returns to the
    /// board's list.
    /// </summary>
    public void UpInput(SingleButtonInputEvent e) {
        if (nextLeaderboardBtn.isHover)
            nextLeaderboardBtn.Unhover();

        if (prevLeaderboardBtn.isHover)
            prevLeaderboardBtn.Unhover();

        curLeaderboard.UpInput(e);
    }

    public void DownInput(SingleButtonInputEvent e) {

        if (nextLeaderboardBtn.isHover)
            nextLeaderboardBtn.Unhover();

        if (prevLeaderboardBtn.isHover)
            prevLeaderboardBtn.Unhover();

        curLeaderboard.DownInput(e);
    }

    /// <summary>
    /// Acts only on the press. If prev is already hovered it does nothing. If next is hovered,
    /// focus goes back to the board. Otherwise focus moves from the board to prev, provided prev is
    /// visible.
    /// </summary>
    public void LeftInput(SingleButtonInputEvent e) {
        if (!e.IsButtonDown()) return;

        if (prevLeaderboardBtn.isHover) return;

        if (nextLeaderboardBtn.isHover) {
            Singletons.audio.PlaySound("UI_Navigation");
            curLeaderboard.GainFocus();

            nextLeaderboardBtn.Unhover();
            return;
        }

        if (prevLeaderboardBtn.gameObject.activeSelf) {
            curLeaderboard.LoseFocus();
            prevLeaderboardBtn.Hover(true);
        }
    }

    /// <summary>
    /// Mirror of LeftInput: the press moves focus from next back to the board, or from the board
    /// onto next when next is visible.
    /// </summary>
    public void RightInput(SingleButtonInputEvent e) {
        if (!e.IsButtonDown()) return;

        if (nextLeaderboardBtn.isHover) return;

        if (prevLeaderboardBtn.isHover) {
            Singletons.audio.PlaySound("UI_Navigation");
            curLeaderboard.GainFocus();

            prevLeaderboardBtn.Unhover();
            return;
        }

        if (nextLeaderboardBtn.gameObject.activeSelf) {
            curLeaderboard.LoseFocus();
            nextLeaderboardBtn.Hover(true);
        }
    }

    /// <summary>
    /// When the board reports that a filter tab opened, the prompts change to Apply and Revert.
    /// </summary>
    public void NextTabInput() {
        if (curLeaderboard.NextTabInput()) {
            SetFiltersInputText();
        }
    }

    public void PrevTabInput() {
        if (curLeaderboard.PrevTabInput()) {
            SetFiltersInputText();
        }
    }


    /// <summary>
    /// Ignored while a season button is hovered. If the board is on the rank filter, the prompts go
    /// back to browse wording before the board handles the confirm.
    /// </summary>
    public void OkInput() {
        if (!prevLeaderboardBtn.isHover && !nextLeaderboardBtn.isHover) {
            if (curLeaderboard.isSelectingRankFiler) {
                SetBrowseInputText();
            }
            curLeaderboard.OkInput();
        }
    }

    /// <summary>
    /// Clicks are ignored while the current board loads. The season moves by one and is clamped to
    /// 0 through liveSeason, for example prev on season 0 stays on 0.
    /// </summary>
    private void OnNextPrevBoardButtonClick(MenuButton button) {
        if (curLeaderboard.isLoading) return;

        button.Unhover();

        if (button == prevLeaderboardBtn)
            curSeason--;

        if (button == nextLeaderboardBtn)
            curSeason++;

        if (curSeason < 0)
            curSeason = 0;

        if (curSeason > liveSeason)
            curSeason = liveSeason;

        UpdateButtonVisibility();
        UpdateInputVisibility();

        Leaderboard boardOut = curLeaderboard;
        curLeaderboard = GetLeaderboard(curSeason);

        // The slide direction comes from the prev button's hover state at this point.
        MoveTwoBoards(boardOut, curLeaderboard, prevLeaderboardBtn.isHover);

        curLeaderboard.GainFocus();
        RefreshDifficulty(filters.difficulty, filters.isAnyPercent);
        RefreshTitleText();
    }

    /// <summary>
    /// Killing with completion snaps any running slide to its end before the next one starts. The
    /// outgoing board leaves toward one anchor. The incoming board starts at the opposite anchor
    /// and ends at the x where the outgoing board stood.
    /// </summary>
    private void MoveTwoBoards(Leaderboard boardOut, Leaderboard boardIn, bool moveRight) {
        if (outTween != null)
            outTween.Kill(true);

        if (inTween != null)
            inTween.Kill(true);

        float from = boardOut.rectTransform.position.x;
        float to = moveRight ? rightAnchor.position.x : leftAnchor.position.x;

        float newFrom = moveRight ? leftAnchor.position.x : rightAnchor.position.x;

        outTween = MoveBoard(boardOut, from, to, moveRight);
        inTween = MoveBoard(boardIn, newFrom, from, moveRight);
    }

    /// <summary>
    /// The board is placed at from right away, then only x is tweened to to over 0.2 seconds,
    /// leaving y and z as they are.
    /// </summary>
    private Tweener MoveBoard(Leaderboard board, float from, float to, bool moveRight) {
        Vector3 newPos = board.rectTransform.position;
        newPos.x = from;
        board.rectTransform.position = newPos;

        return DOTween.To(()=> board.rectTransform.position.x,
            (newX)=> board.rectTransform.position = new Vector3(newX, board.rectTransform.position.y, board.rectTransform.position.z), to,
            0.2f);
    }

    /// <summary>
    /// The prompts return to browse wording when the cancel leaves the rank filter. The return
    /// value is whatever the board reports.
    /// </summary>
    public bool OnCancelInput() {
        if (curLeaderboard.isSelectingRankFiler) {
            SetBrowseInputText();
        }
        return curLeaderboard.OnCancelInput();
    }

    /// <summary>
    /// Returns the cached board for the season, or instantiates one into the container, stretches
    /// it to fill, and initialises it with the current level, filters, toast and season.
    /// </summary>
    private Leaderboard GetLeaderboard(int season) {
        Leaderboard leaderboard = null;

        if (leaderboardByVersion.TryGetValue(season, out leaderboard)) return leaderboard;

        GameObject newBoard = Instantiate(leaderboardPrefab, leaderboardContainer) as GameObject;
        leaderboard = newBoard.GetComponent<Leaderboard>();

        //force stretch
        leaderboard.GetComponent<RectTransform>().AnchorsToCorners();

        leaderboard.Init(curLevel, filters, errorToast, season);
        leaderboardByVersion.Add(season, leaderboard);

        return leaderboard;
    }
}
