/*
 * End-of-run screen: Awake shows the speed-run panel only when the game mode reports a speed run
 * with a positive last run time, and otherwise shows the story panel. In the speed-run case it
 * fills the time labels, judging the run against the stored best. Start registers input, and the
 * pre-input hook then waits for any button press. That press sets isExiting, blocks further input,
 * and starts a short timer that returns to the main menu.
 */
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

public class SpeedrunEndMenu : AbstractMenu {
    public GameObject storyContainer, speedrunContainer;
    public Text endScreenDeaths, endScreenTime, endScreenBestTime, endScreenTitle, txt_difficulty;

    private bool isExiting = false;
    private TimerWrapper delayTimer;

    protected override void Awake() {
        base.Awake();
        delayTimer = new TimerWrapper();
        bool isSpeedRun = Singletons.gameMode.isSpeedRun && Singletons.gameMode.lastRunTime > 0f;
        storyContainer.SetActive(!isSpeedRun);
        speedrunContainer.SetActive(isSpeedRun);
        if (isSpeedRun) {
            endScreenTime.text = Singletons.gameMode.elapsedTimeString;
            txt_difficulty.text = string.Empty;
            // A run counts as a new best when no best exists yet (best at or below zero) or when
            // it is strictly faster; for example, 61000 against 62000 gives "New Best Time", while
            // equal times fall to "Your time".
            if (Singletons.gameMode.lastRunBestTime <= 0f || Singletons.gameMode.lastRunTime < Singletons.gameMode.lastRunBestTime) {
                endScreenTitle.text = "New Best Time: " + LightfallUtilities.FormatMs(Singletons.gameMode.lastRunTime);
                endScreenBestTime.text = "Previous best: " + LightfallUtilities.FormatMs(Singletons.gameMode.lastRunBestTime);
            } else {
                endScreenTitle.text = "Your time: " + LightfallUtilities.FormatMs(Singletons.gameMode.lastRunTime);
                endScreenBestTime.text = "Best: " + LightfallUtilities.FormatMs(Singletons.gameMode.lastRunBestTime);
            }
        }
    }

    protected override void Start() {
        base.Start();
        this.RegisterToInput();
    }

    protected override void OnDestroy() {
        // Cancels a pending return timer so its callback cannot run after this menu is gone.
        delayTimer.SafeCancel();
        base.OnDestroy();
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority) {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToPreInputUpdate(this.OnPreInputUpdate, assignedPriority, ownerLocalPlayerId);
    }
    protected override void UnregisterInputListeners_Internal() {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromPreInputUpdate(this.OnPreInputUpdate);
    }
    private void OnPreInputUpdate(InputController.InputLoopEventData data) {
        // While exiting, every update consumes all input and stops the controller, so extra
        // presses cannot act during the 0.1 second delay.
        if (isExiting) {
            // prevent any more input
            data.FullyConsumeAndSkipNextUpdate(-1);
            Singletons.inputController.Stop(true, true);
            return;
        }
        // press 'select' on any input, or any key, to return to main menu
        if (data.rawInput.GetAnyButtonDown()) {
            isExiting = true;
            delayTimer.StartAutoTimer(0.1f, delegate () {
                // Read before ShowMainMenu changes currentMainMenu; this menu is hidden explicitly
                // only when it was not the current main menu.
                bool shouldClose = (Singletons.menu.currentMainMenu == this);
                Singletons.menu.ShowMainMenu(EMenu.MainMenu, null);
                if (!shouldClose) Singletons.menu.HideMenu(this);
            }, cancelOldTimer: true, type: GameUpdate.ETimerType.Time);
            data.FullyConsumeAndSkipNextUpdate(-1);
            Singletons.inputController.Stop(true, true);
        }
    }
}
