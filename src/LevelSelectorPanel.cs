/*
 * Runs the level-select screen: the player steps through acts vertically and levels horizontally,
 * in either story or speedrun mode, then launches the chosen level. TakeFocus first finishes any
 * pending preheating and computes each act's allowed level range. It then restores a selection,
 * either from the save's last played entry on first focus or from the current state afterwards,
 * and registers inputs. Input handlers route presses to the leaderboard overlay when it is shown,
 * ignore them while the filters overlay is shown, and otherwise update curActIndex and
 * curLevelIndexPerAct. MoveToAct and SetDifficulty then update the container position, fades,
 * titles and colours.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TelmeTra;

public class LevelSelectorPanel : MainMenuPanel
{
    /// <summary>
    /// Act is an element to select in the menu and will display all levels of this act.
    /// Acts is in an array here to allow to preload its content.
    /// </summary>
    public LevelSelectorActComponent[] acts;
    /// <summary>
    /// Indexed by act index; MoveToAct moves actsContainer to the anchor's position so that the
    /// chosen act is the one in view.
    /// </summary>
    public RectTransform[] actsAnchor;
    public RectTransform actsContainer;

    public Text screenTitle;
    public Text actLongName;
    public Text upActTitle;
    public Text downActTitle;
    public Image upArrow;
    public Image downArrow;

    public LeaderboardPanel leaderboardPanel;
    public GameObject filtersInput;
    /// <summary>
    /// ShowLeaderboard deactivates these objects and HideLeaderboard reactivates them.
    /// </summary>
    public GameObject[] toHideForLeaderboard;

    public LevelSelectorFilters filters;

    /// <summary>
    /// Used both as the label under the arrow pointing to the last act and as that act's long name
    /// in speedrun mode.
    /// </summary>
    public const string LOC_KEY_FULL_SPEEDRUN = "SpeedRun_FullRun_Title";

    [Header("Difficulty")]
    public Text difficultyLabel;
    public GameObject difficultyContainer;
    public RectTransform difficultyArrow;
    public Animator difficultyAnim;
    /// <summary>
    /// Precomputed once so the Animator bool can be set by hash in SetDifficulty.
    /// </summary>
    private int HASH_IS_HARD = Animator.StringToHash("isHard");

    [Header("Act Arrows")]
    public Image actArrowTop;
    public Image actArrowBot;
    public Sprite normalArrow;
    public Sprite hardArrow;

    [Header("Color")]
    public Color normalColor;
    public Color hardColor;

    /// <summary>
    /// Indexed by act. This keeps each act's selected level, so returning to an act restores where
    /// the player left it.
    /// </summary>
    private int[] curLevelIndexPerAct;
    /// <summary>
    /// Filled in TakeFocus. Only the first and last anchors are tested, so the minimum is 0 or 1
    /// and the maximum is the last or second-to-last anchor index.
    /// </summary>
    private int[] minIndexPerAct;  
    private int[] maxIndexPerAct;
    /// <summary>
    /// OnDownInput caps this at acts.Length - 2 in story mode and at acts.Length - 1 in speedrun
    /// mode. The last act holds the full speedrun.
    /// </summary>
    private int curActIndex;
    private LevelSelectorActComponent curAct;
    private LevelSelectorActComponent previousAct;
    private bool isLeaderboardShown;
    private bool isFiltersShown;

    private Tweener moveActTween;
    private Tweener curAlphaTween;
    private Tweener prevAlphaTween;
    /// <summary>
    /// Both non-current alphas are 0, so an act that is left fades out whether it sits above or
    /// below the new one.
    /// </summary>
    const float CUR_ACT_ALPHA = 1f;
    const float BELLOW_ACT_ALPHA = 0f;
    const float ABOVE_ACT_ALPHA = 0f;

    // Are the --/StoryMode and --/SpeedRunning modes
    private bool isStory;

    private bool isAnyPercent { get { return filters.isAnyPercent; } }

    protected override void Awake()
    {
        base.Awake();
        // Makes the first TakeFocus restore the selection from the save's last played entry. Later
        // focuses use the current act and the filters.
        useLastPlayed = true;
        isLaunchingGame = false;
    }

    public override void TakeFocus(System.Action onAnimDone = null)
    {
        base.TakeFocus(onAnimDone);
        // SetMode returns early while preheating. Completing the preheat here lets the SetMode
        // call below reach every act.
        FinishPreheatActs();

        minIndexPerAct = new int[acts.Length];
        maxIndexPerAct = new int[acts.Length];
        // Example: an act with 5 anchors where level 0 is not allowed and level 4 is allowed gives
        // min 1 and max 4. If level 4 were also not allowed, max would be 3.
        for (int i = 0; i < minIndexPerAct.Length; i++)
        {
            if(CanMoveToLevel(i, 0))
            {
                minIndexPerAct[i] = 0;
            }
            else
            {
                minIndexPerAct[i] = 1;
            }

            if(CanMoveToLevel( i, acts[i].levelAnchors.Length - 1 ))
            {
                maxIndexPerAct[i] = acts[i].levelAnchors.Length - 1;
            }
            else
            {
                maxIndexPerAct[i] = acts[i].levelAnchors.Length - 2;
            }
        }

        ELevel curLevel;
        EDifficulty difficulty;
        int bonusTracks;
        float time;
        // Always read, but on later focuses curLevel is replaced by the current act's level when
        // there is one, and difficulty comes from the filters.
        Singletons.saveGame.currentProgressionSlot.GetLastPlayed(out curLevel, out difficulty, out bonusTracks, out time);
        bool isAnyPercent;
        if (useLastPlayed)
        {
            useLastPlayed = false;
            // On first focus the any-percent choice comes from the game mode's current 100%
            // attempt flag, not from the save.
            isAnyPercent = !Singletons.gameMode.isAttempting100Pct;
        }
        else
        {
            if(curAct != null && curAct.curLevelAsset != null)
            {
                curLevel = curAct.curLevelAsset.level;
            }

            difficulty = filters.difficulty;
            isAnyPercent = filters.isAnyPercent;
        }
        // Maps the level to one that is allowed in the current mode and unlocked, so the act index
        // derived below points at a reachable level.
        curLevel = GetValidLevel(curLevel);
        LevelConfigData levelData = ELevelsMap.GetData(curLevel);
        // A full speedrun entry has no regular act. It maps to index 4 in speedrun mode and to 3
        // in story mode.
        if(levelData.IsFullSpeedRun() && !isStory)
        {
            curActIndex = 4; // Otherwise it will land on the last act of story mode
        }
        else if(levelData.IsFullSpeedRun() && isStory)
        {
            curActIndex = 3;
        }
        else
        {
            // Act() is 1-based, so act 2 maps to index 1. An act-0 level gives -1, which is
            // clamped below.
            curActIndex = levelData.Act() - 1;
        }
        // the -- act does not exist
        if(curActIndex < 0)
        {
            curActIndex = 0;
        }
        curAct = acts[curActIndex];

        curLevelIndexPerAct = new int[acts.Length];
        // Only the current act takes its index from the level data. Every other act starts at 0
        // from the new array and is then clamped, so an act whose first anchor is not allowed
        // starts at 1.
        for (int i = 0; i < curLevelIndexPerAct.Length; i++)
        {
            if (curActIndex == i)
            {
                curLevelIndexPerAct[i] = levelData.LevelIndexInAct();
            }

            if (curLevelIndexPerAct[i] < minIndexPerAct[i])
            {
                curLevelIndexPerAct[i] = minIndexPerAct[i];
            }
            else if (curLevelIndexPerAct[i] > maxIndexPerAct[i])
            {
                curLevelIndexPerAct[i] = maxIndexPerAct[i];
            }
        }

        // Acts must be initialised before SetMode. SetMode may apply an opening mode, which
        // overrides the act and level chosen above.
        InitActs();
        SetMode(isStory, openingMode);

        SetActsAlpha();

        // Without an opening mode the selection is restored here. With one, SetMode has already
        // placed the acts and chosen the level.
        if (openingMode ==null)
        {
            for (int i = 0; i < acts.Length; i++)
            {
                if (i == curActIndex)
                {
                    acts[i].MoveToLevel(curLevel, true);
                }
                else
                {
                    acts[i].MoveToLevel(GetValidLevel( acts[i].firstLevel ), false);
                }
            }

            filters.SetValues(difficulty, isAnyPercent);

            SetDifficulty(difficulty, isAnyPercent);

            MoveToAct(curActIndex, true);
            // MoveToAct only sets the alphas of the current and previous acts. This loop makes
            // every other act transparent as well.
            for (int i = 0; i < acts.Length; ++i)
            {
                acts[i].alpha = i == curActIndex ? CUR_ACT_ALPHA : BELLOW_ACT_ALPHA;
            }
        }
        // Cleared so the next focus goes back to the normal restore path.
        openingMode = null;

        I2.Loc.ResourceManager.pInstance.canClean = true;

        // In speedrun mode, if the stored speedrun version differs from the application's, the
        // new-season menu is shown first. Cancelling is blocked and input registration waits until
        // that menu closes.
        if(!isStory && Singletons.saveGame.settings.GetLastSpeedrunPlayed() != ApplicationData.GetInstance().speedRunVersion)
        {
            NewSeasonMenu menu = (NewSeasonMenu)Singletons.menu.ShowMenu(EMenu.NewSeasonMenu);
            this.menu.active.isAllowedToCancel = false;
            menu.onClose += OnNewSeasonMenuClosed;
        }
        else
        {
            RegisterInputs();
        }
    }

    void OnNewSeasonMenuClosed(NewSeasonMenu seasonMenu)
    {
        // The handler detaches itself, so it runs once per subscription made in TakeFocus.
        seasonMenu.onClose -= OnNewSeasonMenuClosed;
        menu.active.isAllowedToCancel = true;
        RegisterInputs();
    }

    void RegisterInputs()
    {
        InputController.RegisterToSingleButtonEvent("MenuUp", OnUpInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuDown", OnDownInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuLeft", OnLeftInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuRight", OnRightInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuNextTab", OnNextTabInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPreviousTab", OnPrevTabInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuOk", OnOkInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuExtraOption", OnExtraOptionInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuExtraAction", OnExtraActionInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, GetInputPriority() - 1, ownerLocalPlayerId);
    }

    public override void YieldFocus(System.Action onAnimDone = null, bool showPreview = true)
    {
        base.YieldFocus(onAnimDone, showPreview);
        // Input is registered again on the next TakeFocus.
        UnregisterInputs();
    }

    protected override void OnDestroy()
    {
        // Running tweens are killed so their setter delegates stop writing to the container and
        // acts once the panel is destroyed.
        if (moveActTween != null)
        {
            moveActTween.Kill();
            moveActTween = null;       
        }

        if (curAlphaTween != null)
        {
            curAlphaTween.Kill();
            curAlphaTween = null;
        }
        if (prevAlphaTween != null)
        {
            prevAlphaTween.Kill();
            prevAlphaTween = null;
        }

        UnregisterInputs();
        base.OnDestroy();
    }

    #region Preheat
    bool isLaunchingGame;
    bool isPreheating;
    float lastHeatingTime;
    const float PREHEAT_INTERVAL = 0.25f;
    int nextPreheatingActIndex;
    bool useLastPlayed;
    /// <summary>
    /// Starts at act 0. UpdatePreheat must then be called repeatedly to progress, and TakeFocus
    /// completes whatever is left.
    /// </summary>
    public void StartPreheat()
    {
        isPreheating = true;
        nextPreheatingActIndex = 0;
        StartNextActPreheat();
    }
    LevelSelectorActComponent curPreheatingAct;
    bool StartNextActPreheat()
    {
        // Returns false once every act has been started, which also ends preheating.
        if (nextPreheatingActIndex >= acts.Length)
        {
            isPreheating = false;
            return false;
        }

        curPreheatingAct = acts[nextPreheatingActIndex];
        curPreheatingAct.InitPreheating();
        nextPreheatingActIndex++;
        return true;
    }
    public void UpdatePreheat()
    {
        if (!isPreheating)
        {
            return;
        }
        // Throttles work to one level per interval. Example: if the last step ran at 10.0 s, calls
        // before 10.25 s do nothing.
        if (UnityEngine.Time.time < lastHeatingTime + PREHEAT_INTERVAL)
        {
            return;
        }

        lastHeatingTime = UnityEngine.Time.time;
        // A false result means the current act has no levels left to preheat, so the next act is
        // started.
        bool done = !curPreheatingAct.PreheatNextLevel();
        if (done)
        {
            StartNextActPreheat();
        }
    }
    /// <summary>
    /// Finishes the current act, then initialises and fully preheats each act not yet started, in
    /// index order.
    /// </summary>
    void FinishPreheatActs()
    {
        if (isPreheating)
        {
            curPreheatingAct.PreheatAllRemainingLevels();
            for (int i = nextPreheatingActIndex; i < acts.Length; i++)
            {
                curPreheatingAct = acts[i];
                curPreheatingAct.InitPreheating();
                curPreheatingAct.PreheatAllRemainingLevels();
            }
            isPreheating = false;
        }
    }
    #endregion


    void InitActs()
    {
        ELevel curLevel;
        EDifficulty difficulty;
        int bonusTracks;
        float time;
        Singletons.saveGame.currentProgressionSlot.GetLastPlayed(out curLevel, out difficulty, out bonusTracks, out time);

        for (int i = 0; i < acts.Length; i++)
        {
            // Every act receives the mode and the filters' current difficulty and percentage
            // choice.
            acts[i].Init(isStory, filters.difficulty, filters.isAnyPercent);
        }
    }

    void SetActsAlpha()
    {
        for (int i = 0; i < acts.Length; i++)
        {
            if (i != curActIndex)
            {
                // Acts other than the current one lose their level selection and become
                // transparent.
                acts[i].UnselectCurLevel();
            }
            acts[i].alpha = i == curActIndex ? CUR_ACT_ALPHA : BELLOW_ACT_ALPHA;
        }
    }

    /// <summary>
    /// Called from both YieldFocus and OnDestroy.
    /// </summary>
    void UnregisterInputs()
    {
        InputController.UnregisterFromSingleButtonEvent("MenuUp", OnUpInput);
        InputController.UnregisterFromSingleButtonEvent("MenuDown", OnDownInput);
        InputController.UnregisterFromSingleButtonEvent("MenuLeft", OnLeftInput);
        InputController.UnregisterFromSingleButtonEvent("MenuRight", OnRightInput);
        InputController.UnregisterFromSingleButtonEvent("MenuNextTab", OnNextTabInput);
        InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab", OnPrevTabInput);
        InputController.UnregisterFromSingleButtonEvent("MenuOk", OnOkInput);
        InputController.UnregisterFromSingleButtonEvent("MenuExtraOption", OnExtraOptionInput);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);
        InputController.UnregisterFromSingleButtonEvent("MenuExtraAction", OnExtraActionInput);
    }

    #region Inputs
    /// <summary>
    /// Shared by the container move and both alpha fades in MoveToAct.
    /// </summary>
    const float ACT_TWEEN_DURATION = 0.2f;


    void OnUpInput( SingleButtonInputEvent e)
    {
        // While the leaderboard is shown the event is forwarded without the press check; otherwise
        // only presses are handled.
        if (isLeaderboardShown)
        {
            leaderboardPanel.UpInput(e);
        }
        else if (CanProcessInput( e))
        {
            if (isFiltersShown)
            {
                return;
            }
            curActIndex--;
            if (curActIndex < 0)
            {
                // Clamped at the top without a sound. MoveToAct still runs and snaps back to the
                // same act.
                curActIndex = 0;
            }
            else
            {
                Singletons.audio.PlaySound("UI_Navigation");
            }
            MoveToAct(curActIndex);
        }
    }

    void OnDownInput( SingleButtonInputEvent e)
    {
        if (isLeaderboardShown)
        {
            leaderboardPanel.DownInput(e);
        }
        else if (CanProcessInput( e))
        {
            if (isFiltersShown)
            {
                return;
            }
            curActIndex++;
            // Example with 6 acts: story mode stops at index 4 and speedrun mode at index 5. The
            // navigation sound plays only when the index actually moved.
            if (curActIndex > acts.Length-2)
            {
                if (isStory)
                {
                    curActIndex = acts.Length - 2; // SpeedrunAct is hidden on StoryMode
                }
                else
                {
                    if(curActIndex > acts.Length - 1)
                    {
                        curActIndex = acts.Length - 1;
                    }
                    else
                    {
                        Singletons.audio.PlaySound("UI_Navigation");
                    }
                }
            }
            else
            {
                Singletons.audio.PlaySound("UI_Navigation");
            }
            MoveToAct(curActIndex);
        }
    }

    void OnLeftInput( SingleButtonInputEvent e)
    {
        if (CanProcessInput( e))
        {
            if (isLeaderboardShown)
            {
                leaderboardPanel.LeftInput(e);
            }
            else
            {
                if (isFiltersShown)
                {
                    return;
                }
                // The index is stepped first and then clamped by BoundLevelIndex. The sound is
                // skipped when the index was already at the act's limit.
                curLevelIndexPerAct[curActIndex]--;
                if (!BoundLevelIndex())
                {
                    Singletons.audio.PlaySound("UI_Navigation");
                }
                curAct.MoveToLevel(curLevelIndexPerAct[curActIndex]);
            }
        }
    }

    void OnRightInput( SingleButtonInputEvent e)
    {
        if (CanProcessInput( e))
        {
            if (isLeaderboardShown)
            {
                leaderboardPanel.RightInput(e);
            }
            else
            {
                if (isFiltersShown)
                {
                    return;
                }
                curLevelIndexPerAct[curActIndex]++;
                if (!BoundLevelIndex())
                {
                    Singletons.audio.PlaySound("UI_Navigation");
                }
                curAct.MoveToLevel(curLevelIndexPerAct[curActIndex]);
            }
        }
    }

    void OnNextTabInput( SingleButtonInputEvent e)
    {
        if (!CanProcessInput( e))
        {
            return;
        }
        if (isLeaderboardShown)
        {
            leaderboardPanel.NextTabInput();
        }
        else
        {
            // Tabs change difficulty only in story mode; speedrun mode changes it through the
            // filters overlay. Next always selects Hard and previous Normal, with no wrap-around.
            if (isStory && filters.difficulty != EDifficulty.Hard)
            {
                Singletons.audio.PlaySound("UI_Navigation");
                filters.SetValues(EDifficulty.Hard, isAnyPercent);
                SetDifficulty(EDifficulty.Hard, isAnyPercent);
            }
        }
    }
    void OnPrevTabInput( SingleButtonInputEvent e)
    {
        if (!CanProcessInput( e))
        {
            return;
        }
        if (isLeaderboardShown)
        {
            leaderboardPanel.PrevTabInput();
        }
        else
        {
            if (isStory && filters.difficulty != EDifficulty.Normal)
            {
                Singletons.audio.PlaySound("UI_Navigation");
                filters.SetValues(EDifficulty.Normal, isAnyPercent);
                SetDifficulty(EDifficulty.Normal, isAnyPercent);
            }
        }
    }

    void OnOkInput( SingleButtonInputEvent e)
    {
        // OK checks the press directly rather than through CanProcessInput. It consumes the event
        // only in the filters and launch cases.
        if (!e.IsButtonDown())
        {
            return;
        }

        if (isFiltersShown)
        {
            Singletons.audio.PlaySound("UI_Confirm");
            e.Consume();
            // Closing the filters with OK applies their difficulty and percentage to the whole
            // screen.
            SetDifficulty(filters.difficulty, filters.isAnyPercent);
            isFiltersShown = false;
            filters.Hide();

        }
        else if (isLeaderboardShown)
        {
            leaderboardPanel.OkInput();
        }
        else
        {
            e.FullyConsumeAndSkipNextUpdate();
            LaunchLevel();
        }
    }

    void OnExtraOptionInput( SingleButtonInputEvent e)
    {
        if (CanProcessInput( e))
        {
            // Not ready yet
            if (!curAct.curLevelAsset.CanLaunchLevel())
            {
                return;
            }

            // No leaderboard on story mode
            if (isStory)
            {
                return;
            }

            Singletons.audio.PlaySound("UI_ExtraOption");
            ShowLeaderboard();
        }
    }

    void OnExtraActionInput( SingleButtonInputEvent e)
    {
        if (CanProcessInput( e))
        {
            // The filters overlay opens only in speedrun mode and only when it is not already
            // open.
            if (isFiltersShown)
            {
                return;
            }

            if (isStory)
            {
                return;
            }

            Singletons.audio.PlaySound("UI_ExtraOption");
            isFiltersShown = true;
            filters.Show();
        }
    }

    void OnCancelInput( SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown())
        {
            return;
        }

        if (isFiltersShown)
        {
            Singletons.audio.PlaySound("UI_Back");
            isFiltersShown = false;
            // Unlike OK, cancelling the filters does not call SetDifficulty here.
            filters.OnCancelInput();
            e.Consume();
        }
        else if(isLeaderboardShown)
        {
            // A true result means the leaderboard handled the cancel internally. Otherwise the
            // leaderboard closes, unless it is still loading; in that case the event is consumed
            // but nothing happens.
            if (leaderboardPanel.OnCancelInput())
            {
                Singletons.audio.PlaySound("UI_Back");
                e.Consume();
            }
            else
            {
                e.FullyConsumeAndSkipNextUpdate();
                if (leaderboardPanel.isLoading)
                {
                    return;
                }
                Singletons.audio.PlaySound("UI_Back");
                HideLeaderboard();
            }
        }
    }
    #endregion

    /// <summary>
    /// Consumes and accepts only presses. Other button states return false and leave the event
    /// unconsumed.
    /// </summary>
    bool CanProcessInput(SingleButtonInputEvent e)
    {        
        if (e.IsButtonDown())
        {
            e.Consume();
            return true;
        }
        return false;
    }

    void LaunchLevel()
    {
        // In the shown code this flag is cleared only in Awake, so after one launch later OK
        // presses do nothing on this instance.
        if (isLaunchingGame)
        {
            return;
        }
        // Not ready yet
        if (!curAct.curLevelAsset.CanLaunchLevel())
        {
            return;
        }

        isLaunchingGame = true;

        // Story levels launch straight through the menu. Speedrun launches wait for the save to
        // load so that ghost rivals can be chosen first.
        if (isStory)
        {
            menu.PlayStoryLevel(curAct.curLevelAsset.level, filters.difficulty);
        }
        else
        {
            Singletons.saveGame.WaitUntilLoaded(delegate
            {
                bool isSpeedRun = ELevelsMap.IsFullSpeedRun(curAct.curLevelAsset.level);
                bool isAnyPercent = filters.isAnyPercent;
                // Example: with same-percentage-only on, 100%-on-any% on and a 100% run, this is
                // false, so no fallback to the other percentage's ghosts.
                bool allowRivalSwitchingIfNoGhost = !SpeedRunConfig.GetData().showGhostsForTheSamePercentageOnly || (SpeedRunConfig.GetData().show100PctGhostsOnAnyPctIfNoGhost && isAnyPercent);
                if (isSpeedRun)
                {
                    // The same-percentage ghosts are tried first. When they have no valid data and
                    // switching is allowed, the other percentage is tried, and the rival is null
                    // if that also has none. When switching is not allowed, the first collection
                    // is passed as it is.
                    GhostCollection ghosts = Singletons.saveGame.stats.GetFullSpeedRunGhosts(filters.difficulty, isAnyPercent);
                    if (!ghosts.HasValidData() && allowRivalSwitchingIfNoGhost)
                    {
                        ghosts = Singletons.saveGame.stats.GetFullSpeedRunGhosts(filters.difficulty, !isAnyPercent);
                        if (ghosts.HasValidData())
                        {
                            GhostReplaysManager.SetRivalsForFullSpeedRun(ghosts);
                        }
                        else
                        {
                            GhostReplaysManager.SetRivalsForFullSpeedRun(null);
                        }
                    }
                    else
                    {
                        GhostReplaysManager.SetRivalsForFullSpeedRun(ghosts);
                    }
                }
                else
                {
                    // Same rival choice for a single level: same percentage first, the other
                    // percentage as a fallback when allowed, null when neither has ghost data.
                    GhostDataForLevel ghost = Singletons.saveGame.GetGhostForLevel(curAct.curLevelAsset.level, filters.difficulty, isAnyPercent);
                    if (ghost.HasGhostData() || !allowRivalSwitchingIfNoGhost)
                    {
                        GhostReplaysManager.SetRival(ghost);
                    }
                    else
                    {
                        ghost = Singletons.saveGame.GetGhostForLevel(curAct.curLevelAsset.level, filters.difficulty, !isAnyPercent);
                        if (ghost.HasGhostData())
                        {
                            GhostReplaysManager.SetRival(ghost);
                        }
                        else
                        {
                            GhostReplaysManager.SetRival(null);
                        }
                    }
                }

                LoadLevelInfo levelInfo;
                if(isSpeedRun)
                {
                    // A full speedrun starts at the first speedrun level after the prologue. If
                    // there is none, a default LoadLevelInfo is used.
                    LevelConfigData firstSpeedRunLevelData = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue);
                    levelInfo = firstSpeedRunLevelData != null ? new LoadLevelInfo(firstSpeedRunLevelData.Level()) : new LoadLevelInfo();
                }
                else
                {
                    levelInfo = new LoadLevelInfo(curAct.curLevelAsset.level);
                }

                Singletons.gameMode.SetGameMode(filters.difficulty, true, !isSpeedRun, !isAnyPercent);

                // The main menu is hidden through StartGame's callback.
                Singletons.gameMode.StartGame(levelInfo, () => Singletons.menu.HideMenu(Singletons.menu.currentMainMenu));
            });
        }
    }

    MainMenu.MainMenuOpenMode openingMode;
    /// <summary>
    /// While preheating, this only stores the mode and toggles the widgets. Per-act modes and the
    /// opening mode are applied on the later call from TakeFocus, after the preheat is finished.
    /// </summary>
    public void SetMode(bool isStoryParam, MainMenu.MainMenuOpenMode openingMode = null)
    {
        isStory = isStoryParam;
        filtersInput.SetActive(!isStory);
        difficultyContainer.SetActive(isStory);
        this.openingMode = openingMode;

        if (isPreheating)
        {
            return;
        }

        for (int i = 0; i < acts.Length; i++)
        {
            acts[i].SetMode(isStory);
        }
        
        if (openingMode != null)
        {
            SetDifficulty(openingMode.difficulty, openingMode.isAnyPercent);
            LevelConfigData data = ELevelsMap.GetData(openingMode.level);
            // A full speedrun counts as act 5, giving index 4. Otherwise Act() is 1-based, so act
            // 3 gives index 2, and act 0 is clamped to index 0.
            int act = data.IsFullSpeedRun() ? 5 : data.Act();
            curActIndex = Mathf.Max(act - 1, 0);
            MoveToAct(curActIndex, true);
            // Only the current act's index is replaced, and it is not clamped to that act's min
            // and max here.
            for (int i = 0; i < curLevelIndexPerAct.Length; i++)
            {
                if (curActIndex == i)
                {
                    curLevelIndexPerAct[i] = data.LevelIndexInAct();
                }
            }

            for (int i = 0; i < acts.Length; i++)
            {
                if (i == curActIndex)
                {
                    acts[i].MoveToLevel(curLevelIndexPerAct[curActIndex], true);
                }
                else
                {
                    // Every other act is reset to its lowest allowed level.
                    acts[i].MoveToLevel(minIndexPerAct[i], true);
                }
            }

            filters.SetValues(openingMode.difficulty, openingMode.isAnyPercent);

            // An opening mode can go straight to the leaderboard. Otherwise only the titles and
            // arrows are refreshed.
            if (openingMode.mode == MainMenu.EMainMenuOpenMode.Leaderboard)
            {
                ShowLeaderboard();
            }
            else
            {
                UpdateActDisplay();
            }
        }
    }

    void SetDifficulty(EDifficulty difficulty, bool isAnyPercent)
    {
        // While the leaderboard is up, only the leaderboard is refreshed. HideLeaderboard calls
        // this again afterwards so the acts, colours and title catch up.
        if (isLeaderboardShown)
        {
            leaderboardPanel.RefreshDifficulty(difficulty, isAnyPercent);
            return;
        }
        if (isStory)
        {
            difficultyAnim.SetBool(HASH_IS_HARD, difficulty == EDifficulty.Hard);
            // Flips the arrow horizontally: x scale 1 for Hard and -1 for Normal.
            difficultyArrow.localScale = new Vector3(difficulty == EDifficulty.Hard ? 1f : -1f, difficultyArrow.localScale.y, difficultyArrow.localScale.z);
        }

        for (int i = 0; i < acts.Length; i++)
        {
            acts[i].SetDifficulty(difficulty, isAnyPercent);
        }

        MainMenu mainMenu = (MainMenu)Singletons.menu.FindShownMenu(EMenu.MainMenu);
        mainMenu.SetDifficulty(difficulty);

        Sprite spriteArrow = difficulty == EDifficulty.Hard ? hardArrow : normalArrow;
        actArrowTop.sprite = spriteArrow;
        actArrowBot.sprite = spriteArrow;

        // These colours come from difficultyColor, which reads filters.difficulty rather than the
        // argument, so they follow whatever the filters hold at call time.
        screenTitle.color = difficultyColor;
        actLongName.color = difficultyColor;
        difficultyLabel.color = difficultyColor;

        // Each title keeps its current alpha, because UpdateActDisplay uses alpha to hide the
        // titles at either end.
        upActTitle.color = difficultyColor.ToAlpha( upActTitle.color.a);
        downActTitle.color = difficultyColor.ToAlpha( downActTitle.color.a);

        RefreshActLongName();
    }

    Color difficultyColor
    {
        get
        {
            return filters.difficulty == EDifficulty.Hard ? hardColor : normalColor;
        }
    }

    void MoveToAct(int actIndex, bool skipTween = false)
    {
        // Negative indexes are ignored. Running tweens are killed so the new ones start from the
        // current position and alphas.
        if (actIndex < 0)
        {
            return;
        }

        if (moveActTween != null)
        {
            moveActTween.Kill();
        }

        if (curAlphaTween != null)
        {
            curAlphaTween.Kill();
        }

        if (prevAlphaTween != null)
        {
            prevAlphaTween.Kill();
        }

        // When the target is the current act, previousAct equals curAct. The act is reselected and
        // re-placed, and the fade-out block is skipped.
        previousAct = curAct;

        curAct = acts[actIndex];
        previousAct.UnselectCurLevel();
        curAct.SelectCurLevel();

        UpdateActDisplay();

        if (!skipTween)
        {
            // DOTween drives the container position toward the act's anchor through the getter and
            // setter delegates over ACT_TWEEN_DURATION.
            moveActTween = DOTween.To(delegate { return actsContainer.position; }, delegate (Vector3 newPos) { actsContainer.position = newPos; }, actsAnchor[actIndex].position, ACT_TWEEN_DURATION);
        }
        else
        {
            actsContainer.position = actsAnchor[actIndex].position;
        }

        if (!skipTween)
        {
            curAlphaTween = DOTween.To(delegate { return curAct.alpha; }, delegate (float alpha) { curAct.alpha = alpha; }, CUR_ACT_ALPHA, ACT_TWEEN_DURATION);
        }
        else
        {
            curAct.alpha = CUR_ACT_ALPHA;
        }
        if (curAct != previousAct)
        {
            // Compares world y positions to choose between the above and below alpha. Both are 0,
            // so the previous act fades out either way.
            float targetAlpha = curAct.transform.position.y > previousAct.transform.position.y ? ABOVE_ACT_ALPHA : BELLOW_ACT_ALPHA;
            if (!skipTween)
            {
                prevAlphaTween = DOTween.To(delegate { return previousAct.alpha; }, delegate (float alpha) { previousAct.alpha = alpha; }, targetAlpha, ACT_TWEEN_DURATION);
            }
            else
            {
                previousAct.alpha = targetAlpha;
            }
        }
    }

    void UpdateActDisplay()
    {
        // The up arrow and title are hidden on the first act.
        upActTitle.color = upActTitle.color.ToAlpha( curActIndex == 0 ? 0 : 1);
        upArrow.color = upArrow.color.ToAlpha( curActIndex == 0 ? 0 : 1);
        // Example with 6 acts: the down arrow and title are hidden at index 4 in story mode and at
        // index 5 in speedrun mode.
        int lastActIndex = acts.Length;
        if (isStory)
        {
            lastActIndex--; // No SpeedRun act in story mode
        }
        downArrow.color = downArrow.color.ToAlpha( curActIndex == lastActIndex - 1 ? 0 : 1);
        downActTitle.color = downActTitle.color.ToAlpha( curActIndex == lastActIndex - 1 ? 0 : 1);
        if (curActIndex > 0)
        {
            LocalizationUtils.LocalizeFont(ref upActTitle, LightFallLocalization.LocalizeActShortName(acts[curActIndex - 1].firstLevel), "Font_UI-Text-Light");
        }
        // Below the second-to-last index the down label names the next act. At that index in
        // speedrun mode it shows the full speedrun title instead.
        if (curActIndex < acts.Length - 2)
        {
            LocalizationUtils.LocalizeFont(ref downActTitle, LightFallLocalization.LocalizeActShortName(acts[curActIndex + 1].firstLevel), "Font_UI-Text-Light");
        }
        else if (!isStory && curActIndex == acts.Length - 2)
        {
            LocalizationUtils.LocalizeText(ref downActTitle, LOC_KEY_FULL_SPEEDRUN, "Font_UI-Text-Light");
        }
        RefreshActLongName();
    }

    /// <summary>
    /// Regular acts use their localized long name, and the last act in speedrun mode uses the full
    /// speedrun title. In speedrun mode the text also gets the difficulty and the percentage choice
    /// appended, each after " - ".
    /// </summary>
    void RefreshActLongName()
    {
        string txt = null;
        if (curActIndex < acts.Length - 1)
        {
            txt = LightFallLocalization.LocalizeActLongName(curAct.firstLevel);
        }
        else if (!isStory && curActIndex == acts.Length - 1)
        {
            txt = LocalizationUtils.LocalizeString(LOC_KEY_FULL_SPEEDRUN);
        }

        if (!isStory)
        {
            txt += " - " + LightFallLocalization.LocalizeDifficulty(filters.difficulty) + " - " + LightFallLocalization.LocalizeAnyPercent(filters.isAnyPercent);
        }
        LocalizationUtils.LocalizeFont(ref actLongName, txt, "Font_UI-Text-Light");
    }

    /// <summary>
    /// Clamps the current act's level index to its min and max. It returns true when clamping
    /// happened, which is what silences the navigation sound at the ends.
    /// </summary>
    bool BoundLevelIndex()
    {
        if (curLevelIndexPerAct[curActIndex] > maxIndexPerAct[curActIndex])
        {
            curLevelIndexPerAct[curActIndex] = maxIndexPerAct[curActIndex];
            return true;
        }
        else if (curLevelIndexPerAct[curActIndex] < minIndexPerAct[curActIndex])
        {
            curLevelIndexPerAct[curActIndex] = minIndexPerAct[curActIndex];
            return true;
        }
        return false;
    }

    ELevel GetValidLevel(ELevel level)
    {
        // Story mode only checks unlocking. Speedrun mode also moves off a level that is not
        // allowed there.
        if (isStory)
        {
            return GetUnlockedLevel( level);
        }

        LevelConfigData data = ELevelsMap.GetData(level);
        if(data.IsFullSpeedRun())
        {
            return GetUnlockedLevel( isStory ? ELevel.A0PrologueToSomewhere : level);
        }
        // The act index is clamped to 0..4 before checking the level. If the level is not allowed,
        // a single step is taken: forward when it is the act's first level, backward otherwise.
        int act = Mathf.Clamp(data.Act() - 1, 0, 4);
        if (CanMoveToLevel(act, data.LevelIndexInAct() ))
        {
            return GetUnlockedLevel( level);
        }
        else
        {
            if(data.LevelIndexInAct() == 0)
            {
                return GetUnlockedLevel(ELevelsMap.GetNextLevel(level, false).Level());
            }
            else
            {
                return GetUnlockedLevel(ELevelsMap.GetPreviousLevel(level, false).Level());
            }
        }
    }

    /// <summary>
    /// Checks against the progression slot's progress rather than the last played entry. A locked
    /// level falls back to its previous level when that one is unlocked; otherwise the original
    /// level is returned unchanged.
    /// </summary>
    ELevel GetUnlockedLevel(ELevel eLevel)
    {
        ELevel curLevel;
        EDifficulty difficulty;
        int bonusTracks;
        float time;
        Singletons.saveGame.currentProgressionSlot.GetProgression(out curLevel, out difficulty, out bonusTracks, out time);
        if (LevelSelectorActComponent.IsUnlocked(eLevel, curLevel, isStory))
        {
            return eLevel;
        }

        LevelConfigData prevLevelInProgression = ELevelsMap.GetPreviousLevel(eLevel, false);
        if (prevLevelInProgression == null) {
            return eLevel;
        }

        ELevel prevLevel = ELevelsMap.GetPreviousLevel(eLevel, false).Level();
        if (LevelSelectorActComponent.IsUnlocked(prevLevel, curLevel, isStory))
        {
            return prevLevel;
        }

        return eLevel;
    }

    /// <summary>
    /// A level the act cannot resolve is never allowed. Story mode allows anything that is not
    /// speedrun-exclusive. Speedrun mode allows full speedrun entries that can be speedrun, or
    /// levels playable as standalone speedruns.
    /// </summary>
    bool CanMoveToLevel(int actIndex, int levelIndex)
    {
        LevelConfigData data = ELevelsMap.GetData(acts[actIndex].GetLevelAtIndex(levelIndex));
        if(data == null)
        {
            return false;
        }
        if (isStory)
        {
            return !data.IsSpeedRunExclusive();
        }
        return (data.IsFullSpeedRun() && data.CanSpeedRun()) || data.CanSpeedRunAsStandalone();
    }

    /// <summary>
    /// Does nothing if the leaderboard is already shown. Otherwise it opens for the current act's
    /// level with the current filters.
    /// </summary>
    public void ShowLeaderboard()
    {
        if (isLeaderboardShown)
        {
            return;
        }
        for (int i = 0; i < toHideForLeaderboard.Length; i++)
        {
            toHideForLeaderboard[i].SetActive(false);
        }
        leaderboardPanel.Show(curAct.curLevelAsset.level, filters);
        isLeaderboardShown = true;
    }

    public void HideLeaderboard()
    {
        if (!isLeaderboardShown)
        {
            return;
        }
        leaderboardPanel.Hide();
        for (int i = 0; i < toHideForLeaderboard.Length; i++)
        {
            toHideForLeaderboard[i].SetActive(true);
        }
        // The flag is cleared before SetDifficulty. Otherwise SetDifficulty would only forward to
        // the hidden leaderboard. The act tween, level selection and difficulty are then
        // reapplied.
        isLeaderboardShown = false;
        MoveToAct(curActIndex, false);
        curAct.MoveToLevel(curLevelIndexPerAct[curActIndex]);
        SetDifficulty(filters.difficulty, filters.isAnyPercent);
    }
}
