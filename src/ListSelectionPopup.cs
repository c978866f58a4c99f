/*
 * Modal popup that offers a list of named choices, reports the picked index to a callback and then
 * hides itself. Init fills its buttons from an Info object, hides the spare buttons and gives the
 * visible ones a priority one below the popup's own. Start moves the owner's input to menu mode if
 * it was in play mode. Close restores play mode, passes the index (or -1 for cancel) to
 * onSelection, and asks the menu manager to hide the popup.
 */
using System;
using System.Collections.Generic;
using TelmeTra;
using UnityEngine;

public class ListSelectionPopup : AbstractMenu
{
	[SerializeField]
	private MenuButtonGroup buttonsParent;

	[SerializeField]
	private UnityEngine.UI.Text confirm;

	[SerializeField]
	private UnityEngine.UI.Text cancel;

	private List<ListSelectionButton> buttons;

	private int numDisplay;

	private bool wasInPlayMode;

	public event Action<int> onSelection;

	protected override void Awake()
	{
		base.Awake();
		this.buttons = this.buttonsParent.GetComponentsInHierarchy<ListSelectionButton>();
	}

	protected override void Start()
	{
		base.Start();
		InputPoller rawInput = Singletons.inputController.GetRawInput(this.ownerLocalPlayerId);
		this.wasInPlayMode = rawInput.IsInPlayMode();
		if (this.wasInPlayMode)
		{
			rawInput.EnableMenuMode();
		}
		if (rawInput.inputMode != EInputMode.KeyboardMouse)
		{
			this.OnStartUsingController();
		}
		else
		{
			this.OnStartUsingKeyboard();
		}
		this.RegisterToInput();
	}

	public override void Init(object info)
	{
		base.Init(info);
		// Without an Info, nothing is shown: numDisplay stays 0 and the default Info only supplies
		// the confirm and cancel labels, so the check at the end closes the popup at once with -1.
		ListSelectionPopup.Info popupInfo = info as ListSelectionPopup.Info;
		if (popupInfo == null)
		{
			popupInfo = new ListSelectionPopup.Info();
			this.numDisplay = 0;
		}
		else
		{
			// Items beyond the button count are dropped: with 5 buttons and 7 items, only items 0
			// to 4 appear.
			this.numDisplay = Mathf.Min(this.buttons.Count, popupInfo.items.Count);
			this.onSelection += popupInfo.callback;
		}
		if (this.confirm != null)
		{
			LocalizationUtils.LocalizeFont(ref this.confirm, popupInfo.confirm, "Font_UI-Text");
		}
		if (this.cancel != null)
		{
			LocalizationUtils.LocalizeFont(ref this.cancel, popupInfo.cancel, "Font_UI-Text");
		}
		// Every button gets a priority one step below the popup, so a popup at priority 10 puts
		// its buttons at 9.
		int buttonPriority = this.GetInputPriority() - 1;
		for (int i = 0; i < this.buttons.Count; i++)
		{
			if (this.buttons[i] != null)
			{
				this.buttons[i].SetInputPriority(buttonPriority);
			}
			if (i >= this.numDisplay)
			{
				this.buttons[i].Disable();
				this.buttons[i].gameObject.SetActive(false);
			}
			else
			{
				this.buttons[i].gameObject.SetActive(true);
				// Only the first visible button is the default selection, and id is the item's
				// index, which OnButtonClick passes to Close.
				this.buttons[i].isDefaultSelection = (i == 0);
				this.buttons[i].id = i;
				this.buttons[i].text = popupInfo.items[i].name;
				this.buttons[i].onClick += this.OnButtonClick;
				if (popupInfo.items[i].enabled)
				{
					this.buttons[i].Enable();
				}
				else
				{
					this.buttons[i].Disable();
				}
			}
		}
		// With zero visible items the popup closes right away and reports -1.
		if (this.numDisplay < 1)
		{
			this.Close(-1);
		}
	}

	protected override void OnDestroy()
	{
		for (int i = 0; i < this.buttons.Count; i++)
		{
			if (this.buttons[i] != null)
			{
				this.buttons[i].onClick -= this.OnButtonClick;
			}
		}
		// Restores play mode if the popup is destroyed after Start had switched input to menu
		// mode.
		if (this.wasInPlayMode && Singletons.inputController != null)
		{
			Singletons.inputController.GetRawInput(this.ownerLocalPlayerId).EnablePlayMode();
		}
		base.OnDestroy();
	}

	protected override void RegisterInputListeners_Internal(int assignedPriority)
	{
		base.RegisterInputListeners_Internal(assignedPriority);
		InputController.RegisterToPreInputUpdate(new Action<InputController.InputLoopEventData>(this.OnInputEvent), assignedPriority, -1);
		InputController.RegisterToSingleButtonEvent("MenuCancel", new Action<SingleButtonInputEvent>(this.OnInputCancel), assignedPriority, this.ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal()
	{
		base.UnregisterInputListeners_Internal();
		InputController.UnregisterFromPreInputUpdate(new Action<InputController.InputLoopEventData>(this.OnInputEvent));
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", new Action<SingleButtonInputEvent>(this.OnInputCancel));
	}

	private void OnInputEvent(InputController.InputLoopEventData data)
	{
		// Runs before each input update and sets the controller's maximum priority to the popup's
		// own priority.
		Singletons.inputController.SetMaximumPriority(this.GetInputPriority());
	}

	private void OnInputCancel(SingleButtonInputEvent e)
	{
		if (e.IsButtonDown())
		{
			// Consumes the cancel press before closing with -1, which signals that no item was
			// chosen.
			e.FullyConsume(-1, true, false);
			this.Close(-1);
		}
	}

	private void OnButtonClick(MenuButton btn)
	{
		ListSelectionButton selectedButton = (ListSelectionButton)btn;
		this.Close(selectedButton.id);
	}

	public void Close(int selection)
	{
		this.UnregisterFromInput();
		if (this.wasInPlayMode)
		{
			Singletons.inputController.GetRawInput(this.ownerLocalPlayerId).EnablePlayMode();
		}
		LightfallUtilities.SafeInvokeAndNull<int>(ref this.onSelection, selection);
		Singletons.menu.HideMenu(this);
	}

	public struct Item
	{
		public Item(string name)
		{
			this.name = name;
			this.enabled = true;
		}

		public Item(string name, bool enabled)
		{
			this.name = name;
			this.enabled = enabled;
		}

		public string name;

		public bool enabled;
	}

	public class Info : MenuInitInfo
	{
		public Info()
		{
			this.items = new List<ListSelectionPopup.Item>();
			this.confirm = LocalizationUtils.LocalizeString("Generic_Ok");
			this.cancel = LocalizationUtils.LocalizeString("Generic_Cancel");
			this.callback = null;
		}

		public List<ListSelectionPopup.Item> items;
		public string confirm;
		public string cancel;
		public Action<int> callback;
	}
}
