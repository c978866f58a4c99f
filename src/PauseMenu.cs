/*
 * Pause screen: on Start it pauses the game mode and controller vibration and applies the pause
 * audio snapshot. Each button click is routed to resume, kill at the last checkpoint, restart the
 * level, open options or collectibles, or return to the main menu. Close undoes the pause side
 * effects and unpauses. Restart and main menu first show a blocker menu and load a level, and call
 * Close only once the fade to black completes. While unpausing or fading, isInTransition makes
 * every click handler return and makes the pre-input hook swallow all input. Hovering a button
 * slides an arrow to the anchor that matches the button's index in the buttons array and recolors
 * the button's text.
 */
using System;
using TelmeTra;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenu : AbstractMenu
{
    public MenuButton resumeButton;
    public MenuButton lastCheckpointButton;
    public MenuButton restartLevelButton;
    public MenuButton optionsButton;
    public MenuButton collectiblesButton;
    public MenuButton mainMenuButton;
    public MenuButton cheatMenuButton;
    public RectTransform arrow;
    /// <summary>
    /// Indexed by position in the buttons array (0 resume through 5 main menu), so it must line up
    /// with that order.
    /// </summary>
    public RectTransform[] arrowAnchors;
    public Text feedbackText;

    #region Difficulty Assets
    [Header("Difficulty Assets")]
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    #endregion

    public PauseMenu() : base(false, true, false) { hasConsumedInitialInput = false; }
    
    private MenuButton[] buttons;
    private DG.Tweening.Tweener arrowTween;
    private bool isFadingToMainMenu;
    private bool isUnpausing;
    private bool hasConsumedInitialInput;

    /// <summary>
    /// Set by Close, restart and main menu, and never cleared here, so the menu stays in transition
    /// until it is hidden and destroyed.
    /// </summary>
    public bool isInTransition { get { return isFadingToMainMenu || isUnpausing; } }

    // Use this for initialization
    protected override void Start()
    {
        base.Start();

        resumeButton.onClick += OnResumeClick;
        lastCheckpointButton.onClick += OnLastCheckpointClick;
        restartLevelButton.onClick += OnRestartLevelClick;
        optionsButton.onClick += OnOptionsClick;
        mainMenuButton.onClick += OnMainMenuClick;
        if(collectiblesButton != null)
            collectiblesButton.onClick += OnCollectiblesClick;

        // The fixed order here decides which arrowAnchors entry OnHover uses. collectiblesButton
        // may be null, which is why both loops skip null entries.
        buttons = new MenuButton[6];

        if (cheatMenuButton != null)
        {
            cheatMenuButton.Disable();
            cheatMenuButton.gameObject.SetActive(false);
        }

        buttons[0] = resumeButton;
        buttons[1] = lastCheckpointButton;
        buttons[2] = restartLevelButton;
        buttons[3] = optionsButton;
        buttons[4] = collectiblesButton;
        buttons[5] = mainMenuButton;

        for (int b = 0; b < buttons.Length; ++b)
        {
            if (buttons[b] == null) continue;

            buttons[b].onHover += OnHover;
            buttons[b].onHoverExit += OnHoverExit;
            UpdateButtonColor(buttons[b]);
        }

        // The resume button starts as the hovered one.
        resumeButton.Hover(false);

        Singletons.joystickVibration.PauseVibration();
        Singletons.gameMode.Pause(true, null);
        // This snapshot stays applied while options or collectibles are open, because those
        // handlers hide the menu without calling Close; Close removes it.
        Singletons.audio.AddSnapshotTransition(EAudioSnapshot.PauseMenu, 0.5f, 15);
        
        Destroy(feedbackText);
    }

    protected override void OnDestroy()
    {
        // Stops any running arrow tween so its setter no longer writes to the arrow once this menu
        // is gone.
        if (arrowTween != null) arrowTween.Kill();

        if (resumeButton != null) resumeButton.onClick -= OnResumeClick;
        if (lastCheckpointButton != null) lastCheckpointButton.onClick -= OnLastCheckpointClick;
        if (restartLevelButton != null) restartLevelButton.onClick -= OnRestartLevelClick;
        if (optionsButton != null) optionsButton.onClick -= OnOptionsClick;
        if (mainMenuButton != null) mainMenuButton.onClick -= OnMainMenuClick;

        for (int b = 0; b < buttons.Length; ++b)
        {
            if (buttons[b] == null) continue;

            buttons[b].onHover -= OnHover;
            buttons[b].onHoverExit -= OnHoverExit;
        }

        base.OnDestroy();
    }
    
    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToPreInputUpdate(OnPreInputUpdate, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
    }

    private void OnPreInputUpdate(InputController.InputLoopEventData data)
    {
        // During a transition, each pre-input update consumes the frame's input and stops the
        // input controller before doing anything else.
        if (isInTransition)
        {
            data.FullyConsume(-1, false, true, false);
            Singletons.inputController.Stop(true, true);
            return;
        }

        // With a generic controller, the MenuCancel input found on the first update is consumed
        // once. Other input modes only mark the step done, without consuming anything.
        if (data.rawInput.inputMode == EInputMode.GenericController)
        {
            if (!hasConsumedInitialInput)
            {
                var cancelButton = data.buttons.GetInput(EInputMapCategory.Menus, "MenuCancel");
                if (cancelButton != null)
                {
                    cancelButton.Consume(true);
                }

                hasConsumedInitialInput = true;
            }
        }
        else
        {
            hasConsumedInitialInput = true;
        }
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        // Acts only on the press edge: it consumes the event, stops the controller and resumes
        // play.
        if (e.IsButtonDown())
        {
            e.FullyConsume(-1, true, false);
            Singletons.inputController.Stop(true, true);
            Close();
        }
    }

    private void UpdateButtonColor(MenuButton button)
    {
        var text = button.GetComponentInChildren<Text>();

        if (text != null)
        {
            // A hovered button always uses hoverColor. Otherwise the text is hardColor when the
            // game mode difficulty is Hard and normalColor for any other difficulty.
            if (button.isHover)
            {
                text.color = hoverColor;
            }
            else
            {
                text.color = (Singletons.gameMode.difficulty == EDifficulty.Hard) ? hardColor : normalColor;
            }
        }
    }

    private void OnHoverExit(MenuButton button)
    {
        UpdateButtonColor(button);
    }

    private void OnHover(MenuButton button)
    {
        // Kills the previous tween first, so two tweens never drive the arrow position at once.
        if (arrowTween != null) arrowTween.Kill();
        
        var index = Array.IndexOf(buttons, button);

        // A button not in the array returns before the sound, the arrow move and the recolor.
        if (index == -1)
        {
            return;
        }
        else
        {
            Singletons.audio.PlaySound("UI_Navigation");
        }

        var anchor = arrowAnchors[index];

        // Moves the arrow to the anchor over 0.1 seconds. SetUpdate(true) makes the tween ignore
        // Time.timeScale.
        arrowTween = DOTween.To(
                getter:  () => { return arrow.transform.position; },
                setter:  (newPos) => { arrow.transform.position = newPos; },
                endValue:   anchor.position,
                duration:   0.1f)
            .SetUpdate(isIndependentUpdate: true);

        UpdateButtonColor(button);
    }

    private void OnResumeClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        Close();
    }

    private void OnLastCheckpointClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        // Passes the kill action to Unpause as its pause-state callback instead of calling it
        // directly.
        Close(Singletons.noxState.Kill);
    }

    private void OnRestartLevelClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        // Set before the load starts, so further clicks and input are blocked until the reload
        // closes this menu.
        isUnpausing = true;
        Singletons.menu.ShowMenu(EMenu.Blocker);
        Singletons.voiceOverPlayer.StopCurrentSequence();
        Singletons.audio.StopAllOfSound("Prologue");

        // Speed runs reset rival ghosts and progression. A full run also prepares the ghost and
        // the game mode to reload the full speed-run level; a single-level run skips that.
        if (Singletons.gameMode.isSpeedRun)
        {
            GhostReplaysManager.RematchRival();

            if (Singletons.speedRunProgression != null)
            {
                Singletons.speedRunProgression.PrepareToRestartLevel();
            }

            if (!Singletons.gameMode.isSingleLevel)
            {
                if (Singletons.ghost != null)
                {
                    Singletons.ghost.PrepareToReloadFullSpeedRunLevel();
                }

                Singletons.gameMode.PrepareToReloadFullSpeedRunLevel();
            }
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.PrepareForLevelReload();
        }

        // Reloads the current level. The menu closes only after the fade to black, and the close
        // callback hides the blocker shown above.
        Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(Singletons.levelManager.currentLevel), false, onFadeBlackComplete: () => {
            Close(() => {
                Singletons.menu.HideMenu(EMenu.Blocker);
            });
        });
    }

    private void OnOptionsClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        // Options replace this menu without Close, so the game stays paused and vibration stays
        // stopped.
        Singletons.menu.ShowMenu(EMenu.OptionsMenu);
        Singletons.menu.HideMenu(this);
    }

    private void OnCollectiblesClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        // The collectibles menu is told it was opened from the pause menu and which local player
        // owns it.
        Singletons.menu.ShowMenu(EMenu.Collectibles, new CollectiblesMenu.Info()
        {
            localPlayerId = ownerLocalPlayerId,
            isCalledFromPauseMenu = true,
            onClosed = null,
        });

        Singletons.menu.HideMenu(this);
    }

    private void OnMainMenuClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        isFadingToMainMenu = true;
        Singletons.menu.ShowMenu(EMenu.Blocker);
        Singletons.voiceOverPlayer.StopCurrentSequence();
        Singletons.audio.StopAllOfSound("Prologue");
        GhostReplaysManager.StopRematchingRival();

        if (Singletons.noxState != null)
        {
            Singletons.noxState.PrepareForLevelReload();
        }

        // A default LoadLevelInfo is passed here, unlike restart. Close is told not to switch the
        // input mode to play.
        Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(), false, onFadeBlackComplete: () => {
            Close(() =>
            {
                Singletons.menu.HideMenu(EMenu.Blocker);
            }, setInputmodeToPlay: false);
        });
    }

    private void OnCheatMenuClick(MenuButton obj)
    {
        if (isInTransition)
        {
            return;
        }

        Singletons.menu.ShowMenu(EMenu.CheatMenu);
    }

    /// <summary>
    /// Hides this menu, fades the pause snapshot out over 0.25, resumes vibration and unpauses.
    /// setInputmodeToPlay goes to Unpause as both its first and third argument.
    /// </summary>
    private void Close(System.Action onPauseStateChanged = null, bool setInputmodeToPlay = true)
    {
        isUnpausing = true;
        Singletons.menu.HideMenu(this);
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.PauseMenu, false, 0.25f);
        Singletons.joystickVibration.ResumeVibration();
        Singletons.gameMode.Unpause(setInputmodeToPlay, onPauseStateChanged, setInputmodeToPlay);
    }
}
