/*
 * Shows a message and a dismiss label, and closes on the button-down of either MenuOk or
 * MenuCancel. Init localizes both strings and adds the Info callback to onDismissed. Start
 * switches the input to menu mode if it was in play mode and registers for input itself. Close
 * unregisters input, restores play mode, invokes onDismissed and clears it, then hides the menu.
 */
using TelmeTra;
using System;
using UnityEngine;
using UnityEngine.UI;

public class InfoPopup : AbstractMenu {
	/// <summary>
	/// Default strings used when Init gets no Info. In that case no callback is added.
	/// </summary>
	public class Info : MenuInitInfo {
		public string text;
		public string dismiss;
		public Action callback;

		public Info() {
			text = "Informative text";
			dismiss = "Dismiss";
			callback = null;
		}
	}

	[SerializeField] private Text label = null, dismiss = null;

	/// <summary>
	/// Invoked by Close and then set to null, so each subscriber fires at most once per popup.
	/// </summary>
	public event Action onDismissed;
	private bool wasInPlayMode = false;

	public InfoPopup() { }

	protected override void Start() {
		base.Start();

		InputPoller input = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
		wasInPlayMode = input.IsInPlayMode();
		if (wasInPlayMode) {
			input.EnableMenuMode();
		}

		// Any input mode other than KeyboardMouse is treated as a controller.
		if (input.inputMode != EInputMode.KeyboardMouse) {
			OnStartUsingController();
		}
		else {
			OnStartUsingKeyboard();
		}

		RegisterToInput();
	}

	#region Menu Interface

	public override void Init(object info) {
		base.Init(info);

		Info popupInfo = info as Info;
		if (popupInfo == null) {
			popupInfo = new Info();
		}
		else {
			// A callback is added only when real Info was passed.
			onDismissed += popupInfo.callback;
		}

		LocalizationUtils.LocalizeFont(ref label, popupInfo.text);
		LocalizationUtils.LocalizeFont(ref dismiss, popupInfo.dismiss);
	}

	#endregion

	#region Component Interface

	/// <summary>
	/// Also restores play mode when the popup is destroyed without going through Close.
	/// </summary>
	protected override void OnDestroy() {
		if (wasInPlayMode) {
			Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
		}

		base.OnDestroy();
	}

	#endregion

	protected override void RegisterInputListeners_Internal(int assignedPriority) {
		base.RegisterInputListeners_Internal(assignedPriority);

		InputController.RegisterToPreInputUpdate(OnInputUpdate, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuOk", OnInputOk, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal() {
		base.UnregisterInputListeners_Internal();

		InputController.UnregisterFromPreInputUpdate(OnInputUpdate);
		InputController.UnregisterFromSingleButtonEvent("MenuOk", OnInputOk);
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
	}

	/// <summary>
	/// Runs before each input loop while registered and passes this popup's priority to
	/// SetMaximumPriority.
	/// </summary>
	protected virtual void OnInputUpdate(InputController.InputLoopEventData data) {
		Singletons.inputController.SetMaximumPriority(GetInputPriority());
	}

	/// <summary>
	/// OK and Cancel behave the same. A button-down is fully consumed and closes the popup, and
	/// releases are ignored.
	/// </summary>
	protected virtual void OnInputOk(SingleButtonInputEvent e) {
		
		if (e.IsButtonDown()) {
			e.FullyConsume();
			Close();
		}
	}

	protected void OnInputCancel(SingleButtonInputEvent e) {
		
		if (e.IsButtonDown()) {
			e.FullyConsume();
			Close();
		}
	}

	public void Close() {
		UnregisterFromInput();

		if (wasInPlayMode) {
			Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
		}

		// Clearing after invoking keeps a later Close from calling the same subscribers again.
		onDismissed.SafeInvoke();
		onDismissed = null;

		Singletons.menu.HideMenu(this);
	}
}
