/*
 * Menu that, while its input listeners are registered, caps the controller at its own input
 * priority before every input update and stops it.
 */
using TelmeTra;

public class SpinnerPopup : AbstractMenu
{
    public SpinnerPopup() : base(false, true, false)
    {
    }

#region InputEvent

    protected override void                 RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        // Removed again in the unregister method, so the hook lives only while listeners are
        // registered.
        InputController.onPreInputUpdateLoop += OnPreInputUpdateLoop;
    }
    protected override void                 UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.onPreInputUpdateLoop -= OnPreInputUpdateLoop;
    }
    private void                            OnPreInputUpdateLoop(TelmeTra.InputController ctrl)
    {
        ctrl.SetMaximumPriority(GetInputPriority());
        ctrl.Stop(true, false);
    }

#endregion InputEvent
}
