/*
 * Shows the score screen after a speedrun level or full run. It compares the player's last ghost
 * with the rival winner ghost, fills two SpeedrunResult rows and reports the ghost save or upload
 * outcome in an info line. Init supplies the InitInfo that Start reads; without it the level name
 * stays empty and no results are filled. Start begins a one-second timer and shows a loading
 * message, and feedback built in InitResultAssets is queued until that timer fires. OK leads to
 * the speedrun selector, Cancel to the plain main menu, and the extra option replays against the
 * same rival. isExiting blocks input once any exit begins.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;

public class SpeedrunScoreScreen : AbstractMenu
{
    private const string                    SEPARATOR                       = " - ";

    private const string                    LOC_KEY_NO_SAVE                 = "SpeedRun_NoGhostSave";
    private const string                    LOC_KEY_NO_UPLOAD_FILE_SIZE     = "SpeedRun_NoGhostUpload";
    private const string                    LOC_KEY_NO_UPLOAD_BAD_TIME      = "SpeedrunScoreScreen_NoGhostTooSlow";
    private const string                    LOC_KEY_NO_UPLOAD_NOT_BEST      = "SpeedrunScoreScreen_NoGhostBetterAvailable";
    private const string                    LOC_KEY_UPLOAD_FAILED           = "SpeedRun_ScoreUploadFailed";
    private const string                    LOC_KEY_UPLOAD_SUCCESS          = "SpeedrunScoreScreen_GhostUploaded";
    /// <summary>
    /// Placeholder replaced with a formatted time in the upload messages.
    /// </summary>
    private const string                    LOC_TAG_TIME                    = "{time}";

    private const string                    LOC_KEY_SEASON                  = "Leaderboard_SeasonNumber";
    private const string                    LOC_KEY_SEASON_CAPS             = "Leaderboard_SeasonNumberTitle";
    /// <summary>
    /// Placeholder replaced with the season number.
    /// </summary>
    private const string                    LOC_TAG_SEASON                  = "{nb}";

    public Text                             title;
    public Text                             levelName;
    public Text                             infoText;
    public Text                             season;
    public RectTransform                    loadIcon;

    public SpeedrunResult                   myResult;
    public SpeedrunResult                   opponentResult;

    public Image                            background;
    public Sprite                           normalBackground;
    public Sprite                           hardBackground;

    public Color                            positiveColor;
    public Color                            negativeColor;

    /// <summary>
    /// Set by Init only when the argument is an InitInfo, otherwise it stays null. Every method
    /// that reads it checks for null first.
    /// </summary>
    private SpeedrunScoreScreen.InitInfo    info;
    /// <summary>
    /// Set once an exit begins; every input handler returns early afterwards, so a second press
    /// cannot start another transition.
    /// </summary>
    private bool                            isExiting;
    /// <summary>
    /// Feedback gate: false until feedbackTimer fires. Callbacks given to DoAsFeedback gather in
    /// onFeedbackReady until then.
    /// </summary>
    private bool                            canDisplayFeedback;
    private Action                          onFeedbackReady;
    private TimerWrapper                    feedbackTimer;
    private TimerWrapper                    loadScreenTimer;
    /// <summary>
    /// Pending wait for the upload result. It is cancelled before being replaced and on destroy.
    /// </summary>
    private UnhandledOperation              uploadWaitOp;
    /// <summary>
    /// Argument for ShowMainMenu. It is prepared in GoToMainMenu and read when loadScreenTimer
    /// fires.
    /// </summary>
    private MainMenu.MainMenuOpenMode       mainMenuMode;

    #region Unity_Event

    protected override void                 Awake()
    {
        base.Awake();
        isExiting = false;
        canDisplayFeedback = false;
        feedbackTimer = new TimerWrapper();
        loadScreenTimer = new TimerWrapper();
    }
    protected override void                 Start()
    {
        base.Start();
        // Feedback is held back for one second even if the data is ready, so the loading text
        // stays at least that long.
        feedbackTimer.StartAutoTimer(1.0f, OnFeedbackCanBeDisplayed, true, GameUpdate.ETimerType.Time);
        DisplayFeedbackLoading();
        RegisterToInput();
        SetBackground();
        RefreshLevelName();
        // Must run after Init has stored info. It queues its feedback through DoAsFeedback, which
        // the timer started above releases.
        InitResultAssets();
    }
    protected override void                 OnDestroy()
    {
        // Queued callbacks are dropped, and the timers and upload wait are cancelled, so none of
        // them runs on a destroyed screen.
        onFeedbackReady = null;
        feedbackTimer.SafeCancel();
        loadScreenTimer.SafeCancel();
        uploadWaitOp.SafeCancel();
        base.OnDestroy();
    }

    #endregion Unity_Event

    #region Public_Methods

    public override void                    Init(object info)
    {
        base.Init(info);

        // Other payload types are ignored and any earlier info is kept.
        if (info is SpeedrunScoreScreen.InitInfo)
        {
            this.info = (SpeedrunScoreScreen.InitInfo)info;
        }
    }

    #endregion Public_Methods

    #region Private_Methods

    protected override void                 RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToSingleButtonEvent("MenuOk",          OnInputOk,          assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel",      OnInputCancel,      assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuExtraOption", OnInputExtraOption, assignedPriority, ownerLocalPlayerId);
    }
    protected override void                 UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromSingleButtonEvent("MenuOk",          OnInputOk);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel",      OnInputCancel);
        InputController.UnregisterFromSingleButtonEvent("MenuExtraOption", OnInputExtraOption);
    }
    private void                            OnInputOk(SingleButtonInputEvent e)
    {
        if (isExiting) return;
        // CanProcessInput accepts and consumes only button-down events, so other phases of the
        // button are ignored.
        if (!CanProcessInput(e)) return;

        GoToMainMenu(true);
    }
    private void                            OnInputCancel(SingleButtonInputEvent e)
    {
        if (isExiting) return;
        if (!CanProcessInput(e)) return;

        GoToMainMenu(false);
    }
    private void                            OnInputExtraOption(SingleButtonInputEvent e)
    {
        if (isExiting)
            return;
        if (null == info)
            return;
        if (!CanProcessInput(e))
            return;

        // The blocker is shown before loading starts and is hidden together with this menu in the
        // load callback.
        Singletons.menu.ShowMenu(EMenu.Blocker);
        Singletons.voiceOverPlayer.StopCurrentSequence();
        ELevel nextLevel;
        // Full run: restart from the first speedrun story level against the full-run rival
        // collection.
        if (info.isFullSpeedRun)
        {
            Singletons.speedRunProgression.RefreshSpeedRunLevelsOnce();
            var levelConfigData = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndexUnsafe(0);
            // No first level is available, so the plain main menu is opened instead.
            if (null == levelConfigData)
            {
                GoToMainMenu(false);
                return;
            }

            nextLevel = levelConfigData.Level();

            GhostCollection rivalWinner;
            GhostDataWrapper latestReceivedGhost;
            bool         bLatestReceivedGhostSavingAttemped;
            EGhostUploadState eLatestReceivedGhostUploadState;
            // If no rival collection is still held, the last ghost from the progression becomes
            // the rival, but only when it is a collection.
            if (!GhostReplaysManager.GetRivalsForFullRunEvenAfterRunCompleted(out rivalWinner))
            {
                if (Singletons.speedRunProgression.GetLastGhost(out latestReceivedGhost, out bLatestReceivedGhostSavingAttemped, out eLatestReceivedGhostUploadState)
                    && latestReceivedGhost.isCollection)
                {
                    GhostReplaysManager.SetRivalsForFullSpeedRun(latestReceivedGhost.collection);
                }
            }
        }
        else
        {
            // Single level: replay the finished level against the level rival, with the same
            // fallback limited to single-level ghosts.
            nextLevel = info.finishedLevel;

            GhostDataForLevel rivalWinner;
            GhostDataWrapper latestReceivedGhost;
            bool        bLatestReceivedGhostSavingAttemped;
            EGhostUploadState eLatestReceivedGhostUploadState;
            if (!GhostReplaysManager.GetRivalEventAfterLevelUnloaded(out rivalWinner))
            {
                if (Singletons.speedRunProgression.GetLastGhost(out latestReceivedGhost, out bLatestReceivedGhostSavingAttemped, out eLatestReceivedGhostUploadState)
                    && !latestReceivedGhost.isCollection)
                {
                    GhostReplaysManager.SetRival(latestReceivedGhost.ghost);
                }
            }
        }

        isExiting = true;
        GhostReplaysManager.RematchRival();
        // The third argument is true for single-level runs, while difficulty and the 100% flag are
        // kept as they are.
        Singletons.gameMode.SetGameMode(Singletons.gameMode.difficulty, true, !info.isFullSpeedRun, Singletons.gameMode.isAttempting100Pct);
        Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(nextLevel), false, delegate
        {
            Singletons.menu.HideMenu(this);
            Singletons.menu.HideMenu(EMenu.Blocker);
        });
    }
    private bool                            CanProcessInput(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.Consume(true);
            return true;
        }

        return false;
    }

    private void                            SetBackground()
    {
        // Only Hard uses the hard background; every other difficulty gets the normal one.
        if (Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            background.sprite = hardBackground;
        }
        else
        {
            background.sprite = normalBackground;
        }
    }
    private void                            RefreshLevelName()
    {
        if (levelName != null)
        {
            // Full run text is the level name for ELevel.NONE, then " - ", then the difficulty. A
            // single level gives act name - level name - difficulty.
            var str = new BishopString(128);
            if (null != info)
            {
                if (info.isFullSpeedRun)
                {
                    str += LightFallLocalization.LocalizeLevel(ELevel.NONE);
                    str += SEPARATOR;
                    str += LightFallLocalization.LocalizeDifficulty(Singletons.gameMode.difficulty);
                }
                else
                {
                    str += LightFallLocalization.LocalizeActLongName(info.finishedLevel);
                    str += SEPARATOR;
                    str += LightFallLocalization.LocalizeLevel(info.finishedLevel);
                    str += SEPARATOR;
                    str += LightFallLocalization.LocalizeDifficulty(Singletons.gameMode.difficulty);
                }
            }
            LocalizationUtils.LocalizeFont(ref levelName, str.ToString(), "Font_UI-Text");
        }
    }
    private void                            InitResultAssets()
    {
        if (null != season)
        {
            // The season shown is one-based: speedRunVersion 0 is displayed as season 1.
            var curSeason = ApplicationData.GetInstance().speedRunVersion + 1;
            var localizedString = LocalizationUtils.LocalizeString(LOC_KEY_SEASON).Replace(LOC_TAG_SEASON, curSeason.ToString());
            LocalizationUtils.LocalizeFont(ref season, localizedString, "Font_UI-Text");
        }

        if (null != info)
        {
            bool didAttemptSave;
            EGhostUploadState didAttemptUpload;
            GhostDataWrapper myRealGhost, myRunResult;

            // Picks the rival winner ghost for the run type. The second wrapper argument is true
            // when the owner player's user is valid and its UID matches the ghost's.
            if (info.isFullSpeedRun)
            {
                GhostCollection rivalWinner;
                if (GhostReplaysManager.GetRivalsForFullRunEvenAfterRunCompleted(out rivalWinner))
                {
                    var user = CrossPlatformUser.GetUser(ownerLocalPlayerId);
                    myRunResult = new GhostDataWrapper(rivalWinner, (user.IsValidSafe() && UserNameUtilities.IsSameUID(user.GetUID(), rivalWinner.GetUserUID())));
                }
                else
                {
                    myRunResult = null;
                }
            }
            else
            {
                GhostDataForLevel rivalWinner;
                if (GhostReplaysManager.GetRivalEventAfterLevelUnloaded(out rivalWinner))
                {
                    var user = CrossPlatformUser.GetUser(ownerLocalPlayerId);
                    myRunResult = new GhostDataWrapper(rivalWinner, (user.IsValidSafe() && UserNameUtilities.IsSameUID(user.GetUID(), rivalWinner.userUID)));
                }
                else
                {
                    myRunResult = null;
                }
            }

            // With no last ghost, save and upload are treated as allowed, so the feedback goes on
            // to the upload-result branch.
            if (!Singletons.speedRunProgression.GetLastGhost(out myRealGhost, out didAttemptSave, out didAttemptUpload))
            {
                myRealGhost = null;
                didAttemptSave = true;
                didAttemptUpload = EGhostUploadState.CanAttemptToUpload;
            }

            var myRealGhostExists = (null != myRealGhost) && myRealGhost.HasValidData();
            var myResultExists = (null != myRunResult) && myRunResult.HasValidData();

            // A missing ghost counts as time 0 in both rows.
            var myRealGhostCompletionTime = myRealGhostExists ? myRealGhost.GetCompletionTime() : 0.0f;
            var myResultCompletionTime = myResultExists ? myRunResult.GetCompletionTime() : 0.0f;

            // The player's row delta is own time minus rival time, shown only when the rival time
            // is above zero. For example, 62.4 s against 60.0 s shows +2.4 s in negativeColor. The
            // rival row gets the opposite delta but never shows it.
            myResult.Init(myRealGhost, myRealGhostExists, myRealGhostCompletionTime, myRealGhostCompletionTime - myResultCompletionTime, (!LightfallUtilities.IsApproxOrLess(myResultCompletionTime, 0.0f)), false);
            opponentResult.Init(myRunResult, myResultExists, myResultCompletionTime, myResultCompletionTime - myRealGhostCompletionTime, false, true);

            DoAsFeedback(delegate
            {
                // The full run is looked up under ELevel.NONE; a level is looked up under itself.
                var ccToDisplay = (info.isFullSpeedRun ? ELevel.NONE : info.finishedLevel);
                var lcd = ELevelsMap.GetData(ccToDisplay);
                if (null == lcd)
                {
                    DisplayFeedbackMessage(LOC_KEY_UPLOAD_FAILED, negativeColor);
                    return;
                }

                // Feedback priority: missing level data first, then no save, then a blocked
                // upload, and last the server result.
                if (!didAttemptSave)
                {
                    DisplayFeedbackMessage(LOC_KEY_NO_SAVE, negativeColor);
                    return;
                }
                else if (didAttemptUpload != EGhostUploadState.CanAttemptToUpload)
                {
                    string str;
                    switch (didAttemptUpload)
                    {
                        case EGhostUploadState.CompletionTimeTooLong:
                            // The message names the time limit from TimeToUploadGhost in place of
                            // {time}.
                            str = LocalizationUtils.LocalizeString(LOC_KEY_NO_UPLOAD_BAD_TIME)
                                .Replace(SpeedrunScoreScreen.LOC_TAG_TIME, LightfallUtilities.FormatTime(lcd.TimeToUploadGhost(), true));
                            break;
                        case EGhostUploadState.FileSizeTooLarge:
                            str = LocalizationUtils.LocalizeString(LOC_KEY_NO_UPLOAD_FILE_SIZE);
                            break;
                        case EGhostUploadState.InvalidData:
                        default:
                            str = LocalizationUtils.LocalizeString(LOC_KEY_UPLOAD_FAILED);
                            break;
                    }

                    // localize is false because str already holds localized text.
                    DisplayFeedbackMessage(str, negativeColor, false);
                }
                else
                {
                    // Any earlier wait is cancelled before a new one is stored.
                    uploadWaitOp.SafeCancel();
                    uploadWaitOp = Singletons.speedRunProgression.GetLastGhostUploadResult((screenRes, attachmentRes) =>
                    {
                        // NoUpdateRequired shows the cached best time, capped at the upload limit.
                        // For example, a best of 95 s with a 120 s limit shows 95 s.
                        if (screenRes == LeaderboardManager.EResult.NoUpdateRequired)
                        {
                            // Any% unless the player's ghost has valid data and reports otherwise.
                            var isAnyPrct = (null != myRealGhost && myRealGhost.HasValidData()) ?
                                        (myRealGhost.isCollection ? myRealGhost.collection.IsAnyPercent() : myRealGhost.ghost.IsAnyPercent())
                                    : true;
                            var leaderboard = ELeaderboardsMap.GetData(ccToDisplay, Singletons.gameMode.difficulty, isAnyPrct);
                            if (null == leaderboard)
                            {
                                DisplayFeedbackMessage(LOC_KEY_UPLOAD_FAILED, negativeColor);
                                return;
                            }

                            LeaderboardManager.CachedData entry;
                            // The cached score is read for the current season version and needs a
                            // valid score; without one the failure message is shown.
                            if (LeaderboardManager.GetInstance().GetCachedScore(leaderboard.LeaderboardId(), ApplicationData.GetInstance().speedRunVersion, out entry) && entry.entry.HasValidScore())
                            {
                                float displayedTime = Mathf.Min(entry.entry.value, lcd.TimeToUploadGhost());
                                DisplayFeedbackMessage(LocalizationUtils.LocalizeString(LOC_KEY_NO_UPLOAD_NOT_BEST).Replace(LOC_TAG_TIME, LightfallUtilities.FormatTime(displayedTime, true)), negativeColor, false);
                            }
                            else
                            {
                                DisplayFeedbackMessage(LOC_KEY_UPLOAD_FAILED, negativeColor);
                                return;
                            }
                        }
                        else if (screenRes != LeaderboardManager.EResult.Success)
                        {
                            DisplayFeedbackMessage(LOC_KEY_UPLOAD_FAILED, negativeColor);
                        }
                        else
                        {
                            DisplayFeedbackMessage(LocalizationUtils.LocalizeString(LOC_KEY_UPLOAD_SUCCESS).Replace(LOC_TAG_TIME, LightfallUtilities.FormatTime(lcd.TimeToUploadGhost(), true)), positiveColor, false);
                        }
                    });
                }
            });
        }
    }
    #region Feedback

    /// <summary>
    /// Runs the callback at once if the gate is open. Otherwise it is appended to the multicast
    /// delegate, so queued callbacks later run in the order they were added.
    /// </summary>
    private void                            DoAsFeedback(Action callback)
    {
        if (canDisplayFeedback)
        {
            callback.SafeInvoke();
        }
        else
        {
            onFeedbackReady += callback;
        }
    }
    private void                            OnFeedbackCanBeDisplayed()
    {
        canDisplayFeedback = true;
        LightfallUtilities.SafeInvokeAndNull(ref onFeedbackReady);
    }
    private void                            DisplayFeedbackLoading()
    {
        if (infoText != null)
        {
            LocalizationUtils.LocalizeText(ref infoText, "LoadingScreen_Loading", "Font_UI-Text");
        }
        if (loadIcon != null)
        {
            loadIcon.gameObject.SetActive(true);
        }
    }
    /// <summary>
    /// Hides the loading icon and sets the color. localize chooses whether locText is treated as a
    /// key or as finished text.
    /// </summary>
    private void                            DisplayFeedbackMessage(string locText, Color color, bool localize = true)
    {
        if (loadIcon != null)
        {
            loadIcon.gameObject.SetActive(false);
        }
        if (infoText != null)
        {
            infoText.color = color;
            if (localize)
            {
                LocalizationUtils.LocalizeText(ref infoText, locText, "Font_UI-Text");
            }
            else
            {
                LocalizationUtils.LocalizeFont(ref infoText, locText, "Font_UI-Text");
            }
        }
    }

    #endregion Feedback

    private void                            GoToMainMenu(bool showLevelSelector)
    {
        // Set first so that input arriving during the transition is ignored.
        isExiting = true;

        GhostReplaysManager.StopRematchingRival();

        GhostDataWrapper latestReceivedGhost;
        bool didAttemptSave;
        EGhostUploadState didAttemptUpload;
        if (!Singletons.speedRunProgression.GetLastGhost(out latestReceivedGhost, out didAttemptSave, out didAttemptUpload))
        {
            latestReceivedGhost = null;
            didAttemptSave = true;
            didAttemptUpload = EGhostUploadState.CanAttemptToUpload;
        }

        // Any% unless the last ghost has valid data and reports otherwise. When the game mode's
        // 100% flag disagrees with the recorded run, it is flipped. For example, an any% ghost
        // while attempting 100% sets the flag to false.
        var isAnyPrct = (null != latestReceivedGhost && latestReceivedGhost.HasValidData()) ?
                        (latestReceivedGhost.isCollection ? latestReceivedGhost.collection.IsAnyPercent() : latestReceivedGhost.ghost.IsAnyPercent())
                    : true;
        if (isAnyPrct == Singletons.gameMode.isAttempting100Pct)
        {
            Singletons.gameMode.SetGameMode(Singletons.gameMode.difficulty, true, Singletons.gameMode.isSingleLevel, !isAnyPrct);
        }

        // The main menu opens 0.1 s later in OnLoadingScreenDelay, after the loading screen shown
        // below.
        loadScreenTimer.StartAutoTimer(0.1f, OnLoadingScreenDelay, true, GameUpdate.ETimerType.Time);
        // Stays null unless the level selector is requested.
        mainMenuMode = null;
        if (showLevelSelector)
        {
            // A full run maps to level 0 and a single run to the finished level; with no info it
            // defaults to A4L01_Giant_Mouth.
            var ccToGoto = (ELevel)(info != null ? (info.isFullSpeedRun ? 0 : info.finishedLevel) : ELevel.A4L01_Giant_Mouth);
            mainMenuMode = new MainMenu.MainMenuOpenMode(MainMenu.EMainMenuOpenMode.SpeedrunSelector, ccToGoto, Singletons.gameMode.difficulty, isAnyPrct);
        }
        Singletons.menu.ShowMenu(EMenu.LoadingScreen);
    }
    private void                            OnLoadingScreenDelay()
    {
        Singletons.menu.ShowMainMenu(EMenu.MainMenu, mainMenuMode);
        Singletons.menu.HideMenu(EMenu.LoadingScreen);
    }

    #endregion Private_Methods

    /// <summary>
    /// Payload for Init. finishedLevel is read only when isFullSpeedRun is false.
    /// </summary>
    public class                            InitInfo : MenuInitInfo
    {
        public  ELevel  finishedLevel;
        public  bool    isFullSpeedRun;
    }
}
