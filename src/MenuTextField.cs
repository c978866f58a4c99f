/*
 * Wraps a UI InputField as a menu entry that is entered by clicking and left by cancel or unhover.
 * While it is selected, the animator's "selected" bool is on and held direction input is kept from
 * the base menu navigation.
 */
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

public class MenuTextField : MenuButton
{
    [Header("Visual")]
    public InputField field;

    bool isSelectedInternal;
    int selectedHash;

    #region Initializers
    protected override void Awake()
    {
        base.Awake();
        selectedHash = Animator.StringToHash("selected");
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        isSelected = isSelected; // Force animator to update
    }
    #endregion Initializers

    public bool isSelected
    {
        get { return isSelectedInternal; }
        protected set {
            isSelectedInternal = value;
            // Awake sets selectedHash before OnEnable first assigns this property.
            if (anim != null && anim.isActiveAndEnabled)
            {
                anim.SetBool(selectedHash, value);
            }
        }
    }

    public string GetValue()
    {
        return field.text;
    }

    public void SetValue(string value)
    {
        field.caretPosition = 0;
        field.caretWidth = 0;
        field.text = value;
    }

    #region Input
    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
    }

    protected virtual bool CanProcessFieldInput()
    {
        // Unlike the other menu controls here, there is no isEnabled check: only the base input
        // checks and the selection apply.
        return CanProcessInput() && isSelected;
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        if (CanProcessFieldInput())
        {
            if (e.IsButtonDown())
            {
                isSelected = false;
                e.Consume(true);
            }
        }
    }

    protected override void ProcessDirectionInputEvent(SingleButtonInputEvent e, EInputDirection dir)
    {
        if (!ProcessInputFieldMovement(e, dir)) // If the direction is processed here, don't let the base class process that event.
        {
            base.ProcessDirectionInputEvent(e, dir);
        }
    }

    protected virtual bool ProcessInputFieldMovement(SingleButtonInputEvent e, EInputDirection dir)
    { 
        // Claims held directions without consuming the event, only to stop
        // base.ProcessDirectionInputEvent; events not reported as held still reach the base.
        if (CanProcessFieldInput() && e.IsButtonCurrentlyPressed())
        {
            return true;
        }

        return false;
    }
    #endregion Input

    #region Pointer
    public override void Unhover()
    {
        base.Unhover();

        // Moving the pointer off the field ends editing.
        isSelected = false;
    }

    protected override void Click()
    {
        if (!isHover || !isEnabled)
            return;

        // A second click while editing does nothing; base.Click runs only when the field is
        // entered.
        if (!isSelected)
        {
            isSelected = true;
            base.Click();
        }
    }
    #endregion Pointer
}
