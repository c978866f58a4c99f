/*
 * A confirmation popup. Init sets its labels and attaches the caller's callback; Start switches
 * input to menu mode and registers for OK and cancel, and either press closes the popup. Close
 * unregisters input, restores play mode if the popup left it, hides the menu, and invokes
 * onSelection with true for OK or false for cancel before clearing the event.
 */
using TelmeTra;
using System;
using UnityEngine;
using UnityEngine.UI;

public class YesNoPopup : AbstractMenu
{
    /// <summary>
    /// Cleared after each close, so subscribers run at most once.
    /// </summary>
    public event Action<bool> onSelection;

    public class Info : MenuInitInfo
	{
		public System.Action<bool> callback;
        /// <summary>
        /// Defaults used when Init gets no Info.
        /// </summary>
        public string text = "Are you sure?";
        public string yesText = "Confirm";
        public string noText = "Cancel";
	}

    [SerializeField] private Text textLabel = null;
    [SerializeField] private Text yesLabel = null;
    [SerializeField] private Text noLabel = null;
    [SerializeField] private Image background = null;
    [SerializeField] private Sprite normalBackground = null;
    [SerializeField] private Sprite hardBackground = null;

    private bool wasInPlayMode;

    protected override void Start()
    {
        base.Start();

        InputPoller inputPoller = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
        // Play mode is left, and later restored, only if it was on when the popup opened.
        wasInPlayMode = inputPoller.IsInPlayMode();
        if (wasInPlayMode)
        {
            inputPoller.EnableMenuMode();
        }

        // Keyboard and mouse gets the keyboard setup; any other input mode gets the controller
        // setup.
        if (inputPoller.inputMode == EInputMode.KeyboardMouse)
        {
            OnStartUsingKeyboard();
        }
        else
        {
            OnStartUsingController();
        }

        SetBackgroundAsset();
        RegisterToInput();
    }

    public override void Init(object info)
    {
        base.Init(info);
        // Anything that is not an Info, including null, falls back to the default texts with no
        // callback attached.
        Info poopInfo = info as Info;
        if(poopInfo == null)
        {
            poopInfo = new Info();
        } else {
            onSelection += poopInfo.callback;
        }
        LocalizationUtils.LocalizeFont(ref yesLabel, poopInfo.yesText, "Font_UI-Text");
        LocalizationUtils.LocalizeFont(ref noLabel, poopInfo.noText, "Font_UI-Text");
        LocalizationUtils.LocalizeFont(ref textLabel, poopInfo.text, "Font_UI-Text");
    }

    protected override void OnDestroy()
    {
        // Restores play mode here as well, covering destruction without a call to Close.
        if(wasInPlayMode)
        {
            Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
        }
        base.OnDestroy();
    }

    private void SetBackgroundAsset()
    {
        ELevel level;
        EDifficulty difficulty;
        int checkpoint;
        float time;
        Singletons.saveGame.currentProgressionSlot.GetLastPlayed(out level, out difficulty, out checkpoint, out time);
        Sprite background = difficulty == EDifficulty.Hard ? hardBackground : normalBackground;
        // overrideSprite is used, leaving the Image's own sprite as it was; any difficulty other
        // than Hard gets the normal background.
        this.background.overrideSprite = background;
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);
        InputController.RegisterToPreInputUpdate(OnPreInputUpdate, assignedPriority, this.ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuOk", OnInputOk, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();
        InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
        InputController.UnregisterFromSingleButtonEvent("MenuOk", OnInputOk);
    }
		
    private void OnPreInputUpdate(InputController.InputLoopEventData data)
    {
        // Sets the input controller's maximum priority to this popup's own before each input
        // update.
        Singletons.inputController.SetMaximumPriority(GetInputPriority());
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.FullyConsume(-1, true, false);
            Close(false);
        }
    }

    private void OnInputOk(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.FullyConsume(-1, true, false);
            Close(true);
        }
    }

    /// <summary>
    /// The public close counts as a cancel, so listeners receive false.
    /// </summary>
    public void Close()
    {
        Close(false);
    }

    private void Close(bool confirmed)
    {
        // Input is unregistered first, so no further OK or cancel press reaches Close while the
        // menu hides.
        UnregisterFromInput();
        if (wasInPlayMode)
        {
            Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
        }
        Singletons.menu.HideMenu(this);
        LightfallUtilities.SafeInvokeAndNull(ref onSelection, confirmed);
    }

}
