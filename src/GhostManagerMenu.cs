using System.Collections.Generic;
using TelmeTra;
using static TelmeTra.BishopStringUtilities;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI for the ghost management stuff
/// </summary>
public class GhostManagerMenu : AbstractMenu {
    /// <summary>
    /// initialization info for the ghost manager
    /// </summary>
    public class Info : MenuInitInfo {
        /// <summary>
        /// are we just exporting ghosts?
        /// </summary>
        public bool isExporting = false;
        /// <summary>
        /// level which we're talking about
        /// </summary>
        public ELevel level = ELevel.A1L01;
        /// <summary>
        /// difficulty of run we're considering
        /// </summary>
        public EDifficulty difficulty = EDifficulty.Hard;
        /// <summary>
        /// whether the run we're considering is AP
        /// </summary>
        public bool isAnyPct = true;
        /// <summary>
        /// should we only show runs with the same percentage status as a ghost for a full speed-run replay?
        /// </summary>
        public bool showOnlyGhostsOfSamePercentage = true;
    }

    public const string LOC_KEY_NO_GHOST_TO_EXPORT = "SpeedRun_NoGhostToExport";
    public const string LOC_KEY_GHOST_EXPORT_FAILURE = "SpeedRun_GhostExportFailure";
    public const string LOC_KEY_GHOST_EXPORT_SUCCESS = "SpeedRun_GhostExportSuccess";
    public const string LOC_KEY_NO_GHOST_TO_PICK = "SpeedRun_NoGhostToRace";
    public const string LOC_TAG_PATH = "{path}";

    /// <summary>
    /// The small UI piece for a single ghost
    /// </summary>
    public GhostReplayUI[] entries = new GhostReplayUI[0];
    /// <summary>
    /// UI for the targetted level
    /// </summary>
    public Text levelLabel;
    /// <summary>
    /// UI for targetted difficulty
    /// </summary>
    public Text difficultyLabel;

    /// <summary>
    /// buffer for level ghosts
    /// </summary>
    private List<GhostDataForLevel> singleLevelBuffer;
    /// <summary>
    /// buffer for full-speed-run collections
    /// </summary>
    private List<GhostCollection> fullRunBuffer;
    /// <summary>
    /// compiled ghost list
    /// </summary>
    private List<GhostDataWrapper> ghosts;
    /// <summary>
    /// buffer for temp strings
    /// </summary>
    private OptimizedSingleString inputStringBuffer;
    /// <summary>
    /// buffer for temp strings
    /// </summary>
    private BishopString outputStringBuffer;

    /// <summary>
    /// spinner popup reference
    /// </summary>
    private SpinnerPopup spinner;
    /// <summary>
    /// info popup
    /// </summary>
    private InfoPopup infoPopup;
    /// <summary>
    /// yes-no popup
    /// </summary>
    private YesNoPopup ynPopup;
    /// <summary>
    /// currently selected line
    /// </summary>
    private int selection = -1;
    /// <summary>
    /// index of the ghost at the top of the list
    /// </summary>
    private int topGhostIndex;
    /// <summary>
    /// should we only show ghost of the same percentage
    /// </summary>
    private bool samePercentageGhostsOnly;
    /// <summary>
    /// are we exporting ghosts?
    /// </summary>
    private bool isExporter;
    /// <summary>
    /// in playmode before opening?
    /// </summary>
    private bool wasInPlayMode;
    /// <summary>
    /// are we in the process of exiting?
    /// </summary>
    private bool isExiting;

    public GhostManagerMenu() : base(false, true, false) {
    }

    /// <summary>
    /// level which we're interested in
    /// </summary>
    public ELevel level { get; private set; }
    /// <summary>
    /// difficulty we're interested in
    /// </summary>
    public EDifficulty difficulty { get; private set; }
    /// <summary>
    /// are we attempting any % run?
    /// </summary>
    public bool isAttemptingAnyPct { get; private set; }
    /// <summary>
    /// are we in the middle of refreshing?
    /// </summary>
    public bool isRefreshing {
        get {
            // A null list doubles as the "refresh in progress" flag, so every input handler bails
            // out until a fetch callback assigns a new list.
            return ghosts == null;
        }
    }
    /// <summary>
    /// are we considering level '0' or Max, which is a collection rather than
    /// individual ghosts?
    /// </summary>
    public bool isFullSpeedRun {
        get {
            // Both the zero level and Max stand for a whole-game run, which is listed as
            // collections instead of per-level ghosts.
            return (level == ELevel.__00__) || (level == ELevel.Max);
        }
    }

