/// <summary>
/// A menu button that names the menu state and panel it opens. It accepts input only while neither
/// its parent MainMenu nor that menu's active panel is transitioning.
/// </summary>
public class MainMenuButton : MenuButton
{
    public EMainMenuState   state;
    public MainMenuPanel    panel;

    public MainMenu parent       { get; private set; }

    public MainMenuButton() : base(false, false, false)
    {
    }

    protected override void Awake()
    {
        base.Awake();

        parent = parentMenu as MainMenu;
    }

    protected override bool CanProcessInput()
    {
        if (!base.CanProcessInput())
        {
            return false;
        }

        if (parent.isInTransition || (parent.active != null && parent.active.isInTransition))
        {
            Singletons.inputController.Stop(true, false);
            return false;
        }

        // Even when idle, input is accepted only if no panel is active or the menu is back in its
        // None state.
        return parent.active == null || parent.state == EMainMenuState.None;
    }
}
