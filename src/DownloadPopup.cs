/*
 * Shows a modal progress popup for a Downloader and fills a progress bar from it every frame. It
 * closes itself when the downloader is missing, invalid or finished, or when the player presses
 * cancel and cancelling was allowed. Start switches the owner's input from play mode to menu mode,
 * and OnDestroy switches it back. While the popup is registered, each pre-input update passes its
 * priority to the input controller. Close sets isExiting first, so unregistering and hiding run
 * only once even if Update and cancel both ask to close.
 */
using TelmeTra;
using System;
using UnityEngine;
using UnityEngine.UI;

public class DownloadPopup : AbstractMenu {
	/// <summary>
	/// Init data for the popup. If Init gets no Info, the defaults give a null downloader and no
	/// cancel, so the popup closes on its first Update.
	/// </summary>
	public class Info : MenuInitInfo {
		public Downloader downloader;
		public bool allowCancel = false;
	}

	public InputSpriteSwapper cancelSprite = null;
	public Text cancelLabel = null;
	public Image progressBar = null;

	private Downloader downloader = null;
	private bool canCancel = false;
	/// <summary>
	/// Records whether Start had to leave play mode, so OnDestroy restores play mode only in that
	/// case.
	/// </summary>
	private bool wasInPlayMode = false;

	/// <summary>
	/// Set once by Close and never cleared. Update and cancel input stop acting after it is set.
	/// </summary>
	private bool isExiting = false;

	public DownloadPopup() : base(false, true, false) { }

	#region Menu Interface

	public override void Init(object info) {
		base.Init(info);

		// Missing or wrong-typed info falls back to the defaults: no downloader and no cancel.
		Info popupInfo = info as Info;
		if (popupInfo == null) {
			popupInfo = new Info();
		}

		downloader = popupInfo.downloader;

		canCancel = popupInfo.allowCancel;
		// The cancel prompt is shown and localized only when cancelling is allowed. Otherwise it
		// is hidden, matching OnInputCancel, which ignores cancel in that case.
		if (canCancel) {
			if (cancelSprite != null) {
				cancelSprite.Show();
			}

			if (cancelLabel != null) {
				cancelLabel.gameObject.SetActive(true);
				LocalizationUtils.LocalizeText(ref cancelLabel, "Generic_Cancel");
			}
		}
		else {
			if (cancelSprite != null) {
				cancelSprite.Hide();
			}

			if (cancelLabel != null) {
				cancelLabel.gameObject.SetActive(false);
			}
		}
	}

	#endregion

	#region Component Interface

	protected override void Start() {
		base.Start();

		InputPoller input = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
		wasInPlayMode = input.IsInPlayMode();
		if (wasInPlayMode) {
			input.EnableMenuMode();
		}
	}

	protected override void OnDestroy() {
		if (wasInPlayMode) {
			Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
		}

		base.OnDestroy();
	}

	#endregion

	protected override void RegisterInputListeners_Internal(int assignedPriority) {
		base.RegisterInputListeners_Internal(assignedPriority);

		InputController.RegisterToPreInputUpdate(OnPreInput, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal() {
		base.UnregisterInputListeners_Internal();

		InputController.UnregisterFromPreInputUpdate(OnPreInput);
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
	}

	private void OnPreInput(InputController.InputLoopEventData e) {
		Singletons.inputController.SetMaximumPriority(GetInputPriority());
	}

	private void OnInputCancel(SingleButtonInputEvent e) {
		// When cancel is not allowed, the event is returned untouched and is not consumed.
		if (!canCancel) return;

		// Once closing has begun, further cancel events are still consumed but trigger nothing.
		if (isExiting) {
			e.Consume(true);
			return;
		}
		
		if (e.IsButtonDown()) {
			e.FullyConsume();
			Close();
		}
	}

	private void Update() {
		if (isExiting) return;

		// Closing is driven by polling. For example, a null downloader closes the popup on the
		// first frame.
		if (downloader == null || !downloader.IsValid() || downloader.IsFinishedDownloading()) {
			Close();
		}
		else if (progressBar != null && progressBar.type == Image.Type.Filled) {
			progressBar.fillAmount = downloader.GetPercentage();
		}
	}

	public void Close() {
		if (isExiting) return;

		isExiting = true;

		// Input is unregistered before hiding, so no more cancel events arrive while the menu goes
		// away.
		UnregisterFromInput();
		Singletons.menu.HideMenu(this);
	}
}
