/*
 * End-of-story screen that waits for any button and then opens the main menu after 0.1 s. Input is
 * read in a pre-input hook. From the first press on, every update is consumed and the input
 * controller is stopped.
 */
using UnityEngine;
using TelmeTra;

public class StoryEndMenu : AbstractMenu
{
    /// <summary>
    /// Set on the first press and never reset, so the delay timer starts only once.
    /// </summary>
    private bool isExiting;
    private TimerWrapper delayTimer;

    public StoryEndMenu()
	{
	}

    protected override void Awake()
    {
        base.Awake();
        delayTimer = new TimerWrapper();
    }
    protected override void Start()
    {
        base.Start();
        RegisterToInput();
    }
    protected override void OnDestroy()
    {
        // Cancels a pending delay so its callback does not run after destruction.
        delayTimer.SafeCancel();
        base.OnDestroy();
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);
        InputController.RegisterToPreInputUpdate(OnPreInputUpdate, assignedPriority, ownerLocalPlayerId);
    }
    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();
        InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
    }
    private void OnPreInputUpdate(InputController.InputLoopEventData data)
    {
        if (isExiting)
        {
            data.FullyConsumeAndSkipNextUpdate();
            Singletons.inputController.Stop();
            return;
        }

        if (data.rawInput.GetAnyButtonDown())
        {
            isExiting = true;
            delayTimer.StartAutoTimer(0.1f, delegate ()
            {
                // The check is made before ShowMainMenu runs. When this screen was not the current
                // main menu, it is hidden explicitly afterwards.
                bool wasEndScreenMenuOpen = Singletons.menu.currentMainMenu == this;
                Singletons.menu.ShowMainMenu(EMenu.MainMenu);
                if (!wasEndScreenMenuOpen)
                {
                    Singletons.menu.HideMenu(this);
                }
            }, true);
            data.FullyConsumeAndSkipNextUpdate();
            Singletons.inputController.Stop();
        }
    }
}
