/*
 * Abstract base for input sources. Subclasses decide how actions are read, while this class holds
 * the detected input mode, the active map category and the keyboard and joystick layouts, which
 * only subclasses can set. Each controller flag is derived from inputMode alone, so at most one of
 * them is true at a time. Callers switch between menu and play modes, query axes and buttons by
 * action name, and can subscribe to the change delegates.
 */
using UnityEngine;
using TelmeTra;
using System;

public abstract class InputPoller
{
    public bool isMicrosoftController { get { return inputMode == EInputMode.MicrosoftController; } }
    public bool isSonyController { get { return inputMode == EInputMode.SonyController; } }
    public bool isNintendoController { get { return inputMode == EInputMode.NintendoController; } }
    public bool isGenericController { get {return inputMode == EInputMode.GenericController; } }
    public bool hasControllerConnected { get; protected set; }

    public EInputMode inputMode { get; protected set; }
    public EInputMapCategory currentInputMap { get; protected set; }
    public EKeyboardInputLayout currentKeyboardLayout { get; protected set; }
    public EJoystickInputLayout currentJoystickLayout { get; protected set; }
    
	public abstract void EnableMenuMode ();
	public abstract void EnablePlayMode ();
	public abstract bool IsInMenuMode ();
	public abstract bool IsInPlayMode ();
    public abstract void RefreshInputMap ();
    public abstract void SetInputCategoryAndLayout (EInputMapCategory category, EKeyboardInputLayout layout);
    public abstract void SetInputCategoryAndLayout (EInputMapCategory category, EJoystickInputLayout layout);

    /// <summary>
    /// These are public delegate fields, not events, so assigning with = replaces every existing
    /// subscriber; use += to keep the others.
    /// </summary>
    public Action onUseKeyboard;
    public Action onUseController;
    public Action<EKeyboardInputLayout, EJoystickInputLayout> onLayoutChanged;

    public abstract float GetAxisRaw (string actionName);
    public abstract float GetAxisRawPrev(string actionName);
    public abstract bool GetAnyButton ();
    public abstract bool GetAnyButtonUp ();
    public abstract bool GetAnyButtonDown ();
    public abstract bool GetButtonDown (string actionName);
    public abstract bool GetButtonUp (string actionName);
    public abstract bool GetButton (string actionName);
    public abstract float GetButtonTimePressed (string actionName);

    public abstract void BlockButton(string actionName);
    public abstract void UnblockButton(string actionName);

    public abstract bool GetButtonDownRaw (string actionName);
    public abstract bool GetButtonUpRaw (string actionName);
    public abstract bool GetButtonRaw (string actionName);
    public abstract float GetButtonTimePressedRaw (string actionName);

}