    protected override void Awake() {
        base.Awake();
        // Starting with no list blocks input until the first refresh finishes; selection -1 means
        // nothing is picked.
        ghosts = null;
        selection = -1;

        // The buffers are made once here and reused when building the export folder path, so
        // opening that popup allocates no new buffers.
        inputStringBuffer = new OptimizedSingleString(128);
        outputStringBuffer = new BishopString(128);
    }

    public override void Init(object info) {
        base.Init(info);
        var asMgr = info as GhostManagerMenu.Info;
        // A missing or wrong-typed info object falls back to the Info defaults: export off, first
        // level, Hard, any %, same-percentage filter on.
        if (asMgr == null) asMgr = new GhostManagerMenu.Info();
        level = asMgr.level;
        difficulty = asMgr.difficulty;
        isAttemptingAnyPct = asMgr.isAnyPct;
        samePercentageGhostsOnly = asMgr.showOnlyGhostsOfSamePercentage;
        isExporter = asMgr.isExporting;
    }

    protected override void Start() {
        base.Start();
        var rInput = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
        // Remembered so OnDestroy puts play mode back only if this menu was the one that switched
        // it off.
        wasInPlayMode = rInput.IsInPlayMode();
        if (rInput.IsInPlayMode())
            rInput.EnableMenuMode();

        this.RefreshLevelLabel();
        this.RefreshDifficultyLabel();
        this.RefreshAllGhostEntries();
    }

