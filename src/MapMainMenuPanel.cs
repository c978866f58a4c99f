/*
 * Map panel of the main menu that lays out level containers, lets the player move a highlight
 * between unlocked levels with the stick, and starts either a story level or a speed run.
 * SetSpeedRunMode rebuilds the map: it shows only the levels valid for the mode, picks the lowest
 * one as current, wires connections and refreshes the labels. Input handlers share current,
 * currentDifficulty and isCurrentlyAnyPct, which also feed the level info display, the leaderboard
 * and the speed run popups. Popups opened here are kept in fields so each is closed before being
 * reopened and all are closed on destroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;
using System.Collections.Generic;
using System.Linq;

public class MapMainMenuPanel : MainMenuPanel {
    #region CONSTANTS
    public const string LOC_KEY_QUICK_SPEED_RUN = "SpeedRun_QuickPlay";
    public const string LOC_KEY_RACE_GHOST = "SpeedRun_PickGhostToRace";

    public const string LOC_KEY_EXPORT_GHOST = "SpeedRun_ExportGhost";
    public const string LOC_KEY_SHOW_FOLDERS = "SpeedRun_ShowFolders";
    public const string LOC_KEY_EMPTY_IMPORTS = "SpeedRun_EmptyImports";
    public const string LOC_KEY_EMPTY_IMPORTS_CONFIRM = "SpeedRun_EmptyImports_Confirm";
    public const string LOC_KEY_EMPTY_EXPORTS = "SpeedRun_EmptyExports";
    public const string LOC_KEY_EMPTY_EXPORTS_CONFIRM = "SpeedRun_EmptyExports_Confirm";
    /// <summary>
    /// Placeholder replaced by the resolved folder path in the empty-folder confirmation texts.
    /// </summary>
    public const string LOC_TAG_FOLDER_PATH = "{path}";

    
    #endregion

    #region REFERENCES
    /*all level containers but the 'Max' one*/
    public MapLevelContainerUI[] levelContainers = new MapLevelContainerUI[0];

    /*renderer to show the current level info, button prompts, etc*/
    public LevelInfoUI levelInfo;
    public Text difficultyLabel;
    public Text pctLabel;

    #endregion

    #region CUSTOMIZABLE

    /*how much should we accept the angle difference between
     * the pressed direction and the next level in the map?*/
    public float maxInputToleranceAngle = 45;

    /*how long we should wait before
     * accepting the user movement input*/
    public float inputDelayAfterSelection = 0.1f;

    /// <summary>
    /// Menu entries for the speed run popup, built once in Start; their positions are the selection
    /// indices handled in OnSpeedRunListSelectionClosed.
    /// </summary>
    private List<ListSelectionPopup.Item> speedRunItems;

    /// <summary>
    /// Reusable buffers, created with 128, that build the persistent-data folder paths shown in
    /// confirmations.
    /// </summary>
    private BishopStringUtilities.OptimizedSingleString inputStringBuffer;
    private BishopString outputStringBuffer;

    #endregion

    #region VARIABLES
    /// <summary>
    /// Each popup opened by this panel is held here so the matching Hide method can close it; null
    /// when not shown.
    /// </summary>
    private ListSelectionPopup lsPopup;
    private LeaderboardPopup lbPopup;
    private GhostManagerMenu ghostPopup;
    private SpinnerPopup spinnerPopup;
    private YesNoPopup ynPopup;

    /// <summary>
    /// Unscaled time of the last highlight move, used to debounce stick input.
    /// </summary>
    private float lastInputTime;
    #endregion

    #region PROPERTIES
    public bool isSpeedRun { get; private set; }
    public LevelOnMap current { get; private set; }
    public EDifficulty currentDifficulty { get; private set; }
    public bool isCurrentlyAnyPct { get; private set; }
    #endregion

    /// <summary>
    /// Story mode defaults are Normal difficulty and any-percent.
    /// </summary>
    public MapMainMenuPanel() {
        isSpeedRun = false;
        currentDifficulty = EDifficulty.Normal;
        isCurrentlyAnyPct = true;
        speedRunItems = new List<ListSelectionPopup.Item>();
    }

    protected override void Awake() {
        base.Awake();
        inputStringBuffer = new BishopStringUtilities.OptimizedSingleString(128);
        outputStringBuffer = new BishopString(128);
    }

    protected override void Start() {
        base.Start();
        // Items are localized once at start. The export pair is added only when import/export is
        // allowed, and the folders item only when folders can be shown, so item positions depend
        // on those settings.
        speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_QUICK_SPEED_RUN), true));
        speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_RACE_GHOST), true));
        speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_EMPTY_IMPORTS), true));
        if (GhostReplaysManager.IsImportExportAllowed()) {
            speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_EXPORT_GHOST), true));
            speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_EMPTY_EXPORTS), true));
        }
        if (GhostReplaysManager.CanShowFolders()) {
            speedRunItems.Add(new ListSelectionPopup.Item(LocalizationUtils.LocalizeString(LOC_KEY_SHOW_FOLDERS), true));
        }
    }

    protected override void OnDestroy() {
        // Closes every popup this panel opened so none outlives it.
        HideSpeedRunListSelection();
        HideLeaderboardPopup();
        HideGhostManagerPopup();
        HideSpinnerPopup();
        HideYesNoPopup();
        base.OnDestroy();
    }

    /// <summary>
    /// Linear search that returns the first non-null container for level, or null.
    /// </summary>
    public MapLevelContainerUI GetLevel(ELevel level) {
        for (int i = 0; i < levelContainers.Length; i++) {
            if (levelContainers[i] == null) { continue; }
            if (levelContainers[i].level == level) {
                return levelContainers[i];
            }
        }
        return null;
    }

    #region CONTROL
    public void SetSpeedRunMode(bool isSpeedRun) {
        this.isSpeedRun = isSpeedRun;

        if (this.isSpeedRun) {
            // Speed runs start on Hard and story on Normal; any difficulty picked with the tabs is
            // replaced on each mode switch.
            currentDifficulty = EDifficulty.Hard;
        } else {
            currentDifficulty = EDifficulty.Normal;
        }
        levelInfo.SetSpeedRunMode(isSpeedRun);
        // Rebuilding the map also moves current to the lowest valid level and highlights it.
        RefreshAllLevels();
        RefreshDifficultyLabel();
        RefreshAnyPctLabel();
    }

    #endregion

    #region INPUT

    protected override void RegisterInputListeners_Internal(int assignedPriority) {

        InputController.RegisterToAxisEvent(this.OnInputAxis, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPageUp", OnInputPageUp, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPageDown", OnInputPageDown, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuNextTab", OnInputNextTab, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuPreviousTab", OnInputPrevTab, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuExtraAction", OnInputExtraAction, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuOk", OnInputOk, assignedPriority, ownerLocalPlayerId);

        base.RegisterInputListeners_Internal(assignedPriority);
    }

    protected override void UnregisterInputListeners_Internal() {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromAxisEvent(this.OnInputAxis);
        InputController.UnregisterFromSingleButtonEvent("MenuPageUp", OnInputPageUp);
        InputController.UnregisterFromSingleButtonEvent("MenuPageDown", OnInputPageDown);
        InputController.UnregisterFromSingleButtonEvent("MenuNextTab", OnInputNextTab);
        InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab", OnInputPrevTab);
        InputController.UnregisterFromSingleButtonEvent("MenuExtraAction", OnInputExtraAction);
        InputController.UnregisterFromSingleButtonEvent("MenuOk", OnInputOk);
    }

    protected override bool CanProcessInput() {
        // With no selected level the map has nothing to act on, so all map input is refused.
        if (current == null) { return false; }
        return base.CanProcessInput();
    }

    private void OnInputAxis(
        AxisInputEvent e
    ) {
        if (!CanProcessInput()) { return; }

        // For inputDelayAfterSelection seconds after a move, stick input is swallowed so one held
        // push moves one step; unscaled time keeps this independent of Time.timeScale.
        if (Time.unscaledTime < lastInputTime + inputDelayAfterSelection) {
            e.ConsumeAllInputs(-1, false, true, false);
            return;
        }

        AxisInputData inputAxisX = e.GetInput(EInputMapCategory.Menus, "MenuAxisX");
        AxisInputData inputAxisY = e.GetInput(EInputMapCategory.Menus, "MenuAxisY");
        if (inputAxisX == null || inputAxisY == null) { return; }

        Vector2 dir = new Vector2(
            inputAxisX.value,
            inputAxisY.value
        );

        // Squared dead zone compared with sqrMagnitude, which avoids a square root: (0.1, 0.15)
        // gives 0.0325 < 0.04 and is ignored, while (0.3, 0) gives 0.09 and is used.
        float remapped_deadZone = 0.2f * 0.2f;
        if (dir.sqrMagnitude < remapped_deadZone) { return; }

        // Input is consumed whenever a neighbour exists in that direction, even a locked one, so a
        // locked level absorbs the press without moving the highlight.
        LevelOnMap next = current.GetNext(dir);
        if (next == null) {
            return; // invalid direction
        } else {
            e.ConsumeAllInputs(-1, false, true, false);
        }

        if (next.isUnlocked) {
            current.StopHighlight();
            current = next;
            current.Highlight();
            levelInfo.RefreshInfoForLevel(current.level, currentDifficulty, isCurrentlyAnyPct);
            lastInputTime = Time.unscaledTime;
        }
    }

    private void OnInputOk(SingleButtonInputEvent e) {
        if (!CanProcessInput()) { return; }

        if (e.IsButtonDown()) {
            e.FullyConsumeAndSkipNextUpdate(-1, true, false);
            // In speed run mode OK opens the option list; otherwise it starts the highlighted
            // level as a story level.
            if (isSpeedRun) {
                DisplaySpeedRunListSelection();
            } else {
                menu.PlayStoryLevel(current.level, currentDifficulty);
            }
        }
    }

    protected override void OnButtonCancel(SingleButtonInputEvent data) {
        // Uses the base check rather than the override so cancel still works when no level is
        // selected.
        if (!base.CanProcessInput()) { return; }
        if (data.IsButtonDown()) {
            if (current != null) current.StopHighlight();
            data.FullyConsumeAndSkipNextUpdate(-1, true, false);
            menu.SetFocusBackOnMainMenu();
        }
    }

    private void OnInputExtraAction(SingleButtonInputEvent e) {
        if (!CanProcessInput()) { return; }
        if (current == null) { return; }

        if (e.IsButtonDown()) {
            // Opens the friends leaderboard for the highlighted level with the current difficulty
            // and percentage filter.
            Singletons.menu.ShowMenu(
                EMenu.LeaderboardPopup, new LeaderboardPopup.Info {
                    localPlayerId = ownerLocalPlayerId,
                    filter = ELeaderboardFilter.Friends,
                    level = current.level,
                    difficulty = currentDifficulty,
                    isAnyPercent = isCurrentlyAnyPct
                }
            );
            e.Consume(true);
        }
    }

    private void OnInputNextTab(SingleButtonInputEvent e) {
        LoopDifficulty(+1, e);
    }

    private void OnInputPrevTab(SingleButtonInputEvent e) {
        LoopDifficulty(-1, e);
    }

    /// <summary>
    /// Both page buttons toggle the same flag.
    /// </summary>
    private void OnInputPageUp(SingleButtonInputEvent e) {
        ToggleAnyPercent(e);
    }

    private void OnInputPageDown(SingleButtonInputEvent e) {
        ToggleAnyPercent(e);
    }

    private void LoopDifficulty(int add, SingleButtonInputEvent e) {
        if (!CanProcessInput()) { return; }
        if (e.IsButtonDown()) {
            // Wraps through the enum by position as (value + add) % count. The C# remainder keeps
            // the dividend's sign, so stepping back from value 0 gives -1, which is mapped to
            // Hard.
            EDifficulty[] values = (EDifficulty[])System.Enum.GetValues(typeof(EDifficulty));
            int newValue = ((int)currentDifficulty + add) % values.Length;
            if (newValue < 0) {
                currentDifficulty = EDifficulty.Hard;
            } else {
                currentDifficulty = (EDifficulty)newValue;
            }
            levelInfo.RefreshInfoForLevel(current.level, currentDifficulty, isCurrentlyAnyPct);
            RefreshDifficultyLabel();
            e.Consume(true);
        }
    }

    private void ToggleAnyPercent(SingleButtonInputEvent e) {
        // Toggling works only while the percentage label is shown, which RefreshAnyPctLabel allows
        // just in speed run mode with same-percentage ghosts enabled.
        if (pctLabel == null || !pctLabel.isActiveAndEnabled) {
            return;
        }
        if (!CanProcessInput()) { return; }
        if (e.IsButtonDown()) {
            isCurrentlyAnyPct = !isCurrentlyAnyPct;
            RefreshAnyPctLabel();
            e.Consume(true);
        }
    }

    #endregion

    #region REFRESH INTERNAL

    private void RefreshAllLevels() {
        // ELevel.Max is the starting minimum, so the smallest valid level becomes current; current
        // keeps its earlier value if nothing qualifies.
        ELevel minLevelSeen = ELevel.Max;
        for (int i = 0; i < levelContainers.Length; i++) {
            if (levelContainers[i] == null) { continue; }
            bool isValid = true;
            // A level is valid when config data exists and it fits the mode: speed run mode needs
            // CanSpeedRun, and story mode excludes speed-run-exclusive levels.
            LevelConfigData data = ELevelsMap.GetData(levelContainers[i].level);
            if (data == null) {
                isValid = false;
            } else {
                if (this.isSpeedRun) {
                    // exclude levels that cannot be speed runned
                    if (!data.CanSpeedRun()) {
                        isValid = false;
                    }
                } else {
                    // exclude levels that are only speed runs
                    if (data.IsSpeedRunExclusive()) {
                        isValid = false;
                    }
                }

                if (isValid) {
                    // Validity also requires a spawned object and a LevelOnMap on the container;
                    // missing either hides it.
                    levelContainers[i].SpawnPrefab();
                    if (levelContainers[i].spawnedObject != null) {
                        levelContainers[i].spawnedObject.SetActive(true);
                        if (levelContainers[i].obj != null) {
                            if (levelContainers[i].level < minLevelSeen) {
                                minLevelSeen = levelContainers[i].level;
                                current = levelContainers[i].obj;
                            }
                        } else {
                            isValid = false;
                        }
                    } else {
                        isValid = false;
                    }
                }
            }

            // if we reached this point and "isValid" is still false, disable
            if (!isValid) {
                if (levelContainers[i].spawnedObject != null) {
                    levelContainers[i].spawnedObject.SetActive(false);
                }
            }
        }

        // iterate a second time so we can initialize the level's connections (only the active ones).
        for (int i = 0; i < levelContainers.Length; i++) {
            // Second pass runs after every container has been shown or hidden, and initializes
            // connections only for the active ones.
            if (levelContainers[i] != null) {
                if (levelContainers[i].spawnedObject != null && levelContainers[i].spawnedObject.activeSelf) {
                    if (levelContainers[i].obj != null) {
                        levelContainers[i].obj.InitFromContainer(levelContainers[i], maxInputToleranceAngle, isSpeedRun);
                    }
                }
            }
        }

        // Highlight and level info follow the chosen level; if current is still null, nothing is
        // highlighted.
        if (current != null) {
            current.Highlight();
            levelInfo.RefreshInfoForLevel(current.level, currentDifficulty, isCurrentlyAnyPct);
        }
    }

    private void RefreshDifficultyLabel() {
        if (difficultyLabel != null) {
            string loc;
            switch (currentDifficulty) {
            case EDifficulty.Normal: loc = "Difficulty_Normal"; break;
            case EDifficulty.Hard: loc = "Difficulty_Hard"; break;
            // Any other difficulty falls back to the mode's default label.
            default: loc = isSpeedRun ? "Difficulty_Hard" : "Difficulty_Normal"; break;
            }

            LocalizationUtils.LocalizeText(
                ref difficultyLabel,
                loc,
                "Font_UI-Text"
            );
        }
    }

    private void RefreshAnyPctLabel() {
        if (pctLabel != null) {
            if (isSpeedRun) {
                // The percentage label is shown only in speed run mode when the config limits
                // ghosts to the same percentage; otherwise its container is hidden.
                if (SpeedRunConfig.GetData().showGhostsForTheSamePercentageOnly) {
                    SetPctLabelActive(true);
                    LocalizationUtils.LocalizeText(
                        ref pctLabel,
                        isCurrentlyAnyPct ? "Difficulty_AnyPct" : "Difficulty_100Pct",
                        "Font_UI-Text"
                    );
                } else {
                    SetPctLabelActive(false);
                }
            } else {
                SetPctLabelActive(false);
            }
        }
    }

    private void SetPctLabelActive(bool isActive) {
        // Hides the label's parent when it has one, so the surrounding object goes with it; a
        // label at the root hides itself.
        var prnt = pctLabel.transform.parent ?? pctLabel.transform;
        prnt.gameObject.SetActive(isActive);
    }
    #endregion

    #region SPEED RUN
    private void DisplaySpeedRunListSelection() {
        // Closes any previous list first so only one is open.
        HideSpeedRunListSelection();
        lsPopup = (ListSelectionPopup)Singletons.menu.ShowMenu(
            EMenu.ListSelectionPopup,
            new ListSelectionPopup.Info {
                localPlayerId = ownerLocalPlayerId,
                items = speedRunItems,
                confirm = LocalizationUtils.LocalizeString("Generic_Ok"),
                cancel = LocalizationUtils.LocalizeString("Generic_Cancel"),
                callback = OnSpeedRunListSelectionClosed
            }
        );
    }

    private void HideSpeedRunListSelection() {
        if (lsPopup != null) {
            lsPopup.Close(-1);
            lsPopup = null;
        }
    }

    private void DisplayLeaderboardPopup(LeaderboardPopup.Info data) {
        HideLeaderboardPopup();
        lbPopup = (LeaderboardPopup)Singletons.menu.ShowMenu(EMenu.LeaderboardPopup, data);
    }

    private void HideLeaderboardPopup() {
        if (lbPopup != null) {
            lbPopup.ClosePopup();
            lbPopup = null;
        }
    }

    private void DisplayGhostManagerPopup(bool isExportMode=false) {
        if (isExportMode) {
            if (!GhostReplaysManager.IsImportExportAllowed()) {
                return;
            }
        }
        HideGhostManagerPopup();
        ghostPopup = (GhostManagerMenu)Singletons.menu.ShowMenu(
            EMenu.GhostManager,
            new GhostManagerMenu.Info {
                localPlayerId = ownerLocalPlayerId,
                level = current.level,
                difficulty = currentDifficulty,
                isAnyPct = isCurrentlyAnyPct,
                showOnlyGhostsOfSamePercentage = SpeedRunConfig.GetData().showGhostsForTheSamePercentageOnly,
                isExporting = isExportMode
            }
        );
    }

    private void HideGhostManagerPopup() {
        if (ghostPopup != null) {
            ghostPopup.Close();
            ghostPopup = null;
        }
    }

    private void DisplaySpinnerPopup() {
        HideLeaderboardPopup();
        spinnerPopup =(SpinnerPopup)Singletons.menu.ShowMenu(EMenu.SpinnerPopup, null);
    }

    private void HideSpinnerPopup() {
        if (spinnerPopup != null) {
            Singletons.menu.HideMenu(spinnerPopup);
            spinnerPopup = null;
        }
    }

    private void DisplayYesNoPopup(string text, System.Action<bool> onConfirmed) {
        HideYesNoPopup();
        ynPopup = (YesNoPopup)Singletons.menu.ShowMenu(
            EMenu.YesNoPopup,
            new YesNoPopup.Info {
                localPlayerId = ownerLocalPlayerId,
                text = text,
                yesText = LocalizationUtils.LocalizeString("Generic_Ok"),
                noText = LocalizationUtils.LocalizeString("Generic_Cancel"),
                callback = onConfirmed
            }
        );
    }

    private void HideYesNoPopup() {
        if (ynPopup != null) {
            ynPopup.Close();
            ynPopup = null;
        }
    }

    private void OnSpeedRunListSelectionClosed(int selection) {
        // A negative selection does nothing. Cases are item indices into speedRunItems; 0 and any
        // unmatched index start a quick speed run.
        if (selection < 0) { return; }

        switch (selection) {
        case 1: DisplayGhostManagerPopup(); break;
        case 2:
            // Resolves the import folder under persistent data into outputStringBuffer; the
            // confirmation appears only when that succeeds, and the folder is emptied only on
            // confirm.
            inputStringBuffer.Recycle("GhostReplays/Imports/");
            if (SaveGameManager.AppendToPersistentData(inputStringBuffer, ref outputStringBuffer)) {
                DisplayYesNoPopup(
                    LocalizationUtils.LocalizeString(LOC_KEY_EMPTY_IMPORTS_CONFIRM).Replace(LOC_TAG_FOLDER_PATH, outputStringBuffer.ToString()),
                    (confirm) => { if(confirm) GhostReplaysManager.EmptyImportFolder(); }
                );
            }
            break;
        case 3: DisplayGhostManagerPopup(isExportMode: true); break;
        case 4:
            inputStringBuffer.Recycle(GhostReplaysManager.GHOST_EXPORT_FOLDER);
            if (SaveGameManager.AppendToPersistentData(inputStringBuffer, ref outputStringBuffer)) {
                DisplayYesNoPopup(
                    LocalizationUtils.LocalizeString(LOC_KEY_EMPTY_EXPORTS_CONFIRM).Replace(LOC_TAG_FOLDER_PATH, outputStringBuffer.ToString()),
                    (confirm) => { if(confirm) GhostReplaysManager.EmptyExportFolder(); }
                );
            }
            break;
        case 5: GhostReplaysManager.DisplayImportExportFolders(); break;
        case 0: default: StartQuickPlaySpeedRun(); break;
        }
    }

    private void StartQuickPlaySpeedRun() {
        // Clears all popups before the spinner appears; with no selected level it stops after
        // clearing.
        HideSpeedRunListSelection();
        HideLeaderboardPopup();
        HideGhostManagerPopup();
        HideSpinnerPopup();
        HideYesNoPopup();
        if (current == null) { return; }
        DisplaySpinnerPopup();
        // Ghost lookup waits until the save data is loaded.
        Singletons.saveGame.WaitUntilLoaded(() => {
            // check: "is full speed run?"
            bool isFullSpeedRun = ELevelsMap.IsFullSpeedRun(current.level);
            bool isAnyPercent;
            // Prefers ghosts matching the selected percentage, then the opposite one; isAnyPercent
            // follows whichever ghost is used, or the selection when none exists.
            if (isFullSpeedRun) {
                // if we should check for full speed run, get the full speed run ghost...
                GhostCollection g = Singletons.saveGame.stats.GetFullSpeedRunGhosts(this.currentDifficulty, this.isCurrentlyAnyPct);
                if (!g.HasValidData()) {
                    // if we don't have one from this exact selection...
                    // check for other options (100% could give us a 100%... but if we're at 50/50... 100 doesn't give us a time)
                    g = Singletons.saveGame.stats.GetFullSpeedRunGhosts(this.currentDifficulty, !this.isCurrentlyAnyPct);
                    if (g.HasValidData()) {
                        GhostReplaysManager.SetRivalsForFullSpeedRun(g);
                        isAnyPercent = g.IsAnyPercent();
                    } else {
                        GhostReplaysManager.SetRivalsForFullSpeedRun(null);
                        isAnyPercent = this.isCurrentlyAnyPct;
                    }
                } else {
                    // found!!
                    GhostReplaysManager.SetRivalsForFullSpeedRun(g);
                    isAnyPercent = g.IsAnyPercent();
                }
            } else {
                // if it's #only a level speed run#, get that ghost...
                GhostDataForLevel gh = Singletons.saveGame.GetGhostForLevel(current.level, this.currentDifficulty, this.isCurrentlyAnyPct);
                if (gh.HasGhostData()) {
                    GhostReplaysManager.SetRival(gh);
                    isAnyPercent = gh.IsAnyPercent();
                } else {
                    // if we don't have one from this exact selection...
                    // check for other options (100% could give us a 100%... but if we're at 50/50... 100 doesn't give us a time)
                    gh = Singletons.saveGame.GetGhostForLevel(current.level, this.currentDifficulty, !this.isCurrentlyAnyPct);
                    if (gh.HasGhostData()) {
                        GhostReplaysManager.SetRival(gh);
                        isAnyPercent = gh.IsAnyPercent();
                    } else {
                        GhostReplaysManager.SetRivalsForFullSpeedRun(null);
                        isAnyPercent = this.isCurrentlyAnyPct;
                    }
                }
            }

            LoadLevelInfo info;
            if (isFullSpeedRun) {
                // A full speed run starts at the level GetNextSpeedRunLevel returns from
                // ELevel.A0Prologue; a null result leaves a default LoadLevelInfo.
                LevelConfigData next = ELevelsMap.GetNextSpeedRunLevel(ELevel.A0Prologue, false, false);
                info = next != null ? new LoadLevelInfo(next.Level()) : new LoadLevelInfo();
            } else {
                info = new LoadLevelInfo(current.level);
            }
            // logicAnyPct: if we know no one is AnyPct -> set logicAnyPct to FALSE
            Singletons.gameMode.SetGameMode(currentDifficulty, true, !isFullSpeedRun, !isAnyPercent);
            // Once the game starts, the spinner and the main menu are hidden.
            Singletons.gameMode.StartGame(info, () => {
                HideSpinnerPopup();
                Singletons.menu.HideMenu(Singletons.menu.currentMainMenu);
            });
        });
    }

    #endregion
}
