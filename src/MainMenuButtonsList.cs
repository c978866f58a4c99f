/*
 * Runs a vertical menu of buttons and a shared arrow marker. buttons and arrowAnchors are
 * parallel: anchor i is where the arrow sits for button i. Init links the buttons into an Up/Down
 * chain, subscribes to their hover and click events, and snaps the arrow to the first button.
 * Hovering a button recolours it, slides the arrow to its anchor, records the index and re-raises
 * the event. The recorded index lets callers re-hover the last button or re-snap the arrow after
 * the list scrolls.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;
using DG.Tweening;

public class MainMenuButtonsList : MonoBehaviour
{
	#region Public Member Variables

	public event Action<MenuButton> onButtonHover;
	public event Action<MenuButton> onButtonClick;

	public RectTransform arrow;
	public MenuButton[] buttons;
	public RectTransform[] arrowAnchors;

	[Header("Difficulty Colors")]
	public Color hoverColor;
	public Color normalColor;
	public Color hardColor;

	#endregion


	#region Private Member Variables

	private Tweener arrowTween;
	/// <summary>
	/// Index of the button the arrow last moved to, used by HoverLastButton and
	/// RefreshArrowPosition.
	/// </summary>
	private int lastArrowIndex;
	private EDifficulty difficulty;

	#endregion


	#region Public Properties

	public bool areButtonsEnabled { get; private set; }

	#endregion


	#region Public Methods

	public void Init()
	{
		areButtonsEnabled = true;
		// Snaps the arrow without a tween. Init needs a non-empty buttons array and at least one
		// anchor.
		PlaceArrow(buttons[0], true);
		SetupButtons();
	}

	public void Destroy()
	{
		if (buttons != null)
		{
			for (int i = 0; i < buttons.Length; i++)
			{
				buttons[i].onHover -= OnButtonHover;
				buttons[i].onHoverExit -= OnButtonHoverExit;
				buttons[i].onClick -= OnButtonClick;
			}
		}

		if (arrowTween != null)
		{
			arrowTween.Kill();
		}
	}

	private void SetupButtons()
	{
		// The chain does not wrap, so the first button has only Down and the last only Up. With
		// three buttons: 0 goes down to 1, 1 goes down to 2 and up to 0, and 2 goes up to 1. At
		// least two buttons are required.
		buttons[0].SetDirection(new InputDirection(EInputDirection.Down, buttons[1], false));
		for (int i = 1; i < buttons.Length - 1; i++)
		{
			MenuButton btn = buttons[i];
			btn.SetDirection(new InputDirection(EInputDirection.Down, buttons[i + 1], false));
			btn.SetDirection(new InputDirection(EInputDirection.Up, buttons[i - 1], false));
		}
		buttons[buttons.Length - 1].SetDirection(new InputDirection(EInputDirection.Up, buttons[buttons.Length - 2], false));

		buttons[0].isDefaultSelection = true;
		for (int i = 1; i < buttons.Length; i++)
		{
			buttons[i].isDefaultSelection = false;
		}

		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].onHover += OnButtonHover;
			buttons[i].onHoverExit += OnButtonHoverExit;
			buttons[i].onClick += OnButtonClick;
		}

		for (int i = 0; i < arrowAnchors.Length; i++)
		{
			// Keeps each anchor's x but moves it to its button's y, so the arrow lines up with the
			// button. There must be no more anchors than buttons.
			arrowAnchors[i].transform.position = new Vector3(arrowAnchors[i].transform.position.x, buttons[i].transform.position.y);
		}
	}

	public void SetDifficulty(EDifficulty difficulty)
	{
		this.difficulty = difficulty;
		for (int i = 0; i < buttons.Length; i++)
		{
			SetButtonColor(buttons[i]);
		}
	}

	public void EnableButtons()
	{
		areButtonsEnabled = true;
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].RegisterToInput();
		}
	}

	public void DisableButtons()
	{
		// Besides dropping input, every button is unhovered, so no highlight stays on a list that
		// has lost control.
		areButtonsEnabled = false;
		for (int i = 0; i < buttons.Length; i++)
		{
			buttons[i].UnregisterFromInput();
			buttons[i].Unhover();
		}
	}

	private void SetButtonColor(MenuButton button)
	{
		// Buttons without a child Text are left untouched. Hover colour wins; otherwise Hard uses
		// hardColor and any other difficulty uses normalColor.
		Text btnText = button.GetComponentInChildren<Text>();
		if (btnText != null)
		{
			if (button.isHover)
			{
				btnText.color = hoverColor;
			}
			else
			{
				btnText.color = (difficulty == EDifficulty.Hard ? hardColor : normalColor);
			}
		}
	}

	private void OnButtonClick(MenuButton btn)
	{
		// SafeInvoke is used for both outgoing events here, so they fire even when nothing has
		// subscribed.
		onButtonClick.SafeInvoke(btn);
	}

	private void OnButtonHover(MenuButton btn)
	{
		SetButtonColor(btn);

		PlaceArrow(btn);

		onButtonHover.SafeInvoke(btn);
	}

	private void OnButtonHoverExit(MenuButton btn)
	{
		SetButtonColor(btn);
	}

	private void PlaceArrow(MenuButton button, bool skipTween = false)
	{
		if (arrowTween != null)
		{
			arrowTween.Kill();
		}

		// The button must be in buttons; the same index selects its anchor.
		int index = Array.IndexOf(buttons, button);
		RectTransform anchor = arrowAnchors[index];

		if (!skipTween)
		{
			// Killing the previous tween first leaves a single tween moving the arrow. The slide
			// takes 0.1 s, and skipTween places the arrow immediately instead.
			arrowTween = DOTween.To(() => arrow.transform.position, newPos => arrow.transform.position = newPos, anchor.position, 0.1f);
		}
		else
		{
			arrow.transform.position = anchor.position;
		}

		lastArrowIndex = index;
	}

	public void HoverLastButton()
	{
		buttons[lastArrowIndex].Hover(false);
	}

	public void RefreshArrowPosition()
	{
		// Snaps without a tween; the cinematic panel calls this on every scroll step, so the arrow
		// follows its button as the content moves.
		arrow.position = arrowAnchors[lastArrowIndex].position;
	}

	#endregion
}
