/*
 * Shows a popup for one leaderboard entry that can open the entry owner's profile, or download the
 * entry's ghost replay and then either keep it or race it at once. The popup tracks at most one
 * info, download and spinner popup of its own, and closes them on exit or before showing a new one
 * of the same kind. A downloaded ghost is checked, saved under the imports folder and, once ghost
 * discovery is idle, either confirmed with a message or raced by starting the game mode. The
 * isExiting flag stops every button and input handler once Close has begun. Also holds the
 * leaderboard entry data and null-tolerant helpers for leaderboard operations.
 */
using DG.Tweening;
using TelmeTra;

public class LeaderboardProfilePopup : AbstractMenu
{
    /// <summary>
    /// Localization keys passed to LocalizationUtils.LocalizeString to build the text of the info
    /// popups shown to the player.
    /// </summary>
    public const string LOC_KEY_NO_GHOST = "Leaderboard_NoGhost";
    public const string LOC_KEY_FAILED_TO_DOWNLOAD_GHOST = "Leaderboard_FailedToDownloadGhost";
    public const string LOC_KEY_GHOST_DOWNLOAD_SUCCESS = "SpeedRun_GhostDownloadSuccess";

    /// <summary>
    /// Init data for this popup; Init copies each field into the matching read-only property.
    /// </summary>
    public class Info : MenuInitInfo
    {
        public LeaderboardEntry entry;
        public LeaderboardPopup parent;
        public ELevel level;
        public EDifficulty difficulty;
        /// <summary>
        /// Defaults to true, so both an Info that never sets it and the fallback Info built in Init
        /// count as any percent.
        /// </summary>
        public bool isAnyPct = true;
    }

    /// <summary>
    /// The buttons are optional: Start and OnDestroy check each for null before adding or removing
    /// its click handler.
    /// </summary>
    public MenuButton viewProfile;
    public MenuButton cacheGhost;
    public MenuButton raceGhost;

    public LeaderboardPopup parentPopup { get; private set; }
    public LeaderboardEntry entry { get; private set; }
    public ELevel level { get; private set; }
    public EDifficulty difficulty { get; private set; }
    public bool isAnyPercentage { get; private set; }
    
    /// <summary>
    /// References to child popups shown by this popup, kept so each can be closed again; the
    /// Display methods hide the previous one of the same kind first.
    /// </summary>
    private InfoPopup infoPopup;
    private DownloadPopup dlPopup;
    private SpinnerPopup spinnerPopup;
    /// <summary>
    /// Recorded in Start so OnDestroy switches back to play mode only when Start had switched out
    /// of it.
    /// </summary>
    private bool wasInPlayMode = false;
    /// <summary>
    /// Set only by Close; each button and input handler returns early once it is true, so nothing
    /// new starts while the popup is closing.
    /// </summary>
    private bool isExiting = false;
    /// <summary>
    /// Set on each cache or race click and read later inside the discovery callback, where it picks
    /// between starting a race and showing the success message.
    /// </summary>
    private bool raceAfterDownload = false;

    public LeaderboardProfilePopup() : base(true, true, false)
    {
    }

    public override void Init(object info)
    {
        base.Init(info);

        // A null or non-Info argument falls back to a default Info, leaving entry and parent null,
        // level and difficulty at their default enum values, and any percent true.
        Info menuInfo = info as Info;
        if (menuInfo == null)
        {
            menuInfo = new Info();
        }

        this.entry = menuInfo.entry;
        this.parentPopup = menuInfo.parent;
        this.level = menuInfo.level;
        this.difficulty = menuInfo.difficulty;
        this.isAnyPercentage = menuInfo.isAnyPct;
    }

    protected override void Start()
    {
        base.Start();

        var input = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
        wasInPlayMode = input.IsInPlayMode();
        if (wasInPlayMode)
        {
            input.EnableMenuMode(); // so pressing back to dismiss doesn't bring up the pause menu because we're still in play mode
        }

        if (viewProfile != null)
        {
            viewProfile.onClick += OnViewProfile;
        }

        if (cacheGhost != null)
        {
            cacheGhost.onClick += OnCacheGhost;
        }

        if (raceGhost != null)
        {
            raceGhost.onClick += OnRaceGhost;
        }
    }

