/*
 * Full-screen collectibles menu. Awake creates its panel from a prefab, and Start gives the panel
 * focus. Unless it was opened from the pause menu, Start also pauses the game, pauses vibration
 * and adds the pause audio snapshot. While open, it raises the input controller's maximum priority
 * to its own before each input update. The cancel button closes it: Close undoes the pausing it
 * did, runs the closed callback, reopens the pause menu when that is where it came from, and hides
 * itself.
 */
using UnityEngine;
using TelmeTra;

public class CollectiblesMenu : AbstractMenu
{
	public RectTransform container;
	public GameObject    panelPrefab;

    public bool isInTransition { get; private set; }

	public CollectiblesPanel panel
	{
		get; private set;
	}

	private InputPoller inputPoller;
	private bool wasInPlayMode;
	private bool adjustInputMode;
	private bool wasCalledFromPauseMenu;

    private System.Action onClosedCallback;

    public CollectiblesMenu() : base(true, true, false)
    {
    }

    protected override void Awake()
	{
        isInTransition = false;

        // The panel has to exist before base.Awake, because the custom input order set just below
        // refers to it.
        GameObject panelObj = Object.Instantiate(panelPrefab, container.position, Quaternion.identity,
                                                 container);

		panel = panelObj.GetComponentInHierarchy<CollectiblesPanel>();

		panelObj.GetComponent<RectTransform>().AnchorsToCorners();

        // The panel is listed before the menu in the custom input order.
        data.customInputOrder = new MenuComponent[2] { panel, this };

		base.Awake();
	}

    public override void Init(object info)
    {
        base.Init(info);

        if(info is Info castedInfo)
        {
            wasCalledFromPauseMenu = castedInfo.isCalledFromPauseMenu;
            onClosedCallback = castedInfo.onClosed;
        }
        else
        {
            wasCalledFromPauseMenu = false;
            onClosedCallback = null;
        }
    }

    protected override void Start()
	{
		base.Start();

		// The earlier input mode is saved here so that Unpause in Close can restore it. With no
		// poller, adjustInputMode stays false and Close leaves the input mode alone.
		inputPoller = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
		if (inputPoller != null)
		{
			wasInPlayMode = inputPoller.IsInPlayMode();
			adjustInputMode = wasInPlayMode;
		}
		else
		{
			adjustInputMode = false;
		}

        // Will be unpaused in the pause menu
        if (!wasCalledFromPauseMenu)
        {
            Singletons.joystickVibration.PauseVibration();
            Singletons.gameMode.Pause(true, null);

            Singletons.audio.AddSnapshotTransition(EAudioSnapshot.PauseMenu, 0.5f, 15);
        }

		if (panel != null)
		{
			panel.TakeFocus();
		}
	}

	protected override void OnDestroy()
	{
		if (panel != null)
		{
			panel.YieldFocus();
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
        InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);

        base.UnregisterInputListeners_Internal();
    }

    private void OnPreInputUpdate(InputController.InputLoopEventData data)
    {
        // Runs before each input update, so the controller's maximum priority is reset to this
        // menu's priority on every loop while the menu listens.
        Singletons.inputController.SetMaximumPriority(GetInputPriority());
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            // Acts only on the press, and the event is consumed before closing.
            e.FullyConsume(-1, true, false);
            Close();
        }
    }

    public void Close(System.Action onPauseStateChanged = null)
	{
        // isInTransition is set on the first call and never cleared, so later cancels or calls to
        // Close do nothing.
        if (isInTransition)
        {
            return;
        }
        isInTransition = true;
		if (!wasCalledFromPauseMenu)
		{
			Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.PauseMenu, false, 0.25f);
            
            Singletons.joystickVibration.ResumeVibration();
            Singletons.gameMode.Unpause(adjustInputMode, onPauseStateChanged, wasInPlayMode);
		}

        // The callback runs at most once, because the field is cleared here.
        LightfallUtilities.SafeInvokeAndNull(ref onClosedCallback);

        if (wasCalledFromPauseMenu)
        {
            // When opened from the pause menu, the game stayed paused, and the pause menu is shown
            // again before this menu hides.
            Singletons.menu.ShowMenu(EMenu.PauseMenu, null);
        }

        Singletons.menu.HideMenu(this);
	}

    public class Info : MenuInitInfo
    {
        public bool isCalledFromPauseMenu;
        public System.Action onClosed;
    }
}