    protected override void OnDestroy() {
        this.HideSpinnerPopup();
        this.HideInfoPopup();
        this.HideYesNoPopup();
        // Popups are hidden before input goes back to play mode, so none is left open over
        // gameplay.
        if (wasInPlayMode) Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
        base.OnDestroy();
    }
    /// <summary>
    /// refreshes what is being displayed for all entries
    /// </summary>
    public void RefreshAllGhostEntries(ELevel level, EDifficulty difficulty, bool isGoingForAnyPct) {
        this.level = level;
        this.difficulty = difficulty;
        this.isAttemptingAnyPct = isGoingForAnyPct;
        this.RefreshAllGhostEntries();
    }
    /// <summary>
    /// refreshes what is being displayed for all entries
    /// </summary>
    public void RefreshAllGhostEntries() {
        // Clearing the list first locks input until the async fetch below rebuilds it.
        ghosts = null;
        selection = -1;
        this.ShowSpinnerPopup();
        if (isExporter) {
            // Export mode reads from the save instead of the discovered replays, so it must wait
            // until the save has loaded.
            Singletons.saveGame.WaitUntilLoaded(delegate() {
                ghosts = new List<GhostDataWrapper>();
                // get all ghosts for all levels and all difficulties
                foreach (ELevel tLevel in ELevelsMap.s_AllLevels) {
                    // Whole-game runs are collected in their own pass below, and the splash screen
                    // has no ghost, so both are skipped here.
                    if (ELevelsMap.IsFullSpeedRun(tLevel) || tLevel == ELevel.SplashScreen)
                        continue;
                    foreach (EDifficulty tDifficulty in GameMode.s_Difficulties) {
                        // Both percentage variants are read for every difficulty: true, then
                        // false.
                        var ghostData = Singletons.saveGame.GetGhostForLevel(tLevel, tDifficulty, true);
                        if (ghostData.HasGhostData())
                            ghosts.Add(new GhostDataWrapper(ghostData, true));
                        ghostData = Singletons.saveGame.GetGhostForLevel(tLevel, tDifficulty, false);
                        if (ghostData.HasGhostData())
                            ghosts.Add(new GhostDataWrapper(ghostData, true));
                    }
                }
                // for each difficulty, get full-speed run AP and 100% collections
                foreach (EDifficulty tDifficulty in GameMode.s_Difficulties) {
                    var ghostData = Singletons.saveGame.stats.GetFullSpeedRunGhosts(tDifficulty, true);
                    if (ghostData.HasValidData())
                        ghosts.Add(new GhostDataWrapper(ghostData, true));
                    ghostData = Singletons.saveGame.stats.GetFullSpeedRunGhosts(tDifficulty, false);
                    if (ghostData.HasValidData())
                        ghosts.Add(new GhostDataWrapper(ghostData, true));
                }
                // Every ghost here is marked true, and ResetDataAfterRefresh adds no extra entries
                // in export mode.
                this.ResetDataAfterRefresh();
            });
        } else if (isFullSpeedRun) {
            GhostReplaysManager.GetFullSpeedRunCollections(ref fullRunBuffer, this.OnGhostCollectionsFetched, IsValidCollectionData);
        } else {
            GhostReplaysManager.GetGhostsForLevel(ref singleLevelBuffer, this.OnGhostsForSingleLevelFetched, level, IsValidGhostData);
        }
    }
    /// <summary>
    /// checks whether a given ghost collection has valid data
    /// </summary>
    private bool IsValidCollectionData(GhostCollection collection) {
        // The percentage check only runs when the filter is on; otherwise both any % and 100%
        // collections of the current difficulty pass.
        return collection != null && collection.HasValidData() && collection.difficulty == difficulty && 
            (!samePercentageGhostsOnly || collection.IsAnyPercent() == isAttemptingAnyPct);
    }
    /// <summary>
    /// once full-speed-run collections are loaded from disk
    /// </summary>
    private void OnGhostCollectionsFetched(List<GhostCollection> list) {
        // Fetched collections are wrapped with false, so they are shown as other players' runs;
        // the local run is added later.
        ghosts = list.ConvertAll(data => {
            return new GhostDataWrapper(data, false);
        });
        this.ResetDataAfterRefresh();
    }
    /// <summary>
    /// checks whether a given ghost for a level has valid data
    /// </summary>
    private bool IsValidGhostData(GhostDataForLevel ghost) {
        return ghost != null && ghost.HasGhostData() && ghost.difficulty == difficulty && 
            (!samePercentageGhostsOnly || ghost.IsAnyPercent() == isAttemptingAnyPct);
    }
    /// <summary>
    /// once level ghosts are loaded, build list
    /// </summary>
    private void OnGhostsForSingleLevelFetched(List<GhostDataForLevel> list) {
        ghosts = list.ConvertAll(data => {
            return new GhostDataWrapper(data, false);
        });
        this.ResetDataAfterRefresh();
    }
    /// <summary>
    /// resets the scroll and refreshes each ghost entry
    /// </summary>
    private void ResetDataAfterRefresh() {
        // The local ghosts come from the save, so this waits for it even when the fetch finished
        // first.
        Singletons.saveGame.WaitUntilLoaded(delegate() {
            this.HideSpinnerPopup();

            if (!isExporter) {
                GhostDataWrapper extra;
                // insert local first, because we'll be using it most often
                if (isFullSpeedRun) {
                    // The opposite-percentage local run is inserted first, so the matching one
                    // inserted after it ends up on top: [matching, opposite, fetched...].
                    if (!samePercentageGhostsOnly) {
                        extra = new GhostDataWrapper(Singletons.saveGame.stats.GetFullSpeedRunGhosts(difficulty, !isAttemptingAnyPct), true);
                        if (extra.HasValidData()) ghosts.Insert(0, extra);
                    }
                    extra = new GhostDataWrapper(Singletons.saveGame.stats.GetFullSpeedRunGhosts(difficulty, isAttemptingAnyPct), true);
                    if (extra.HasValidData()) ghosts.Insert(0, extra);
                } else {
                    if (!samePercentageGhostsOnly) {
                        extra = new GhostDataWrapper(Singletons.saveGame.GetGhostForLevel(level, difficulty, !isAttemptingAnyPct), true);
                        if (extra.HasValidData()) ghosts.Insert(0, extra);
                    }
                    extra = new GhostDataWrapper(Singletons.saveGame.GetGhostForLevel(level, difficulty, isAttemptingAnyPct), true);
                    if (extra.HasValidData()) ghosts.Insert(0, extra);
                }
            }

            // Scrolling returns to the top; rows beyond the list are cleared by being given null.
            topGhostIndex = 0;
            for (int i = 0; i < entries.Length; i++) {
                if (i < ghosts.Count) {
                    entries[i].RefreshForGhost(ghosts[i], isExporter);
                } else {
                    entries[i].RefreshForGhost(null, isExporter);
                }
            }
            if (entries.Length > 0 && ghosts.Count > 0) {
                selection = 0;
            } else {
                selection = -1;
                // With nothing to race, the player is offered a run without a rival; export mode
                // just shows the empty list.
                if (!isExporter) {
                    DisplayYesNoPopup(LocalizationUtils.LocalizeString(LOC_KEY_NO_GHOST_TO_PICK), 
                        delegate(bool confirm) {
                            if (confirm) QuickPlaySpeedRun();
                        });
                }
            }
            RefreshSelection();
        });
    }
    /// <summary>
    /// refreshes the level label
    /// </summary>
    private void RefreshLevelLabel() {
        if (levelLabel != null) {
            LevelConfigData data = ELevelsMap.GetData(level);
            if (data == null) return;
            LocalizationUtils.LocalizeText(ref levelLabel, data.FriendlyName(), "Font_UI-Text");
        }
    }
    /// <summary>
    /// refreshes the difficulty label
    /// </summary>
    private void RefreshDifficultyLabel() {
        if (difficultyLabel != null) {
            string locKey;
            switch (difficulty) {
                case EDifficulty.Normal: locKey = "Difficulty_Normal"; break;
                case EDifficulty.Hard: default: locKey = "Difficulty_Hard"; break;
            }
            LocalizationUtils.LocalizeText(ref difficultyLabel, locKey, "Font_UI-Text");
        }
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority) {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToPreInputUpdate(this.OnPreInput, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuDown", this.OnInputDown, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuUp", this.OnInputUp, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPageUp", this.OnInputPageUp, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPageDown", this.OnInputPageDown, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuExtraAction", this.OnInputExtraAction, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", this.OnInputCancel, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuOk", this.OnInputOk, assignedPriority, ownerLocalPlayerId);
    }
    protected override void UnregisterInputListeners_Internal() {
        base.UnregisterInputListeners_Internal();
        InputController.UnregisterFromPreInputUpdate(this.OnPreInput);
        InputController.UnregisterFromSingleButtonEvent("MenuDown", this.OnInputDown);
        InputController.UnregisterFromSingleButtonEvent("MenuUp", this.OnInputUp);
        InputController.UnregisterFromSingleButtonEvent("MenuPageUp", this.OnInputPageUp);
        InputController.UnregisterFromSingleButtonEvent("MenuPageDown", this.OnInputPageDown);
        InputController.UnregisterFromSingleButtonEvent("MenuExtraAction", this.OnInputExtraAction);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", this.OnInputCancel);
        InputController.UnregisterFromSingleButtonEvent("MenuOk", this.OnInputOk);
    }
    private void OnPreInput(InputController.InputLoopEventData e) {
        // Caps input priority at this menu's level every frame, so menus below it get no input
        // while it is open.
        Singletons.inputController.SetMaximumPriority(GetInputPriority());
    }
    public void OnInputOk(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            if (isExporter) {
                this.ExportGhost(this.GetCurrentSelection());
            } else {
                this.RaceAgainst(this.GetCurrentSelection());
            }
        }
    }
    public void OnInputCancel(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            this.Close();
        }
    }
    private void OnInputExtraAction(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            if (isExporter) {
                inputStringBuffer.Recycle("GhostReplays/Exports/");
                // The confirmation text shows the full export folder path; if that path cannot be
                // built, no popup appears and the folder is left as is.
                if (SaveGameManager.AppendToPersistentData(inputStringBuffer, ref outputStringBuffer)) {
                    string str = LocalizationUtils.LocalizeString("SpeedRun_EmptyExports_Confirm").
                        Replace(LOC_TAG_PATH, outputStringBuffer.ToString());

                    DisplayYesNoPopup(str, delegate(bool confirm) {
                        if (confirm) GhostReplaysManager.EmptyExportFolder();
                    });
                }
            } else {
                // Clearing the list blocks input right away, before the rescan and the refetch.
                ghosts = null;
                GhostReplaysManager.DiscoverAllGhosts(null);
                this.RefreshAllGhostEntries();
            }
        }
    }
    private void OnInputPageUp(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            // Moves one page, the number of visible rows; ChangeSelection stops at the first or
            // last ghost.
            ChangeSelection(-entries.Length);
        }
    }
    private void OnInputPageDown(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            ChangeSelection(entries.Length);
        }
    }
    public void OnInputUp(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            ChangeSelection(-1);
        }
    }
    public void OnInputDown(SingleButtonInputEvent e) {
        if (isExiting || isRefreshing) return;
        if (e.IsButtonDown()) {
            e.Consume(true);
            ChangeSelection(1);
        }
    }

    #region selection

    /// <summary>
    /// refreshes which entry is highlighted as selected
    /// </summary>
    public void RefreshSelection() {
        for (int i = 0; i < entries.Length; i++) {
            // Only the row at selection minus topGhostIndex lights up; with selection -1 no row
            // does.
            entries[i].SetSelected(i == (selection - topGhostIndex));
        }
    }
    /// <summary>
    /// gets currently selected ghost
    /// </summary>
    public GhostDataWrapper GetCurrentSelection() {
        GhostReplayUI ui;
        return GetCurrentSelection(out ui);
    }
    /// <summary>
    /// gets currently selected ghost along with the UI entry of that ghost
    /// </summary>
    public GhostDataWrapper GetCurrentSelection(out GhostReplayUI ui) {
        // Out-of-range selections, such as -1 for an empty list, give null, and callers treat null
        // as nothing to act on.
        if (selection < 0 || selection >= ghosts.Count) {
            ui = null;
            return null;
        }
        int localIndex = selection - topGhostIndex;
        // ui is null when the selected ghost has scrolled out of view, even though the ghost
        // itself is returned.
        ui = (localIndex >= 0 && localIndex < entries.Length) ? entries[localIndex] : null;
        return ghosts[selection];
    }
    /// <summary>
    /// changes which ghost is selected
    /// </summary>
    /// <param name="add">how much to change selection</param>
    public void ChangeSelection(int add) {
        GhostReplayUI oldUi;
        var oldGhost = GetCurrentSelection(out oldUi);
        // Nothing moves unless the current selection has a visible row, since that row is the one
        // deselected below.
        if (oldGhost == null || oldUi == null) return;

        int newSelection = selection;

        // Steps one at a time and stops at either end. Example: 5 ghosts, selection 3, add +10
        // gives 4.
        while (add != 0) {
            if (add < 0) {
                ++add;
                if (--newSelection < 0) {
                    newSelection = 0;
                    break;
                }
            } else {
                --add;
                if (++newSelection >= ghosts.Count) {
                    newSelection = ghosts.Count - 1;
                    break;
                }
            }
        }

        if (newSelection != selection) {
            selection = newSelection;
            // Scrolls before the old row is deselected, because scrolling can put another ghost in
            // that row.
            this.ScrollToSelection();
            oldUi.Deselect();
            int localIndex = selection - topGhostIndex;
            if (localIndex >= 0 && localIndex < entries.Length) {
                entries[localIndex].Select();
            }
        }
    }
    /// <summary>
    /// scrolls the list to make sure the currently selected entry is displayed
    /// </summary>
    public void ScrollToSelection() {
        if (selection < 0 || selection >= ghosts.Count || entries.Length < 1) return;

        bool refresh;
        if (selection < topGhostIndex) {
            // scrolled up past first rendered item
            refresh = true;
            // Scrolling up puts the selection in the first row.
            topGhostIndex = selection;
        } else if (selection >= (topGhostIndex + entries.Length)) {
            // scrolled down past last rendered item
            refresh = true;
            // Scrolling down puts the selection in the last row. Example: 4 rows, selection 6
            // gives top 3, showing 3 to 6.
            topGhostIndex = (selection - entries.Length) + 1;
        } else {
            refresh = false;
        }

        if (refresh) {
            int iterIndex = topGhostIndex;
            for (int i = 0; i < entries.Length; i++) {
                // Scrolling only moves the top edge far enough to show the selection, so top plus
                // row count never goes past the end of the list here.
                entries[i].RefreshForGhost(ghosts[iterIndex++], isExporter);
            }
        }
    }
    #endregion

    #region popups

    /// <summary>
    /// exports the ghost to a .ghost file or spreadsheet
    /// </summary>
    public void ExportGhost(GhostDataWrapper ghost) {
        if (ghost == null) return;

        if (!ghost.HasValidData()) {
            this.ShowInfoPopup(new InfoPopup.Info() {
                localPlayerId = ownerLocalPlayerId,
                text = LocalizationUtils.LocalizeString(LOC_KEY_NO_GHOST_TO_EXPORT),
                dismiss = LocalizationUtils.LocalizeString("Generic_Ok"),
                callback = null
            });
            return;
        }

        this.ShowSpinnerPopup();
        // Whole-game runs are exported as one collection; the callback shows the result for the
        // same wrapper.
        if (ghost.isCollection) {
            GhostReplaysManager.ExportGhostCollection(ghost.collection, delegate(TelmeTra.ESaveResult result) {
                this.OnGhostExported(ghost, result);
            });
        } else {
            GhostReplaysManager.ExportGhost(ghost.ghost, delegate(TelmeTra.ESaveResult result) {
                this.OnGhostExported(ghost, result);
            });
        }
    }
    /// <summary>
    /// when the ghost is done being saved
    /// </summary>
    private void OnGhostExported(GhostDataWrapper ghost, TelmeTra.ESaveResult result) {
        this.HideSpinnerPopup();

        // The path is shown whether the export succeeded or failed.
        var exportPath = GhostReplaysManager.GetGhostExportPath(ghost);
        string locKey;
        if (result == TelmeTra.ESaveResult.Success) {
            locKey = LOC_KEY_GHOST_EXPORT_SUCCESS;
        } else {
            locKey = LOC_KEY_GHOST_EXPORT_FAILURE;
        }
        this.ShowInfoPopup(new InfoPopup.Info() {
            localPlayerId = ownerLocalPlayerId,
            text = LocalizationUtils.LocalizeString(locKey).Replace(LOC_TAG_PATH, exportPath),
            dismiss = LocalizationUtils.LocalizeString("Generic_Ok"),
            callback = null
        });
    }

    /// <summary>
    /// opens a spinner popup
    /// </summary>
    private void ShowSpinnerPopup() {
        HideSpinnerPopup();
        spinner = (SpinnerPopup)Singletons.menu.ShowMenu(EMenu.SpinnerPopup, null);
    }
    /// <summary>
    /// hides the spinner popup
    /// </summary>
    private void HideSpinnerPopup() {
        if (spinner != null) {
            Singletons.menu.HideMenu(spinner);
            spinner = null;
        }
    }
    /// <summary>
    /// displays an info popup
    /// </summary>
    private void ShowInfoPopup(InfoPopup.Info data) {
        HideInfoPopup();
        infoPopup = (InfoPopup)Singletons.menu.ShowMenu(EMenu.InfoPopup, data);
    }
    /// <summary>
    /// closes the info popup
    /// </summary>
    private void HideInfoPopup() {
        if (infoPopup != null) {
            Singletons.menu.HideMenu(infoPopup);
            infoPopup = null;
        }
    }
    /// <summary>
    /// displays a yes-no popup
    /// </summary>
    private void DisplayYesNoPopup(string text, System.Action<bool> onConfirmed) {
        HideYesNoPopup();
        ynPopup = (YesNoPopup)Singletons.menu.ShowMenu(EMenu.YesNoPopup, new YesNoPopup.Info() { 
            localPlayerId = ownerLocalPlayerId, 
            text = text, 
            yesText = LocalizationUtils.LocalizeString("Generic_Ok"),
            noText = LocalizationUtils.LocalizeString("Generic_Cancel"),
            callback = onConfirmed
        });
    }
    /// <summary>
    /// closes the yes-no popup
    /// </summary>
    private void HideYesNoPopup() {
        if (ynPopup != null) {
            // The yes-no popup closes itself, while the other popups are hidden through the menu
            // manager.
            ynPopup.Close();
            ynPopup = null;
        }
    }

    #endregion

    /// <summary>
    /// loads into the level of the ghost on record, with the requested difficulty and whether it's AP or 100%, 
    /// </summary>
    public void RaceAgainst(GhostDataWrapper rival) {
        if (rival == null || !rival.HasValidData()) return;
        // isExiting is set before the load starts, so a second confirm cannot start a second game.
        if (this.isExiting) return;

        isExiting = true;
        if (rival.isCollection) GhostReplaysManager.SetRivalsForFullSpeedRun(rival.collection);
        else GhostReplaysManager.SetRival(rival.ghost);

        LoadLevelInfo loadInfo;
        if (isFullSpeedRun) {
            // A whole-game run starts at the first speed-run level after the prologue; without one
            // the load info is left at its default.
            var firstInSpeedRun = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
            loadInfo = firstInSpeedRun != null ? new LoadLevelInfo(firstInSpeedRun.Level()) : new LoadLevelInfo();
        } else {
            loadInfo = new LoadLevelInfo(level);
        }

        this.ShowSpinnerPopup();
        // The 100% attempt follows the rival's percentage, not the percentage the player asked
        // for.
        bool isAnyPct = rival.isCollection ? rival.collection.IsAnyPercent() : rival.ghost.IsAnyPercent();
        // Whole-game runs are not single-level runs.
        Singletons.gameMode.SetGameMode(difficulty, true, !isFullSpeedRun, !isAnyPct);
        Singletons.gameMode.StartGame(loadInfo, delegate () {
            // The main menu and this one are only closed once the game has started, so the spinner
            // stays up while it loads.
            Singletons.menu.HideMenu(Singletons.menu.currentMainMenu);
            this.Close_Internal();
        });
    }
    /// <summary>
    /// closes all popups in the manager and immediately starts a speed run
    /// </summary>
    public void QuickPlaySpeedRun() {
        if (this.isExiting) return;

        isExiting = true;
        LoadLevelInfo loadInfo;
        if (isFullSpeedRun) {
            var firstInSpeedRun = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
            loadInfo = firstInSpeedRun != null ? new LoadLevelInfo(firstInSpeedRun.Level()) : new LoadLevelInfo();
            // Clearing the rival means the run starts with no ghost to race.
            GhostReplaysManager.SetRivalsForFullSpeedRun(null);
        } else {
            loadInfo = new LoadLevelInfo(level);
            GhostReplaysManager.SetRival(null);
        }
        this.ShowSpinnerPopup();
        // Here the 100% attempt follows the player's percentage choice, not a rival.
        Singletons.gameMode.SetGameMode(difficulty, true, !isFullSpeedRun, !isAttemptingAnyPct);
        Singletons.gameMode.StartGame(loadInfo, delegate () {
            Singletons.menu.HideMenu(Singletons.menu.currentMainMenu);
            this.Close_Internal();
        });
    }

    /// <summary>
    /// closes popups and exits the menu
    /// </summary>
    public void Close() {
        if (isExiting) return;
        // Guarding here stops a second Close, or a Close during a race load, from running twice.
        isExiting = true;
        Close_Internal();
    }
    /// <summary>
    /// internal function for closing the menu
    /// </summary>
    private void Close_Internal() {
        this.HideSpinnerPopup();
        this.HideInfoPopup();
        this.HideYesNoPopup();
        Singletons.menu.HideMenu(this);
    }
}