    protected override void OnDestroy()
    {
        // Child popups are closed first so none of them stays on screen after this popup is gone.
        HideCurrentPopups();

        if (wasInPlayMode)
        {
            Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
        }

        if (viewProfile != null)
        {
            viewProfile.onClick -= OnViewProfile;
        }

        if (cacheGhost != null)
        {
            cacheGhost.onClick -= OnCacheGhost;
        }

        if (raceGhost != null)
        {
            raceGhost.onClick -= OnRaceGhost;
        }

        // Handlers are removed above before the base teardown runs.
        base.OnDestroy();
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        // Both listeners use the priority this menu was given, and
        // UnregisterInputListeners_Internal removes the same two.
        InputController.RegisterToPreInputUpdate(OnPreInput, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromPreInputUpdate(OnPreInput);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
    }

    /// <summary>
    /// Runs before each input update while registered, raising the input controller's maximum
    /// priority to this menu's priority.
    /// </summary>
    private void OnPreInput(InputController.InputLoopEventData e)
    {
        // Need to set the maximum priority, otherwise other popups will not be able to be hidden with input while another popup is stil open
        Singletons.inputController.SetMaximumPriority(GetInputPriority());
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        if (isExiting)
            return;

        if (e.IsButtonDown())
        {
            // The press is consumed so that no lower-priority listener also reacts to the same
            // cancel press.
            e.FullyConsumeAndSkipNextUpdate();
            Close();
        }
    }

    private void OnViewProfile(MenuButton btn)
    {
        if (isExiting)
            return;

        if (entry != null)
        {
            // A null user skips the check, so nothing happens; only a user whose ShowProfile
            // returns false leads to the logged error.
            if (entry.user != null && !entry.user.ShowProfile())
            {
                // With a null key and null callback, DisplayErrorMessage only logs this text and
                // shows no popup.
                DisplayErrorMessage(null, "Failed to show the user profile. This can be due to having an invalid user for the leaderboard entry, or the platform not supporting profile viewing.", null);
            }
        }
        else
        {
            // The null key means no popup is shown, so DisplayErrorMessage invokes Close directly
            // after logging.
            DisplayErrorMessage(null, "Invalid leaderboard entry, the leaderboard profile popup will now be closed.", Close);
        }
    }

    private void OnCacheGhost(MenuButton btn)
    {
        if (isExiting)
            return;

        DownloadGhostForCurrentEntry(false);
    }

    private void OnRaceGhost(MenuButton btn)
    {
        if (isExiting)
            return;

        DownloadGhostForCurrentEntry(true);
    }

    private void DownloadGhostForCurrentEntry(bool raceImmediately)
    {
        // Stored before the entry checks, so the flag keeps the value of the latest click even
        // when that click fails.
        raceAfterDownload = raceImmediately;
        if (entry != null)
        {
            if (entry.HasAttachmentId())
            {
            }
            else
            {
                DisplayErrorMessage(LOC_KEY_NO_GHOST, "There is no attachment to the leaderboard entry, so we can't download the ghost.", null);
            }
        }
        else
        {
            DisplayErrorMessage(null, "Invalid leaderboard entry, the leaderboard profile popup will now be closed.", Close);
        }
    }

    private void OnGhostDownloadStarted(Downloader dl)
    {
        // The download popup is built with allowCancel false and is given the downloader.
        DisplayDownloadPopup(new DownloadPopup.Info() { localPlayerId = ownerLocalPlayerId, allowCancel = false, downloader = dl });
    }

    private void OnGhostDownloadResult(LeaderboardManager.EResult result, object attachment)
    {
        // The download popup is closed before the spinner shows. The spinner is hidden when an
        // error message is displayed, or by the discovery callback.
        HideCurrentPopups();
        // The spinner stays up through saving and waiting for discovery; DisplayErrorMessage or
        // the discovery callback takes it down.
        DisplaySpinnerPopup();

        if (result == LeaderboardManager.EResult.Success || result == LeaderboardManager.EResult.NoUpdateRequired)
        {
            if (attachment != null)
            {
                // The attachment is cast directly, so an attachment that is not a byte array
                // throws here instead of reaching the error branch.
                byte[] bytes = (byte[])attachment;
                GhostDataWrapper ghost = new GhostDataWrapper(bytes);

                if (ghost.HasValidData())
                {
                    // The save path is the imports folder plus a file name taken from the ghost
                    // with the export extension setting.
                    string path = "GhostReplays/Imports/" + ghost.GetFileName(GhostReplaysManager.ExportsWithExtension());
                    SaveGameManager.SaveRawFile(path, bytes, delegate (ESaveResult saveResult)
                    {
                        if (saveResult != ESaveResult.Success)
                        {
                            DisplayErrorMessage(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, "Failed to save the downloaded ghost replay to a file.", null);
                        }
                        else
                        {
                            // DisplaySpinnerPopup hides any spinner already shown first, so only
                            // one spinner is tracked.
                            DisplaySpinnerPopup();

                            // Captured before waiting; the ghost is added by hand only when
                            // discovery had already completed at least once before this point.
                            bool hasDiscovered = GhostReplaysManager.HasDiscoveredOnce();
                            GhostReplaysManager.WaitUntilNotDiscovering(delegate (GhostReplaysManager.GhostsDiscoveryResult discoveryResult)
                            {
                                HideSpinnerPopup();

                                if (hasDiscovered)
                                {
                                    GhostReplaysManager.AddGhost(ghost);
                                }

                                if (raceAfterDownload)
                                {
                                    // A full speed run is raced from the speed-run level that
                                    // follows A0Prologue; if no such level is found, a default
                                    // LoadLevelInfo is used.
                                    bool isFullSpeedRun = ELevelsMap.IsFullSpeedRun(level);
                                    LoadLevelInfo loadInfo;
                                    if (isFullSpeedRun)
                                    {
                                        LevelConfigData cfg = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
                                        loadInfo = cfg != null ? new LoadLevelInfo(cfg.Level()) : new LoadLevelInfo();
                                    }
                                    else
                                    {
                                        // non-full speed run levels, just directly race them
                                        loadInfo = new LoadLevelInfo(level);
                                    }

                                    // The any-percent type comes from the downloaded ghost's own
                                    // data, from its collection or single replay, not from the
                                    // isAnyPercentage property.
                                    bool anyPercentRaceType = ghost.isCollection ? ghost.collection.IsAnyPercent() : ghost.ghost.IsAnyPercent();

                                    // The third argument is true for a single-level race and false
                                    // for a full speed run; the fourth is true when the ghost is
                                    // not any percent.
                                    Singletons.gameMode.SetGameMode(difficulty, true, !isFullSpeedRun, !anyPercentRaceType);
                                    // Once the game starts, the callback hides the current main
                                    // menu, closes the parent leaderboard popup if one was given,
                                    // and then closes this popup.
                                    Singletons.gameMode.StartGame(
                                        loadInfo,
                                        () =>
                                        {
                                            Singletons.menu.HideMenu(Singletons.menu.currentMainMenu);
                                            if (parentPopup != null)
                                            {
                                                parentPopup.ClosePopup();
                                            }
                                            Close();
                                        });
                                }
                                else
                                {
                                    // The cache-only path ends with a localized success message
                                    // and an OK button with no callback.
                                    DisplayInfoPopup(new InfoPopup.Info()
                                    {
                                        localPlayerId = ownerLocalPlayerId,
                                        text = LocalizationUtils.LocalizeString(LOC_KEY_GHOST_DOWNLOAD_SUCCESS),
                                        dismiss = LocalizationUtils.LocalizeString("Generic_Ok"),
                                        callback = null,
                                    });
                                }
                            });
                        }
                    });
                }
                else
                {
                    DisplayErrorMessage(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, "The downloaded bytes could not be restored into a valid ghost replay object.", null);
                }
            }
            else
            {
                DisplayErrorMessage(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, "Failed to save the downloaded ghost replay to a file.", null);
            }
        }
        else
        {
            DisplayErrorMessage(LOC_KEY_FAILED_TO_DOWNLOAD_GHOST, "Failed to save the downloaded ghost replay to a file.", null);
        }
    }

    private void DisplaySpinnerPopup()
    {
        // Hiding first keeps a single spinner reference, so a later HideSpinnerPopup removes every
        // spinner this popup showed.
        HideSpinnerPopup();
        spinnerPopup = (SpinnerPopup)Singletons.menu.ShowMenu(EMenu.SpinnerPopup, null);
    }

    private void DisplayInfoPopup(InfoPopup.Info data)
    {
        HideInfoPopup();
        infoPopup = (InfoPopup)Singletons.menu.ShowMenu(EMenu.InfoPopup, data);
    }

    private void DisplayDownloadPopup(DownloadPopup.Info data)
    {
        HideDownloadPopup();
        dlPopup = (DownloadPopup)Singletons.menu.ShowMenu(EMenu.DownloadPopup, data);
    }

    private void HideSpinnerPopup()
    {
        if (spinnerPopup != null)
        {
            // The spinner is hidden through the menu system, while the info and download popups
            // are closed through their own Close methods.
            Singletons.menu.HideMenu(spinnerPopup);
            spinnerPopup = null;
        }
    }

    private void HideInfoPopup()
    {
        if (infoPopup != null)
        {
            infoPopup.Close();
            infoPopup = null;
        }
    }

    private void HideDownloadPopup()
    {
        if (dlPopup != null)
        {
            dlPopup.Close();
            dlPopup = null;
        }
    }

    private void HideCurrentPopups()
    {
        HideInfoPopup();
        HideDownloadPopup();
        HideSpinnerPopup();
    }

    /// <summary>
    /// Hides the spinner, logs debugMsg when it is not empty, then either shows a localized info
    /// popup that runs the callback on dismiss, or runs the callback at once when locKey is null or
    /// empty.
    /// </summary>
    private void DisplayErrorMessage(string locKey, string debugMsg, System.Action callback)
    {
        HideSpinnerPopup();

        if (!string.IsNullOrEmpty(debugMsg))
        {
            UnityEngine.Debug.LogError(debugMsg);
        }

        if (!string.IsNullOrEmpty(locKey))
        {
            var info = new InfoPopup.Info()
            {
                localPlayerId = ownerLocalPlayerId,
                text = LocalizationUtils.LocalizeString(locKey),
                dismiss = LocalizationUtils.LocalizeString("Generic_Ok"),
                callback = callback,
            };

            // Stored in infoPopup so HideCurrentPopups and Close can dismiss the error popup
            // later.
            infoPopup = (InfoPopup)Singletons.menu.ShowMenu(EMenu.InfoPopup, info);
        }
        else
        {
            LightfallExtensions.SafeInvoke(callback);
        }
    }
    
    /// <summary>
    /// Repeat calls return at once; input is unregistered first so cancel presses and pre-input
    /// updates stop before the popups and this menu are hidden.
    /// </summary>
    public void Close()
    {
        if (isExiting)
            return;

        isExiting = true;
        UnregisterFromInput();
        
        HideCurrentPopups();
        Singletons.menu.HideMenu(this);
    }
}

namespace TelmeTra
{
    /// <summary>
    /// One leaderboard row holding a rank, the owning user, the score value and an optional
    /// attachment id used for the ghost download.
    /// </summary>
    public class LeaderboardEntry
    {
        public int rank;
        public CrossPlatformUser user;
        public float value;
        public object attachmentId;

