/*
 * Coordinates the main menu's button list with an optional side child panel. ShowChild fades the
 * list's canvas group out over 0.1 s, disables its buttons, shows the child and listens for
 * "MenuCancel". HideChild, which cancel input or the child's back event triggers, reverses all of
 * this. While the child plays a cinematic, cancel listening is suspended, and isListeningForCancel
 * remembers whether GainFocus must restore it. LoseFocus records which of three button lists had
 * input, and GainFocus re-enables that list. Init must run first, because it fetches the canvas
 * group that both show and hide fade.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TelmeTra;

public class MainMenuButtonsConfig : MonoBehaviour
{
	#region Private Enums

	private enum EPanelToShowArrow
	{
		This,
		Child,
		Cinematic
	}

	#endregion


	#region Public Member Variables

	public MainMenuSideChildPanel childPanel;
	public MainMenuButtonsList mainButtonsList;
	public MainMenuButton quitButton;
	public GameObject quitArrow;

	#endregion


	#region Private Member Variables

	/// <summary>
	/// Priority and player passed to every "MenuCancel" registration and forwarded to the child
	/// panel.
	/// </summary>
	private int inputPriority;
	private int playerId;
	/// <summary>
	/// At most one fade runs at a time; each show or hide kills the previous tween before starting
	/// its own.
	/// </summary>
	private Tweener visibilityTween;
	private CanvasGroup canvasGroup;
	/// <summary>
	/// Defaults to This, the enum's first value, so GainFocus before any LoseFocus restores the
	/// main list.
	/// </summary>
	private EPanelToShowArrow panelToShowArrow;
	private bool isListeningForCancel;

	#endregion


	#region Public Methods

	public void Init(MenuButton cheatBtn, RectTransform cheatBtnArrow, int inputPriority, int playerId)
	{
		this.playerId = playerId;
		this.inputPriority = inputPriority;
		canvasGroup = mainButtonsList.GetComponent<CanvasGroup>();

		mainButtonsList.Init();

		if (childPanel != null)
		{
			childPanel.Init(inputPriority, playerId);
		}

		// Leaves the menu in its main-list state without hovering the Extras button.
		HideChild(true, false);
	}

	private void OnDestroy()
	{
		// The cancel handler, child events and tweens are all torn down here, whatever state the
		// menu was in.
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);
		UnregisterToChildEvents();

		if (mainButtonsList != null)
		{
			mainButtonsList.Destroy();
		}

		if (visibilityTween != null)
		{
			visibilityTween.Kill();
		}
	}

	public void SetDifficulty(EDifficulty difficulty)
	{
		mainButtonsList.SetDifficulty(difficulty);
		if (childPanel != null)
		{
			childPanel.SetDifficulty(difficulty);
		}
	}

	#endregion


	#region Private Methods

	/// <summary>
	/// Does nothing without a child panel. HideChild calls this and ShowChild calls the register
	/// counterpart, so the handlers are attached only while the child is shown.
	/// </summary>
	private void UnregisterToChildEvents()
	{
		if (childPanel == null)
		{
			return;
		}

		childPanel.onBack -= OnChildBack;
		childPanel.onCinematicsShown -= OnCinematicsShown;
		childPanel.onCinematicsHidden -= OnCinematicsHidden;
	}

	private void RegisterToChildEvents()
	{
		if (childPanel == null)
		{
			return;
		}

		childPanel.onBack += OnChildBack;
		childPanel.onCinematicsShown += OnCinematicsShown;
		childPanel.onCinematicsHidden += OnCinematicsHidden;
	}

	private void OnCinematicsShown()
	{
		// Cancel is dropped while a cinematic plays, so the back input does not close the child
		// panel underneath the video.
		isListeningForCancel = false;
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);
	}

	private void OnCinematicsHidden()
	{
		isListeningForCancel = true;
		InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);
	}

	private void OnChildBack()
	{
		HideChild(false, true);
	}

	private void OnCancelInput(SingleButtonInputEvent e)
	{
		// Only the press edge counts, so holding or releasing the button does nothing.
		if (!e.IsButtonDown())
			return;

		Singletons.audio.PlaySound("UI_Back");
		HideChild(false, true);
	}

	public void ShowChild(bool skipTransition = false)
	{
		RegisterToChildEvents();
		isListeningForCancel = true;
		// Registers with the stored priority and player, so the child panel must be open before
		// cancel returns to the main list.
		InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);

		if (visibilityTween != null)
		{
			visibilityTween.Kill();
		}
		// Fades only the main list's canvas group to alpha 0; the config object itself stays
		// active.
		visibilityTween = canvasGroup.DOFade(0, 0.1f);

		if (childPanel != null)
		{
			childPanel.Show();
		}

		mainButtonsList.DisableButtons();
	}

	public void HideChild(bool skipTransition = false, bool highlightExtraBtn = true)
	{
		UnregisterToChildEvents();
		isListeningForCancel = false;
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

		if (visibilityTween != null)
		{
			visibilityTween.Kill();
		}
		// Unregistering happens first, so a cancel arriving during the 0.1 s fade back in cannot
		// trigger a second hide.
		visibilityTween = canvasGroup.DOFade(1, 0.1f);

		if (childPanel != null)
		{
			childPanel.Hide(false);
		}

		mainButtonsList.EnableButtons();

		if (highlightExtraBtn)
		{
			// Every MainMenuButton in the list whose state is Extras gets the hover; entries of
			// other types are skipped by the cast.
			for (int i = 0; i < mainButtonsList.buttons.Length; i++)
			{
				MainMenuButton mainBtn = mainButtonsList.buttons[i] as MainMenuButton;
				if (mainBtn != null && mainBtn.state == EMainMenuState.Extras)
				{
					mainBtn.Hover(false);
				}
			}
		}
	}

	public void Show()
	{
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}

	public void GainFocus()
	{
		// The main arrow is reactivated on every focus gain, whichever list then gets input back.
		mainButtonsList.arrow.gameObject.SetActive(true);
		// Cancel is registered again only if it was active before focus was lost, for example
		// while the child panel was open and no cinematic was playing.
		if (isListeningForCancel)
		{
			InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);
		}

		if (panelToShowArrow == EPanelToShowArrow.This)
		{
			mainButtonsList.EnableButtons();
			mainButtonsList.HoverLastButton();
		}
		else if (panelToShowArrow == EPanelToShowArrow.Child)
		{
			childPanel.RegisterCancelButton();
			childPanel.buttonsList.arrow.gameObject.SetActive(true);
			childPanel.buttonsList.EnableButtons();
			childPanel.buttonsList.HoverLastButton();
		}
		else if (panelToShowArrow == EPanelToShowArrow.Cinematic)
		{
			childPanel.RegisterCancelButton();
			childPanel.cinematicPanel.buttonsList.arrow.gameObject.SetActive(true);
			childPanel.cinematicPanel.buttonsList.EnableButtons();
			childPanel.cinematicPanel.buttonsList.HoverLastButton();
		}
	}

	public void LoseFocus()
	{
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

		// The lists are checked in order: main, then child, then cinematic. The first one with
		// enabled buttons is recorded and switched off. If none is enabled, panelToShowArrow keeps
		// its previous value.
		if (mainButtonsList.areButtonsEnabled)
		{
			panelToShowArrow = EPanelToShowArrow.This;
			mainButtonsList.DisableButtons();
			mainButtonsList.arrow.gameObject.SetActive(false);
		}
		else if (childPanel.buttonsList.areButtonsEnabled)
		{
			panelToShowArrow = EPanelToShowArrow.Child;
			childPanel.UnregisterCancelButton();
			childPanel.buttonsList.DisableButtons();
			childPanel.buttonsList.arrow.gameObject.SetActive(false);
		}
		else if (childPanel.cinematicPanel.buttonsList.areButtonsEnabled)
		{
			panelToShowArrow = EPanelToShowArrow.Cinematic;
			childPanel.UnregisterCancelButton();
			childPanel.cinematicPanel.buttonsList.DisableButtons();
			childPanel.cinematicPanel.buttonsList.arrow.gameObject.SetActive(false);
		}
	}

	#endregion
}
