/*
 * Drives a scrollable leaderboard panel for one level, difficulty, any-percent setting and season.
 * Init sets up the UI, spawns a pinned player slot and starts two async LeaderboardCacher
 * requests: one for the player's own entry, and one for a page of up to 50 entries picked by the
 * rank filter. Listed entries form a doubly linked chain of slots from slotsHead to slotsTail,
 * with optional load-more buttons at either end. Each button fetches the next 50 ranks, splices
 * new slots in, and is then moved back to the end of the chain. Input moves the selection along
 * that chain, scrolls the content with a tween, switches the rank filter, or downloads a chosen
 * entry's ghost and starts a run against it. While loadingReasons or the self and category flags
 * show pending work, input is ignored except cancel, which aborts all requests when cancelling is
 * allowed.
 */
using System.Collections.Generic;
using TelmeTra;
using DG.Tweening;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class Leaderboard : MonoBehaviour
{
    /// <summary>
    /// Localization keys for the error box and the ghost failure toast; ShowError and
    /// errorToast.Show look their text up by these keys.
    /// </summary>
    public const string LOC_KEY_LEADERBOARD_EMPTY = "Leaderboard_Empty";
    public const string LOC_KEY_LEADERBOARD_NO_CONNECTION = "Leaderboard_NoInternetConnection";
    public const string LOC_KEY_LEADERBOARD_UNAVAILABLE = "Leaderboard_ServiceUnavailable";
    public const string LOC_KEY_FAILED_TO_DOWNLOAD_GHOST = "Leaderboard_FailedToDownloadGhost";

    /// <summary>
    /// Seconds the ghost failure toast stays on screen.
    /// </summary>
    private const float ERROR_TOAST_SHOW_DURATION = 3f;
    /// <summary>
    /// Fraction of the player slot's height used as the vertical gap between slots, also reused as
    /// the scroll tween duration in seconds; an 80-unit slot gives an 8-unit gap.
    /// </summary>
    private const float SLOT_SPACING = 0.1f;
    /// <summary>
    /// Page size for the first list request and for each load-more request; a page shorter than
    /// this means no more ranks exist in that direction.
    /// </summary>
    private const int SLOT_LOAD_COUNT = 50;

    public Scrollbar scrollbar;
    public RectTransform loadingContainer;
    public RectTransform playerSlotContainer;
    public RectTransform scrollingContent;

    [Header("Prefabs")]
    public GameObject runSlotPrefab;
    public GameObject loadMorePrefab;

    [Header("Header")]
    public Text levelText;
    public LeaderboardRankFilterAsset rankFilter;
    public Image nextTabBtn;
    public Image prevTabBtn;

    [Header("Error")]
    public RectTransform errorContainer;
    public Text errorMessage;

    [Header("Difficulty Assets")]
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    public Color neutralColor;
    public Text tipText;
    public Image loadingIcon;
    public Image background;
    public Sprite backgroundNeutralSprite;
    public Sprite backgroundNormalSprite;
    public Sprite backgroundHardSprite;
    public Image headerBackground;
    public Sprite headerNeutralSprite;
    public Sprite headerNormalSprite;
    public Sprite headerHardSprite;
    public Image scrollbarImage;
    public Color scrollbarNeutralColor;
    public Color scrollbarNormalColor;
    public Color scrollbarHardColor;

    [Header("Input")]
    public float repeatDelay = 0.25f;
    public float repeatInterval = 0.05f;
    public float repeatFastDelay = 1f;
    public float repeatFastInterval = 0.01f;

    /// <summary>
    /// Cached lazily, so GetComponent runs only on first access.
    /// </summary>
    public RectTransform rectTransform
    {
        get
        {
            if (rectT == null)
            {
                rectT = GetComponent<RectTransform>();
            }
            return rectT;
        }
    }
    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corner 2 minus
    /// corner 1 on x is the right edge minus the left edge in world units.
    /// </summary>
    public float width
    {
        get
        {
            rectTransform.GetWorldCorners(worldCorners);
            return worldCorners[2].x - worldCorners[1].x;
        }
    }
    /// <summary>
    /// True while the rank filter tabs hold the selection instead of the slot list; set by
    /// NextTabInput and PrevTabInput, cleared by DeselectRankFilter.
    /// </summary>
    public bool isSelectingRankFiler { get; private set; }
    public bool isLoading
    {
        get
        {
            // The null check covers calls before Init creates loadingReasons; the self and
            // category flags count as loading even though the self request shows no loading icon.
            return (loadingReasons != null && loadingReasons.Count > 0) || isLoadingSelf || isLoadingCategory;
        }
    }

    private RectTransform rectT;
    private LeaderboardErrorToast errorToast;
    private LevelSelectorFilters otherFilters;
    private IntervalInputAction upActionRepeater;
    private IntervalInputAction downActionRepeater;
    /// <summary>
    /// curSlot is the highlighted slot and prevSlot the one before the last move; SelectCurrentSlot
    /// deselects prevSlot, so it must be non-null whenever curSlot is.
    /// </summary>
    private LeaderboardAbstractSlot curSlot;
    private LeaderboardAbstractSlot prevSlot;
    /// <summary>
    /// Ends of the chain linked through nextSlot and prevSlot; both are null while the list is
    /// empty, and either may be a load-more button.
    /// </summary>
    private LeaderboardAbstractSlot slotsHead;
    private LeaderboardAbstractSlot slotsTail;
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners; each call overwrites it, so the needed corners
    /// must be read before measuring another rect.
    /// </summary>
    private Vector3[] worldCorners = new Vector3[4];
    /// <summary>
    /// contentTop and contentBot bound the whole slot chain, while containerTop and containerBot
    /// bound the visible window captured once in FindContentLimits; RefreshScrollbar compares them.
    /// </summary>
    private float contentTop;
    private float contentBot;
    private float containerTop;
    private float containerBot;
    /// <summary>
    /// Lowest and highest rank currently listed; the load-more ranges are derived from them.
    /// </summary>
    private int curMinRank;
    private int curMaxRank;
    private LeaderboardLoadMoreSlot loadBeforeSlot;
    private LeaderboardLoadMoreSlot loadAfterSlot;
    private LeaderboardRunSlot playerSlot;
    private float slotSpacing;
    private Tweener scrollTween;
    private ELevel level;
    /// <summary>
    /// Set by LoadListExpand and read by HandleListExpand when the result arrives; starting a new
    /// expansion cancels the previous one first.
    /// </summary>
    private bool isLoadingAtTail;
    private TelmeTra.LeaderboardManager.Operation ghostLoadOp;
    private LeaderboardCacher.Op selfLoadOp;
    private LeaderboardCacher.Op categoryLoadOp;
    private LeaderboardCacher.Op listExpandOp;
    private List<ELoadingReason> loadingReasons;
    private bool isLoadingSelf;
    private bool isLoadingCategory;
    /// <summary>
    /// True while a request started here may still be aborted by the cancel input; OnDestroy,
    /// cancelling and the ghost result clear it.
    /// </summary>
    private bool canCancelOp;
    private int season;

    /// <summary>
    /// The order matters: loadingReasons must exist before any ShowLoadingIcon call, the player
    /// slot must be spawned before RefreshDifficultyAssets and LoadSelfRank use it, and the rank
    /// filter must be initialised before LoadCategory reads rankFilter.filter.
    /// </summary>
    public void Init(ELevel level, LevelSelectorFilters otherFilters, LeaderboardErrorToast errorToast, int season)
    {
        this.level = level;
        this.errorToast = errorToast;
        this.otherFilters = otherFilters;
        this.season = season;

        loadingReasons = new List<ELoadingReason>(3);
        SetLevelText();
        HideError();
        errorToast.Init(otherFilters.difficulty, season);

        upActionRepeater = new IntervalInputAction(SelectSlotUp, repeatDelay, repeatInterval, repeatFastDelay, repeatFastInterval);
        downActionRepeater = new IntervalInputAction(SelectSlotDown, repeatDelay, repeatInterval, repeatFastDelay, repeatFastInterval);

        // The window limits are measured on scrollingContent before any slot is spawned, so they
        // describe the visible area rather than the list.
        FindContentLimits();
        InitPlayerSlot();
        RefreshDifficultyAssets();
        InitRankFilter();
        LoadSelfRank();
        LoadCategory();
    }

    /// <summary>
    /// Defaults the filter to Self when the saved ghost for this level, difficulty and any-percent
    /// choice has a completion time, and to Global otherwise.
    /// </summary>
    private void InitRankFilter()
    {
        rankFilter.Init(otherFilters.difficulty, season);
        LightFallStatsData.LevelSpecificStats stats = Singletons.saveGame.GetStatsForLevel(level.ToString(), otherFilters.difficulty);
        if (stats.GetGhost(otherFilters.isAnyPercent).HasCompletionTime())
        {
            rankFilter.SetFilterTo(ELeaderboardFilter.Self);
        }
        else
        {
            rankFilter.SetFilterTo(ELeaderboardFilter.Global);
        }
    }

    /// <summary>
    /// Restarts both requests for the current filters; LoadCategory clears the old list first, and
    /// the theme is then reapplied to the player slot and the chain.
    /// </summary>
    public void RefreshDifficulty()
    {
        SetLevelText();
        LoadSelfRank();
        LoadCategory();
        RefreshDifficultyAssets();
    }

    private void RefreshDifficultyAssets()
    {
        levelText.color = GetDifficultyColor(neutralColor, hardColor, normalColor);
        tipText.color = GetDifficultyColor(neutralColor, hardColor, normalColor);
        loadingIcon.color = GetDifficultyColor(neutralColor, hardColor, normalColor);
        background.sprite = GetDifficultySprite(backgroundNeutralSprite, backgroundHardSprite, backgroundNormalSprite);
        headerBackground.sprite = GetDifficultySprite(headerNeutralSprite, headerHardSprite, headerNormalSprite);
        scrollbarImage.color = GetDifficultyColor(scrollbarNeutralColor, scrollbarHardColor, scrollbarNormalColor);

        errorToast.SetDifficulty(otherFilters.difficulty, season);
        rankFilter.SetDifficulty(otherFilters.difficulty, season);
        playerSlot.SetDifficultyAssets(otherFilters.difficulty, season);
        // Walks the whole chain, so load-more buttons are re-themed as well as run slots.
        for (LeaderboardAbstractSlot slot = slotsHead; slot != null; slot = slot.nextSlot)
        {
            slot.SetDifficultyAssets(otherFilters.difficulty, season);
        }
    }

    /// <summary>
    /// Seasons other than speedRunVersion always get the neutral variant; in the current season
    /// Hard gets the hard variant and every other difficulty the normal one.
    /// </summary>
    private Color GetDifficultyColor(Color neutral, Color hard, Color normal)
    {
        if (season != ApplicationData.GetInstance().speedRunVersion)
        {
            return neutral;
        }
        return (otherFilters.difficulty == EDifficulty.Hard) ? hard : normal;
    }

    private Sprite GetDifficultySprite(Sprite neutral, Sprite hard, Sprite normal)
    {
        if (season != ApplicationData.GetInstance().speedRunVersion)
        {
            return neutral;
        }
        return (otherFilters.difficulty == EDifficulty.Hard) ? hard : normal;
    }

    /// <summary>
    /// Spawns the pinned player slot fitted to its container and derives slotSpacing from its
    /// height (corner 2 top minus corner 3 bottom); a height of 80 gives 80 * 0.1 = 8 units.
    /// </summary>
    private void InitPlayerSlot()
    {
        GameObject spawned = Instantiate(runSlotPrefab, playerSlotContainer.position, Quaternion.identity, playerSlotContainer);
        spawned.GetComponent<RectTransform>().FitToParent();
        playerSlot = spawned.GetComponent<LeaderboardRunSlot>();
        playerSlot.rectTransform.GetWorldCorners(worldCorners);
        slotSpacing = (worldCorners[2].y - worldCorners[3].y) * SLOT_SPACING;
    }

    /// <summary>
    /// Produces text shaped as level, difficulty and any-percent label joined by " - ", each
    /// localized separately.
    /// </summary>
    private void SetLevelText()
    {
        string levelLoc = LightFallLocalization.LocalizeLevel(level);
        string diffLoc = LightFallLocalization.LocalizeDifficulty(otherFilters.difficulty);
        string anyPercentLoc = LightFallLocalization.LocalizeAnyPercent(otherFilters.isAnyPercent);
        LocalizationUtils.LocalizeFont(ref levelText, levelLoc + " - " + diffLoc + " - " + anyPercentLoc, "Font_UI-Text-Light");
    }

    /// <summary>
    /// Cancels all outstanding requests and kills the scroll tween, whose setter would otherwise
    /// keep writing scrollingContent.
    /// </summary>
    private void OnDestroy()
    {
        canCancelOp = false;
        ghostLoadOp.SafeCancelQueueOrOperation();
        selfLoadOp.SafeCancel();
        categoryLoadOp.SafeCancel();
        listExpandOp.SafeCancel();

        if (scrollTween != null)
        {
            scrollTween.Kill();
        }
    }

    /// <summary>
    /// A before button appears only when rank 1 is not listed. Its range ends at curMinRank - 1 and
    /// starts 50 ranks earlier, clamped at 1, so curMinRank 31 gives 30 and 1. An after button
    /// appears only when addAtEnd is set and covers the next 50 ranks, so curMaxRank 50 gives 51 to
    /// 100.
    /// </summary>
    private void AddLoadMoreButtons(bool addAtEnd)
    {
        if (curMinRank > 1)
        {
            int from = curMinRank - SLOT_LOAD_COUNT;
            if (from < 1)
            {
                from = 1;
            }
            loadBeforeSlot = SpawnSlotAtHead<LeaderboardLoadMoreSlot>(loadMorePrefab);
            loadBeforeSlot.Init(OnLoadMore, curMinRank - 1, from, false, otherFilters.difficulty, season);
        }

        if (addAtEnd)
        {
            loadAfterSlot = SpawnSlotAtTail<LeaderboardLoadMoreSlot>(loadMorePrefab);
            loadAfterSlot.Init(OnLoadMore, curMaxRank + 1, curMaxRank + SLOT_LOAD_COUNT, true, otherFilters.difficulty, season);
        }
    }

    /// <summary>
    /// Without leaderboard data for the filters, the result handler is called directly with
    /// MiscFailure, which shows the failure toast. Otherwise the LoadingGhost reason blocks input
    /// until the result hides it, and any earlier ghost download is cancelled first.
    /// </summary>
    private void LoadGhost(LeaderboardEntry entry)
    {
        LeaderboardData data = ELeaderboardsMap.GetData(level, otherFilters.difficulty, otherFilters.isAnyPercent);
        if (data == null)
        {
            OnGhostDownloadStarted(null);
            OnGhostDownloadResult(LeaderboardManager.EResult.MiscFailure, null);
            return;
        }

        canCancelOp = true;
        ShowLoadingIcon(ELoadingReason.LoadingGhost);
        ghostLoadOp.SafeCancelQueueOrOperation();
        ghostLoadOp = LeaderboardManager.GetInstance()
            .DownloadAttachment(data.LeaderboardId(), season, entry,
            OnGhostDownloadResult, OnGhostDownloadStarted);
    }

    /// <summary>
    /// Ignored while a self request is pending or when the filters map to no leaderboard; otherwise
    /// the player slot shows loading until HandleSelfLoad fills it.
    /// </summary>
    private void LoadSelfRank()
    {
        if (isLoadingSelf)
        {
            return;
        }

        LeaderboardData data = ELeaderboardsMap.GetData(level, otherFilters.difficulty, otherFilters.isAnyPercent);
        if (data == null)
        {
            return;
        }

        canCancelOp = true;
        isLoadingSelf = true;
        playerSlot.SetLoading();
        selfLoadOp.SafeCancel();
        selfLoadOp = LeaderboardCacher.GetSelfCachedScore(data.LeaderboardId(), season, HandleSelfLoad);
    }

    private void LoadCategory()
    {
        if (isLoadingCategory)
        {
            return;
        }

        // The list is cleared before the leaderboard lookup, so when the filters map to no data
        // the panel is left empty.
        ClearList();

        LeaderboardData data = ELeaderboardsMap.GetData(level, otherFilters.difficulty, otherFilters.isAnyPercent);
        if (data == null)
        {
            return;
        }

        canCancelOp = true;
        isLoadingCategory = true;
        ShowLoadingIcon(ELoadingReason.Category);
        categoryLoadOp.SafeCancel();
        // Asks for up to 50 entries selected by the current rank filter; HandleCategories builds
        // the list from them.
        categoryLoadOp = LeaderboardCacher.GetScoresByFilter(data.LeaderboardId(), rankFilter.filter, season, SLOT_LOAD_COUNT, HandleCategories);
    }

    /// <summary>
    /// Expands the list toward one end; the direction is stored for HandleListExpand, and a
    /// previous expansion request is cancelled.
    /// </summary>
    private void LoadListExpand(int from, int to, bool loadAtTail)
    {
        LeaderboardData data = ELeaderboardsMap.GetData(level, otherFilters.difficulty, otherFilters.isAnyPercent);
        if (data == null)
        {
            return;
        }

        isLoadingAtTail = loadAtTail;
        // A head range arrives as higher then lower; swapping makes it ascending, so 100 and 51
        // become a request for 100 - 51 + 1 = 50 entries starting at rank 51.
        if (!isLoadingAtTail)
        {
            int temp = from;
            from = to;
            to = temp;
        }

        canCancelOp = true;
        ShowLoadingIcon(ELoadingReason.ListExpand);
        listExpandOp.SafeCancel();
        listExpandOp = LeaderboardCacher.GetScores(data.LeaderboardId(), season, from, to - from + 1, HandleListExpand);
    }

    /// <summary>
    /// Dereferences slotsTail, so the chain must already hold a slot, which CreateFirstSlot
    /// provides. When the tail is a load-more button, the position comes from the run slot before
    /// it, so the new slot takes the button's place until MoveLoadButton moves the button on.
    /// </summary>
    private T SpawnSlotAtTail<T>(GameObject prefab) where T : LeaderboardAbstractSlot
    {
        GameObject spawned = Instantiate(prefab, GetTailSpawnPos(), Quaternion.identity, scrollingContent);
        T slot = spawned.GetComponent<T>();

        LeaderboardAbstractSlot prevTail = slotsTail;
        slotsTail.nextSlot = slot;
        slotsTail = slot;
        slotsTail.prevSlot = prevTail;

        return slot;
    }

    /// <summary>
    /// Spawns at the origin first because GetHeadSpawnPos needs the new slot's own height, then
    /// moves it above the first run slot and prepends it to the chain.
    /// </summary>
    private T SpawnSlotAtHead<T>(GameObject prefab) where T : LeaderboardAbstractSlot
    {
        GameObject spawned = Instantiate(prefab, Vector3.zero, Quaternion.identity, scrollingContent);
        T slot = spawned.GetComponent<T>();
        slot.rectTransform.position = GetHeadSpawnPos(slot);

        LeaderboardAbstractSlot prevHead = slotsHead;
        slotsHead.prevSlot = slot;
        slotsHead = slot;
        slotsHead.nextSlot = prevHead;

        return slot;
    }

    /// <summary>
    /// Handles confirm in priority order: apply a pending filter change, start a ghost download for
    /// a current-season run slot whose entry has an attachment id, or trigger a load-more button.
    /// </summary>
    public void OkInput()
    {
        if (isLoading)
        {
            return;
        }

        if (isSelectingRankFiler)
        {
            DeselectRankFilter(true);
            return;
        }

        LeaderboardRunSlot runSlot = curSlot as LeaderboardRunSlot;
        if (runSlot != null)
        {
            if (season == ApplicationData.GetInstance().speedRunVersion && runSlot.entry != null && runSlot.entry.HasAttachmentId())
            {
                LoadGhost(runSlot.entry);
                Singletons.audio.PlaySound("UI_Confirm");
            }
            else
            {
                Singletons.audio.PlaySound("UI_Invalid");
            }
            return;
        }

        LeaderboardLoadMoreSlot loadMoreSlot = curSlot as LeaderboardLoadMoreSlot;
        if (loadMoreSlot != null)
        {
            Singletons.audio.PlaySound("UI_Confirm");
            loadMoreSlot.OnOkInput();
            return;
        }
    }

    /// <summary>
    /// Returns whether the press was consumed: while loading, only if a request could be cancelled;
    /// otherwise only when leaving filter selection, which reverts the filter.
    /// </summary>
    public bool OnCancelInput()
    {
        if (isLoading)
        {
            return CancelLeaderboardOperation();
        }

        if (isSelectingRankFiler)
        {
            DeselectRankFilter(false);
            return true;
        }

        return false;
    }


    /// <summary>
    /// Vertical input during filter selection leaves it and reverts instead of moving. While the
    /// down repeater is held, up presses are ignored so the two directions cannot fight.
    /// </summary>
    public void UpInput(SingleButtonInputEvent e)
    {
        if (isLoading)
        {
            return;
        }

        if (isSelectingRankFiler)
        {
            DeselectRankFilter(false);
            return;
        }

        if (downActionRepeater.isHolding)
        {
            return;
        }

        upActionRepeater.UpdateInput(e);
    }

    public void DownInput(SingleButtonInputEvent e)
    {
        if (isLoading)
        {
            return;
        }

        if (isSelectingRankFiler)
        {
            DeselectRankFilter(false);
            return;
        }

        if (upActionRepeater.isHolding)
        {
            return;
        }

        downActionRepeater.UpdateInput(e);
    }

    /// <summary>
    /// Moves the filter tab without applying it; the change takes effect only when OkInput
    /// confirms, and the slot highlight is removed meanwhile.
    /// </summary>
    public bool NextTabInput()
    {
        if (isLoading)
        {
            return false;
        }

        Singletons.audio.PlaySound("UI_Navigation");
        rankFilter.SetSelected();
        rankFilter.MoveRight();
        isSelectingRankFiler = true;
        if (curSlot != null)
        {
            curSlot.SetDeselected();
        }

        return true;
    }

    /// <summary>
    /// Mirror of NextTabInput, moving the filter tab left.
    /// </summary>
    public bool PrevTabInput()
    {
        if (isLoading)
        {
            return false;
        }

        Singletons.audio.PlaySound("UI_Navigation");
        rankFilter.SetSelected();
        rankFilter.MoveLeft();
        isSelectingRankFiler = true;
        if (curSlot != null)
        {
            curSlot.SetDeselected();
        }

        return true;
    }

    /// <summary>
    /// Canceled results are dropped because CancelLeaderboardOperation has already reset the flags.
    /// The player slot is filled with whatever entry came back, and a failure also aborts the
    /// pending list request and clears its loading state.
    /// </summary>
    private void HandleSelfLoad(LeaderboardManager.EResult result, LeaderboardEntry entry)
    {
        if (result == LeaderboardManager.EResult.Canceled)
        {
            return;
        }

        isLoadingSelf = false;
        playerSlot.Init(entry, otherFilters.difficulty, season);
        if (HasError(result, entry))
        {
            if (categoryLoadOp != null)
            {
                categoryLoadOp.SafeCancel();
            }
            isLoadingCategory = false;
            HideLoadingIcon(ELoadingReason.Category);
        }
    }

    private void HandleCategories(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (result == LeaderboardManager.EResult.Canceled)
        {
            return;
        }

        isLoadingCategory = false;
        HideLoadingIcon(ELoadingReason.Category);

        HideError();
        // On failure the error box shows the reason and the pending self request is aborted,
        // mirroring HandleSelfLoad.
        if (HandleEntriesLoadedError(result, entries))
        {
            selfLoadOp.SafeCancel();
            isLoadingSelf = false;
            return;
        }

        // HasError treats an empty list as a failure, so at least one entry exists here; the first
        // and last ranks bound the list.
        curMinRank = entries[0].rank;
        curMaxRank = entries[entries.Count-1].rank;

        CreateFirstSlot(entries[0]);
        for (int i = 1; i < entries.Count; i++)
        {
            LeaderboardRunSlot newSlot = SpawnSlotAtTail<LeaderboardRunSlot>(runSlotPrefab);
            newSlot.Init(entries[i], otherFilters.difficulty, season);
        }

        SelectCurrentSlot();
        // The after button appears only for a full page of 50, since a shorter page means the end
        // was reached.
        AddLoadMoreButtons(entries.Count >= SLOT_LOAD_COUNT);
        // Limits are measured after the buttons are added because the head or tail may now be a
        // button.
        RefreshContentLimits();
        ScrollToSlot(slotsHead);
    }

    private void HandleListExpand(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (result == LeaderboardManager.EResult.Canceled)
        {
            return;
        }

        HideLoadingIcon(ELoadingReason.ListExpand);
        // On failure the load-more button at the targeted end is removed and the slot next to it
        // becomes the selection.
        if (HasError(result, entries))
        {
            DeletButton(isLoadingAtTail);
            return;
        }

        // After the swap, spawnTo is the rank at the far edge of the new block: the last entry for
        // a tail load and the first entry for a head load. It becomes the new curMaxRank or
        // curMinRank.
        int spawnFrom = entries[0].rank;
        int spawnTo = entries[entries.Count - 1].rank;
        if (!isLoadingAtTail)
        {
            int temp = spawnFrom;
            spawnFrom = spawnTo;
            spawnTo = temp;
        }

        int countUpDir = (isLoadingAtTail) ? 1 : -1;
        if (isLoadingAtTail)
        {
            curMaxRank = spawnTo;
        }
        else
        {
            curMinRank = spawnTo;
        }
        // Head loads iterate from the last entry to the first, each becoming the new head, so
        // entries[0] ends up on top and the received order is kept.
        int spawnIndex = (isLoadingAtTail) ? 0 : entries.Count - 1;
        for (int i = spawnIndex; (isLoadingAtTail) ? i < entries.Count : i >= 0; i += countUpDir)
        {
            LeaderboardRunSlot spawned = null;
            if (isLoadingAtTail)
            {
                spawned = SpawnSlotAtTail<LeaderboardRunSlot>(runSlotPrefab);
            }
            else
            {
                spawned = SpawnSlotAtHead<LeaderboardRunSlot>(runSlotPrefab);
            }
            spawned.Init(entries[i], otherFilters.difficulty, season);
        }

        // If the selected slot is the load-more button, one step in the load direction lands on
        // the nearest new entry, which the chain now links to it.
        MoveCurSlot(isLoadingAtTail);
        if (isLoadingAtTail)
        {
            // New ranges continue from the block's edge: a tail block ending at 100 gives 101 to
            // 150, and a head block starting at 51 gives 50 and 1.
            loadAfterSlot.UpdateLoadRange(spawnTo + 1, spawnTo + SLOT_LOAD_COUNT);
        }
        else
        {
            loadBeforeSlot.UpdateLoadRange(spawnTo - 1, spawnTo - SLOT_LOAD_COUNT);
        }
        // The button now sits between the old list and the new block, so it is unlinked there and
        // reattached at the end.
        MoveLoadButton(isLoadingAtTail);
        // A page shorter than 50 means no more ranks that way, so the button is dropped.
        if (entries.Count < SLOT_LOAD_COUNT)
        {
            DeletButton(isLoadingAtTail);
        }
    }

    /// <summary>
    /// Starts the chain with one slot at the content origin and points head, tail, current and
    /// previous at it, so SelectCurrentSlot has a previous slot to deselect.
    /// </summary>
    private void CreateFirstSlot(LeaderboardEntry entry)
    {
        GameObject spawned = Instantiate(runSlotPrefab, scrollingContent.position, Quaternion.identity, scrollingContent);
        LeaderboardRunSlot slot = spawned.GetComponent<LeaderboardRunSlot>();
        slot.Init(entry, otherFilters.difficulty, season);
        slotsHead = slot;
        slotsTail = slot;
        prevSlot = slot;
        curSlot = slot;
    }

    /// <summary>
    /// Shows the error box and returns true when the result failed or the list is missing or empty.
    /// </summary>
    private bool HandleEntriesLoadedError(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (HasError(result, entries))
        {
            DisplayErrorMessage(result, entries);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Success and NoUpdateRequired both count as success.
    /// </summary>
    private bool HasError(LeaderboardManager.EResult result, LeaderboardEntry entry)
    {
        return result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired;
    }

    /// <summary>
    /// Also treats a null or empty list as an error, which lets callers index entries[0].
    /// </summary>
    private bool HasError(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        return (result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired)
            || entries == null
            || entries.Count < 1;
    }

    private void OnGhostDownloadStarted(Downloader dl)
    {
    }

    private void OnGhostDownloadResult(LeaderboardManager.EResult result, object attachment)
    {
        canCancelOp = false;
        // Canceled results return before touching the loading icon, since cancelling already hid
        // it.
        if (result == LeaderboardManager.EResult.Canceled)
        {
            return;
        }

        // Only a successful result with a non-null attachment continues; everything else falls
        // through to the failure toast at the end.
        if (result == LeaderboardManager.EResult.Success || result == LeaderboardManager.EResult.NoUpdateRequired)
        {
            if (attachment != null)
            {
                // The attachment is taken as the raw ghost file bytes, which are also what gets
                // saved to disk.
                byte[] fileAsBytes = (byte[])attachment;
                GhostDataWrapper ghost = new GhostDataWrapper(fileAsBytes);
                if (ghost.HasValidData())
                {
                    // On platforms that keep downloaded ghosts, the file is written under
                    // GhostReplays/Imports first, and the run starts from the save callback.
                    if (SupportedPlatforms.GetData(SupportedPlatforms.GetCurrentPlatform()).saveDownloadedGhostsToDisk)
                    {
                        string path = "GhostReplays/Imports/" + ghost.GetFileName(GhostReplaysManager.ExportsWithExtension());
                        SaveGameManager.SaveRawFile(path, fileAsBytes, saveResult =>
                        {
                            // A failed save shows the toast, but the run below still starts with
                            // the ghost held in memory.
                            if (saveResult != ESaveResult.Success)
                            {
                                HideLoadingIcon(ELoadingReason.LoadingGhost);
                                errorToast.Show(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, ERROR_TOAST_SHOW_DURATION);
                            }
                            else
                            {
                                // HasDiscoveredOnce is read before waiting; the ghost is added to
                                // the replay list after WaitUntilNotDiscovering calls back, and
                                // only if that earlier read was true.
                                bool hasDiscovered = GhostReplaysManager.HasDiscoveredOnce();
                                GhostReplaysManager.WaitUntilNotDiscovering(discoveryResult =>
                                {
                                    if (hasDiscovered)
                                    {
                                        GhostReplaysManager.AddGhost(ghost);
                                    }
                                });
                            }

                            // A full speed run starts from the level GetNextSpeedRunLevel gives
                            // after A0Prologue, or a default LoadLevelInfo if that is null, and
                            // races the ghost collection; otherwise this level starts against the
                            // single ghost.
                            bool isFst = ELevelsMap.IsFullSpeedRun(level);
                            LoadLevelInfo loadInfo;
                            if (isFst)
                            {
                                LevelConfigData firstLevel = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
                                loadInfo = (firstLevel != null) ? new LoadLevelInfo(firstLevel.Level()) : new LoadLevelInfo();
                                GhostReplaysManager.SetRivalsForFullSpeedRun(ghost.collection);
                            }
                            else
                            {
                                loadInfo = new LoadLevelInfo(level);
                                GhostReplaysManager.SetRival(ghost.ghost);
                            }
                            // The any-percent flag comes from the ghost itself, not from the
                            // leaderboard filter.
                            bool isAnyPercent = ghost.isCollection ? ghost.collection.IsAnyPercent() : ghost.ghost.IsAnyPercent();
                            Singletons.gameMode.SetGameMode(otherFilters.difficulty, true, !isFst, !isAnyPercent);
                            // The loading icon, and with it the input block, stays until
                            // StartGame's callback hides it along with the main menu.
                            Singletons.gameMode.StartGame(loadInfo, () =>
                            {
                                HideLoadingIcon(ELoadingReason.LoadingGhost);
                                Singletons.menu.HideMenu(EMenu.MainMenu);
                            });
                        });
                    }
                    else
                    {
                        // Same launch as in the save callback, without writing the file.
                        bool isFst = ELevelsMap.IsFullSpeedRun(level);
                        LoadLevelInfo loadInfo;
                        if (isFst)
                        {
                            LevelConfigData firstLevel = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
                            loadInfo = (firstLevel != null) ? new LoadLevelInfo(firstLevel.Level()) : new LoadLevelInfo();
                            GhostReplaysManager.SetRivalsForFullSpeedRun(ghost.collection);
                        }
                        else
                        {
                            loadInfo = new LoadLevelInfo(level);
                            GhostReplaysManager.SetRival(ghost.ghost);
                        }
                        bool isAnyPercent = ghost.isCollection ? ghost.collection.IsAnyPercent() : ghost.ghost.IsAnyPercent();
                        Singletons.gameMode.SetGameMode(otherFilters.difficulty, true, !isFst, !isAnyPercent);
                        Singletons.gameMode.StartGame(loadInfo, () =>
                        {
                            HideLoadingIcon(ELoadingReason.LoadingGhost);
                            Singletons.menu.HideMenu(EMenu.MainMenu);
                        });
                    }
                }
                else
                {
                    // Data that fails validation shows the same failure toast as a failed
                    // download.
                    HideLoadingIcon(ELoadingReason.LoadingGhost);
                    errorToast.Show(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, ERROR_TOAST_SHOW_DURATION);
                }
                return;
            }
        }
        HideLoadingIcon(ELoadingReason.LoadingGhost);
        errorToast.Show(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, ERROR_TOAST_SHOW_DURATION);
    }

    /// <summary>
    /// Callback handed to each load-more button; passes the range straight to LoadListExpand.
    /// </summary>
    private void OnLoadMore(int from, int to, bool loadAtTail)
    {
        LoadListExpand(from, to, loadAtTail);
    }

    /// <summary>
    /// Unlinks the button from both neighbours, which exist because new slots were spawned on its
    /// far side. It then reattaches the button at the tail or head and repositions it there.
    /// </summary>
    private void MoveLoadButton(bool moveButtonAfter)
    {
        LeaderboardLoadMoreSlot load = (moveButtonAfter) ? loadAfterSlot : loadBeforeSlot;
        load.prevSlot.nextSlot = load.nextSlot;
        load.nextSlot.prevSlot = load.prevSlot;

        if (moveButtonAfter)
        {
            slotsTail.nextSlot = loadAfterSlot;
            loadAfterSlot.prevSlot = slotsTail;
            loadAfterSlot.nextSlot = null;
            loadAfterSlot.rectTransform.position = GetTailSpawnPos();
            slotsTail = loadAfterSlot;
        }
        else
        {
            slotsHead.prevSlot = loadBeforeSlot;
            loadBeforeSlot.nextSlot = slotsHead;
            loadBeforeSlot.prevSlot = null;
            loadBeforeSlot.rectTransform.position = GetHeadSpawnPos(loadBeforeSlot);
            slotsHead = loadBeforeSlot;
        }
    }

    /// <summary>
    /// Removes the load-more button at the given end and selects the slot that becomes the new end.
    /// </summary>
    private void DeletButton(bool deleteTail)
    {
        if (deleteTail)
        {
            slotsTail = loadAfterSlot.prevSlot;
            curSlot = slotsTail;
            SelectCurrentSlot();
            Destroy(loadAfterSlot.gameObject);
            loadAfterSlot = null;
        }
        else
        {
            slotsHead = loadBeforeSlot.nextSlot;
            curSlot = slotsHead;
            SelectCurrentSlot();
            loadBeforeSlot.rectTransform.GetWorldCorners(worldCorners);
            float slotHeightOffset = worldCorners[2].y - worldCorners[3].y;
            // Shifting the content up by the button's height plus spacing moves the first
            // remaining slot into the space the button occupied.
            scrollingContent.position = new Vector3(scrollingContent.position.x, scrollingContent.position.y + slotHeightOffset + slotSpacing, scrollingContent.position.z);
            RefreshContentLimits();
            Destroy(loadBeforeSlot.gameObject);
            loadBeforeSlot = null;
        }
    }

    /// <summary>
    /// Repeater callback; the sound plays only when the selection actually moved.
    /// </summary>
    private void SelectSlotDown()
    {
        if (MoveCurSlot(true))
        {
            Singletons.audio.PlaySound("UI_Navigation");
        }
    }

    private void SelectSlotUp()
    {
        if (MoveCurSlot(false))
        {
            Singletons.audio.PlaySound("UI_Navigation");
        }
    }

    /// <summary>
    /// Returns false with no list or at either end of the chain, since curSlot is unchanged then;
    /// scrolling still runs so the selection stays in view.
    /// </summary>
    private bool MoveCurSlot(bool goDown)
    {
        if (curSlot == null)
        {
            return false;
        }

        prevSlot = curSlot;
        DoBoundedMove(goDown);
        SelectCurrentSlot();
        ScrollToSlot(curSlot);

        return prevSlot != curSlot;
    }

    private void SelectCurrentSlot()
    {
        if (curSlot == null)
        {
            return;
        }

        prevSlot.SetDeselected();
        curSlot.SetSelected();
    }

    /// <summary>
    /// Stops at the chain ends, so holding a direction at the last slot does nothing.
    /// </summary>
    private void DoBoundedMove(bool goDown)
    {
        if (goDown && curSlot.nextSlot != null)
        {
            curSlot = curSlot.nextSlot;
        }
        else if (!goDown && curSlot.prevSlot != null)
        {
            curSlot = curSlot.prevSlot;
        }
    }

    public void GainFocus()
    {
        if (curSlot == null)
        {
            return;
        }
        curSlot.SetSelected();
    }

    public void LoseFocus()
    {
        if (curSlot == null)
        {
            return;
        }
        curSlot.SetDeselected();
    }

    /// <summary>
    /// Corner 2 is top-right and corner 3 bottom-right, giving the window's top and bottom y.
    /// </summary>
    private void FindContentLimits()
    {
        scrollingContent.GetWorldCorners(worldCorners);
        containerTop = worldCorners[2].y;
        containerBot = worldCorners[3].y;
    }

    /// <summary>
    /// Leaving filter selection re-highlights the slot. Confirming applies the filter and reloads
    /// both the self entry and the list; otherwise RevertChanges is called on the filter.
    /// </summary>
    private void DeselectRankFilter(bool applyChanges)
    {
        isSelectingRankFiler = false;
        rankFilter.SetDeselected();
        SelectCurrentSlot();
        if (applyChanges)
        {
            rankFilter.ApplyChanges();
            LoadSelfRank();
            LoadCategory();
        }
        else
        {
            rankFilter.RevertChanges();
        }
    }

    /// <summary>
    /// Sets y to one new-slot height plus spacing above the top of the first run slot, skipping a
    /// head button; top 200, height 80 and spacing 8 give y 288. X and z copy the run slot.
    /// </summary>
    private Vector3 GetHeadSpawnPos(LeaderboardAbstractSlot spawnedSlot)
    {
        LeaderboardRunSlot firstRunSlot = FindHeadRunSlot();
        firstRunSlot.rectTransform.GetWorldCorners(worldCorners);
        float firstRunSlotTop = worldCorners[2].y;

        spawnedSlot.rectTransform.GetWorldCorners(worldCorners);
        float slotHeightOffset = worldCorners[2].y - worldCorners[3].y;

        Vector3 spawnPos = firstRunSlot.rectTransform.position;
        spawnPos.y = firstRunSlotTop + slotHeightOffset + slotSpacing;
        return spawnPos;
    }

    /// <summary>
    /// Sets y to spacing below the bottom of the last run slot, skipping a tail button; bottom 100
    /// with spacing 8 gives y 92.
    /// </summary>
    private Vector3 GetTailSpawnPos()
    {
        LeaderboardRunSlot lastRunSlot = FindTailRunSlot();
        Vector3 spawnPos = lastRunSlot.rectTransform.position;
        lastRunSlot.rectTransform.GetWorldCorners(worldCorners);
        spawnPos.y = worldCorners[3].y - slotSpacing;
        return spawnPos;
    }

    /// <summary>
    /// If the head is a load-more button, the slot after it is used.
    /// </summary>
    private LeaderboardRunSlot FindHeadRunSlot()
    {
        LeaderboardRunSlot runSlot = slotsHead as LeaderboardRunSlot;
        if (runSlot != null)
        {
            return runSlot;
        }

        return slotsHead.nextSlot as LeaderboardRunSlot;
    }

    private LeaderboardRunSlot FindTailRunSlot()
    {
        LeaderboardRunSlot runSlot = slotsTail as LeaderboardRunSlot;
        if (runSlot != null)
        {
            return runSlot;
        }

        return slotsTail.prevSlot as LeaderboardRunSlot;
    }

    /// <summary>
    /// If the slot's top is above the window, the content scrolls down by the overshoot; if its
    /// bottom is below, it scrolls up. A top of 120 against containerTop 100 gives -20. A running
    /// tween is killed first, and each step of the 0.1 s tween refreshes the scrollbar.
    /// </summary>
    private void ScrollToSlot(LeaderboardAbstractSlot slot)
    {
        slot.rectTransform.GetWorldCorners(worldCorners);

        float targetSlotOffset = 0f;
        if (worldCorners[2].y > containerTop)
        {
            targetSlotOffset = -(worldCorners[2].y - containerTop);
        }
        else if (worldCorners[3].y < containerBot)
        {
            targetSlotOffset = -(worldCorners[3].y - containerBot);
        }

        if (targetSlotOffset != 0f)
        {
            if (scrollTween != null)
            {
                scrollTween.Kill();
            }
            scrollTween = DOTween.To(() => scrollingContent.position.y,
                            (newPos) =>
                            {
                                scrollingContent.position = new Vector3(scrollingContent.position.x, newPos, scrollingContent.position.z);
                                RefreshContentLimits();
                            },
                                        scrollingContent.position.y + targetSlotOffset, SLOT_SPACING);

        }
    }

    /// <summary>
    /// Reads both chain ends, so the chain must be non-empty.
    /// </summary>
    private void RefreshContentLimits()
    {
        slotsHead.rectTransform.GetWorldCorners(worldCorners);
        contentTop = worldCorners[2].y;
        slotsTail.rectTransform.GetWorldCorners(worldCorners);
        contentBot = worldCorners[3].y;
        RefreshScrollbar();
    }

    /// <summary>
    /// Value is how far the content bottom sits below the window bottom, as a fraction of the
    /// scrollable range; size is window height over content height. With window 100..0 and content
    /// 300..-100, value is 100 / 300 ≈ 0.33 and size is 100 / 400 = 0.25.
    /// </summary>
    private void RefreshScrollbar()
    {
        float contentHeight = contentTop - contentBot;
        float containerHeight = containerTop - containerBot;
        float valueOffset = -(contentBot - containerBot);
        float valueMaxOffset = contentHeight - containerHeight;
        float barValue = valueOffset / valueMaxOffset;
        scrollbar.value = barValue;
        scrollbar.size = (containerBot - containerTop) / (contentBot - contentTop);
    }

    /// <summary>
    /// Reads the next link before destroying each slot; load-more buttons are in the chain, so they
    /// are destroyed too.
    /// </summary>
    private void ClearList()
    {
        for (LeaderboardAbstractSlot current = slotsHead; current != null;)
        {
            LeaderboardAbstractSlot next = current.nextSlot;
            Destroy(current.gameObject);
            current = next;
        }
        slotsHead = null;
        slotsTail = null;
    }

    /// <summary>
    /// Returns false when nothing cancellable is running. Otherwise it cancels all four requests,
    /// hides every loading reason and clears the self and category flags, so input is accepted
    /// again.
    /// </summary>
    private bool CancelLeaderboardOperation()
    {
        if (!canCancelOp)
        {
            return false;
        }
        canCancelOp = false;

        ghostLoadOp.SafeCancelQueueOrOperation();
        selfLoadOp.SafeCancel();
        categoryLoadOp.SafeCancel();
        listExpandOp.SafeCancel();
        // Each call removes loadingReasons[0], so the loop runs once per reason.
        while (loadingReasons.Count > 0)
        {
            HideLoadingIcon(loadingReasons[0]);
        }
        HideError();
        isLoadingSelf = false;
        isLoadingCategory = false;
        return true;
    }

    /// <summary>
    /// Removes one reason and hides the icon only when none remain; an absent reason just rechecks
    /// the count.
    /// </summary>
    private void HideLoadingIcon(ELoadingReason reason)
    {
        int index = loadingReasons.IndexOf(reason);
        if (index > -1)
        {
            loadingReasons.RemoveAt(index);
        }
        if (loadingReasons.Count < 1)
        {
            loadingContainer.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// AddIfUnique keeps one entry per reason, so repeated shows for the same reason need a single
    /// hide.
    /// </summary>
    private void ShowLoadingIcon(ELoadingReason reason)
    {
        loadingContainer.gameObject.SetActive(true);
        loadingReasons.AddIfUnique(reason);
    }

    /// <summary>
    /// A successful but empty result shows the empty message. Otherwise no connection is reported
    /// when the result is NoConnection or the platform reports no network, including when
    /// platformManager or its platform is missing; any other failure shows service unavailable.
    /// </summary>
    private void DisplayErrorMessage(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (result == LeaderboardManager.EResult.Success || result == LeaderboardManager.EResult.NoUpdateRequired)
        {
            if (entries == null || entries.Count < 1)
            {
                ShowError(LOC_KEY_LEADERBOARD_EMPTY);
                return;
            }
        }

        bool hasInternetConnection = !(result == LeaderboardManager.EResult.NoConnection ||
            !(Singletons.platformManager != null
                && Singletons.platformManager.platform != null
                && Singletons.platformManager.platform.HasNetworkConnection()));
        if (!hasInternetConnection)
        {
            ShowError(LOC_KEY_LEADERBOARD_NO_CONNECTION);
        }
        else
        {
            ShowError(LOC_KEY_LEADERBOARD_UNAVAILABLE);
        }
    }

    private void HideError()
    {
        errorContainer.gameObject.SetActive(false);
    }

    private void ShowError(string locKey)
    {
        errorContainer.gameObject.SetActive(true);
        LocalizationUtils.LocalizeText(ref errorMessage, locKey, "Font_UI-Text");
    }

    /// <summary>
    /// Reasons that keep the loading icon up; self and category loads also track their own flags.
    /// </summary>
    private enum ELoadingReason
    {
        Category, ListExpand, LoadingGhost
    }
}