        public LeaderboardEntry(int rank, CrossPlatformUser user, float val)
        {
            this.rank = rank;
            this.user = user;
            this.value = val;
            // The three-argument constructor leaves no attachment, so HasAttachmentId returns
            // false for such entries.
            this.attachmentId = null;
        }

        public LeaderboardEntry(int rank, CrossPlatformUser user, float val, object attachmentId)
        {
            this.rank = rank;
            this.user = user;
            this.value = val;
            this.attachmentId = attachmentId;
        }

        public bool HasAttachmentId()
        {
            return attachmentId != null; // don't check for type so its easier to know whether or not this class was truly constructed properly or not
        }

        public bool HasValidScore()
        {
            // The lowest valid rank depends on the manager: when ranks start at 0, rank 0 is
            // valid, otherwise it must be at least 1. The user must also pass IsValidSafe.
            return (LeaderboardManager.GetInstance().RanksStartAt0() ? rank >= 0 : rank >= 1) && user.IsValidSafe();
        }
    }

    public static class LbOpExt
    {
        /// <summary>
        /// Returns false for a null operation instead of throwing.
        /// </summary>
        public static bool IsInQueueSafe(this LeaderboardManager.Operation op)
        {
            return op != null && op.IsInQueue();
        }

        /// <summary>
        /// A null operation returns false without calling anything; otherwise it returns the result
        /// of CancelQueueOrOperation.
        /// </summary>
        public static bool SafeCancelQueueOrOperation(this LeaderboardManager.Operation op)
        {
            if (op != null)
            {
                return op.CancelQueueOrOperation();
            }
            return false;
        }
    }
}
