/*
 * Selectable menu button that tracks enabled, hover and pressed flags and mirrors each into an
 * Animator bool. It responds both to pointer events and to menu input actions. A direction input
 * on the hovered button moves hover along the directions array and stores the origin in the
 * target's previousButton, so a goToPrevious entry can come back. MenuOk clicks only the hovered,
 * enabled button; a click plays a confirm sound and raises onClick. Pointer handlers do nothing
 * while the button is disabled or canMouseInteract is false.
 */
using TelmeTra;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class MenuButton : MenuComponent,
	IPointerEnterHandler, IPointerExitHandler,
	IPointerDownHandler, IPointerUpHandler,
	IPointerClickHandler {
	#region Inspector Variables

	public bool isDefaultSelection = false;
	/// <summary>
	/// Lookups take the first entry matching a direction, so a direction should appear once.
	/// </summary>
	public InputDirection[] directions = new InputDirection[0];

	/// <summary>
	/// Plain delegates that listeners add to with +=, as MenuButtonGroup does with onHover.
	/// </summary>
	public Action<MenuButton> onClick = null;
	public Action<MenuButton> onHover = null;
	public Action<MenuButton> onHoverExit = null;

	public bool disableOnStart = false;

	public bool canMouseInteract = true;

	protected Animator anim;

	#endregion

	#region Member Variables

	private InputPoller input = null;
	/// <summary>
	/// Set by whichever button navigated here, and read by goToPrevious entries.
	/// </summary>
	private MenuButton previousButton = null;

	private bool boolIsEnabled = false;
	private bool boolIsHover = false;
	private bool boolIsPressed = false;

	private int enabledHash = Animator.StringToHash("enabled");
	private int hoverHash = Animator.StringToHash("hover");
	private int pressedHash = Animator.StringToHash("pressed");

	/// <summary>
	/// When false, MenuOk is ignored.
	/// </summary>
	protected bool listenToOkInput = true;

	#endregion

	/// <summary>
	/// The constructors chain with defaults: not order dependent, register input, don't detect
	/// children.
	/// </summary>
	public MenuButton() : this(false) { }
	public MenuButton(bool isOrderDependent) : this(isOrderDependent, true, false) { }
	public MenuButton(bool isOrderDependent, bool doRegisterInput, bool doDetectChildren) : base(isOrderDependent, doRegisterInput, doDetectChildren) {
	}

	#region Component Interface

	protected override void Awake() {
		base.Awake();
		anim = GetComponent<Animator>();
		isEnabled = true;
		Unhover();
	}

	protected override void Start() {
		base.Start();
		// Input belongs to the parent menu's player when there is a parent menu.
		input = Singletons.inputController.GetRawInput(parentMenu != null ? parentMenu.ownerLocalPlayerId : ownerLocalPlayerId);
		input.onUseKeyboard += OnStartUsingKeyboard;
		input.onUseController += OnStartUsingController;

		// The default selection is hovered without the navigation sound.
		if (isDefaultSelection) {
			Hover(false);
		}

		if (disableOnStart) {
			Disable();
		}
	}

	protected override void OnDestroy() {
		if (input != null) {
			input.onUseKeyboard -= OnStartUsingKeyboard;
			input.onUseController -= OnStartUsingController;
		}

		base.OnDestroy();
	}

	/// <summary>
	/// Each property is assigned to itself so its setter pushes the cached flag to the Animator,
	/// because the setters skip the Animator while it is inactive.
	/// </summary>
	protected virtual void OnEnable() {
		isEnabled = isEnabled;
		isHover = isHover;
		isPressed = isPressed;
	}

	private void OnStartUsingController() {
	}

	private void OnStartUsingKeyboard() {
	}

	/// <summary>
	/// Only the hovered, active button responds to navigation and OK. Other buttons listening for
	/// the same actions ignore them.
	/// </summary>
	protected virtual bool CanProcessInput() {
		return isHover && isActiveAndEnabled;
	}

	#endregion

	protected override void RegisterInputListeners_Internal(int assignedPriority) {
		base.RegisterInputListeners_Internal(assignedPriority);

		TelmeTra.InputController.RegisterToSingleButtonEvent("MenuLeft", OnInputLeft, assignedPriority, ownerLocalPlayerId);
		TelmeTra.InputController.RegisterToSingleButtonEvent("MenuRight", OnInputRight, assignedPriority, ownerLocalPlayerId);
		TelmeTra.InputController.RegisterToSingleButtonEvent("MenuUp", OnInputUp, assignedPriority, ownerLocalPlayerId);
		TelmeTra.InputController.RegisterToSingleButtonEvent("MenuDown", OnInputDown, assignedPriority, ownerLocalPlayerId);
		TelmeTra.InputController.RegisterToSingleButtonEvent("MenuOk", OnInputOk, assignedPriority, ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal() {
		base.UnregisterInputListeners_Internal();

		TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuLeft", OnInputLeft);
		TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuRight", OnInputRight);
		TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuUp", OnInputUp);
		TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuDown", OnInputDown);
		TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuOk", OnInputOk);
	}

	protected virtual void OnInputOk(SingleButtonInputEvent e) {
		if (!listenToOkInput) return;
		if (!CanProcessInput()) return;
		if (!isEnabled) return;

		if (e.IsButtonDown()) {
			Click();
			// Consumed only after a button-down click. Releases pass through.
			e.Consume(true);
		}
	}

	protected virtual void OnInputLeft(SingleButtonInputEvent e) {
		ProcessDirectionInputEvent(e, EInputDirection.Left);
	}

	protected virtual void OnInputRight(SingleButtonInputEvent e) {
		ProcessDirectionInputEvent(e, EInputDirection.Right);
	}

	protected virtual void OnInputUp(SingleButtonInputEvent e) {
		ProcessDirectionInputEvent(e, EInputDirection.Up);
	}

	protected virtual void OnInputDown(SingleButtonInputEvent e) {
		ProcessDirectionInputEvent(e, EInputDirection.Down);
	}

	protected virtual void ProcessDirectionInputEvent(SingleButtonInputEvent e, EInputDirection dir) {
		if (!CanProcessInput()) return;

		if (e.IsButtonDown() && CanNavigationInDirection(dir)) {
			// The event is consumed only when hover actually moved. A dead end leaves it for other
			// listeners.
			e.Consume(false);
		}
	}

	/// <summary>
	/// Walks the chain of buttons in the given direction, skipping disabled or inactive ones, and
	/// hovers the first usable one. Only the first entry for a direction is used. A chain that
	/// links back to itself with every button disabled stops once a button repeats.
	/// </summary>
	protected bool CanNavigationInDirection(EInputDirection direction) {
		for (int i = 0; i < directions.Length; ++i) {
			if (directions[i].direction == direction) {
				MenuButton current = directions[i].goToPrevious ? previousButton : directions[i].button;

				HashSet<MenuButton> visited = new HashSet<MenuButton>();
				while (current != null && visited.Add(current)) {
					if (current.isEnabled && current.isActiveAndEnabled) {
						Unhover();

						// The target remembers where navigation came from so its goToPrevious
						// entry can return. For example, from A with chain A→B(disabled)→C, B is
						// skipped, C is hovered and C.previousButton becomes A.
						current.previousButton = this;
						current.Hover();
						
						return true;
					}

					MenuButton next = null;
					for (int j = 0; j < current.directions.Length; ++j) {
						if (current.directions[j].direction == direction) {
							// A goToPrevious entry on an intermediate button follows that button's
							// own previousButton, not this one.
							next = current.directions[j].goToPrevious ? current.previousButton : current.directions[j].button;
							break;
						}
					}
					current = next;
				}

				return false;
			}
		}

		return false;
	}

	/// <summary>
	/// An existing entry keeps its own goToPrevious and gets only the new button. An unknown
	/// direction is appended by reference, growing the array by one.
	/// </summary>
	public void SetDirection(InputDirection direction) {
		if (direction == null) return;
		for (int i = 0; i < directions.Length; ++i) {
			InputDirection dir = directions[i];
			if (dir.direction == direction.direction) {
				dir.button = direction.button;
				return;
			}
		}

		InputDirection[] newDirections = new InputDirection[directions.Length + 1];
		for (int i = 0; i < directions.Length; ++i) {
			newDirections[i] = directions[i];
		}
		newDirections[newDirections.Length - 1] = direction;

		directions = newDirections;
	}

	/// <summary>
	/// Returns null when no entry has that direction.
	/// </summary>
	public InputDirection GetDirection(EInputDirection dir) {
		for (int i = 0; i < directions.Length; ++i) {
			if (directions[i].direction == dir) {
				return directions[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Also releases the pressed state. onHoverExit fires even when the button was not hovered.
	/// </summary>
	public virtual void Unhover() {
		isHover = false;
		isPressed = false;

		if (onHoverExit != null) {
			onHoverExit(this);
		}
	}

	/// <summary>
	/// Ignored while disabled. Other buttons are not unhovered here; navigation or MenuButtonGroup
	/// does that.
	/// </summary>
	public virtual void Hover(bool playSound = true) {
		if (!isEnabled) return;

		isHover = true;
		if (playSound) {
			Singletons.audio.PlaySound("UI_Navigation");
		}
		if (onHover != null) {
			onHover(this);
		}
	}

	public virtual void Disable() {
		isEnabled = false;
	}

	public virtual void Enable() {
		isEnabled = true;
	}

	/// <summary>
	/// A click on a button that isn't hovered plays nothing and raises no onClick.
	/// </summary>
	protected virtual void Click() {
		if (!isHover) return;

		Singletons.audio.PlaySound("UI_Confirm");
		if (onClick != null) {
			onClick(this);
		}
	}

	public virtual void OnPointerEnter(PointerEventData eventData) {
		if (!isEnabled || !canMouseInteract) return;
		Hover();
	}

	public virtual void OnPointerExit(PointerEventData eventData) {
		if (!isEnabled || !canMouseInteract) return;
		Unhover();
	}

	public virtual void OnPointerDown(PointerEventData eventData) {
		if (!isEnabled || !canMouseInteract) return;
		isPressed = true;
	}

	public virtual void OnPointerUp(PointerEventData eventData) {
		if (!isEnabled || !canMouseInteract) return;
		isPressed = false;
	}

	public virtual void OnPointerClick(PointerEventData eventData) {
		if (!isEnabled || !canMouseInteract) return;
		Click();
	}

	/// <summary>
	/// The Animator is updated only while it is active. OnEnable resyncs it afterwards.
	/// </summary>
	public virtual bool isEnabled {
		get => boolIsEnabled;
		protected set {
			boolIsEnabled = value;

			if (anim != null && anim.isActiveAndEnabled) {
				anim.SetBool(enabledHash, value);
			}
		}
	}

	public bool isHover {
		get => boolIsHover;
		protected set {
			boolIsHover = value;

			if (anim != null && anim.isActiveAndEnabled) {
				anim.SetBool(hoverHash, value);
			}
		}
	}

	public bool isPressed {
		get => boolIsPressed;
		protected set {
			boolIsPressed = value;

			if (anim != null && anim.isActiveAndEnabled) {
				anim.SetBool(pressedHash, value);
			}
		}
	}
}
