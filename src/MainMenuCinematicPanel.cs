/*
 * Scrollable list of cinematic buttons plus a back button. Init appends the back button to the
 * shared list and locks cinematics the save's progression has not reached. It also hides the
 * scrollbar when the lowest unlocked button fits inside the mask. Show and Hide attach and detach
 * the click and hover handlers and fade the canvas group. Hovering scrolls the content so the
 * button sits inside the mask. Clicking plays the cinematic with input disabled; skip and
 * completion both end in QuitCinematic, which restores input and raises onCinematicStop.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class MainMenuCinematicPanel : MonoBehaviour
{
	#region Public Member Variables

	public event Action onCinematicStart;
	public event Action onCinematicStop;
	public event Action onBack;

	public Scrollbar scrollbar;
	public RectTransform scrollContainer;
	public MainMenuButtonsList buttonsList;
	public MenuButton backButton;
	public RectTransform backArrowAnchor;
	public RectTransform content;

	#endregion


	#region Private Member Variables

	/// <summary>
	/// Captured once in Init and never refreshed, so later moves of the panel are not reflected in
	/// the mask bounds used for scrolling. Corner order is bottom-left, top-left, top-right,
	/// bottom-right, so [2].y is the top and [3].y the bottom.
	/// </summary>
	private Vector3[] maskWorldCorners = new Vector3[4];
	private Vector3[] tempWorldCorners = new Vector3[4];

	private bool isCinematicQuit;
	private Tweener visibilityTween;
	private CanvasGroup canvasGroup;
	private Tweener scrollTween;
	private MainMenuCinematicButton clickedCinematicButton;

	#endregion


	#region Public Methods

	public void Init()
	{
		GetComponent<RectTransform>().GetWorldCorners(maskWorldCorners);

		InitButtons();

		canvasGroup = GetComponent<CanvasGroup>();
		gameObject.SetActive(true);
		// Hide(true) fades over 0 s, so the panel starts invisible with input off.
		Hide(true);

	}

	private void InitButtons()
	{
		/* Add cinematic buttons */

		// fill arrays
		MenuButton[] buttons = new MenuButton[buttonsList.buttons.Length + 1];
		RectTransform[] arrowAnchors = new RectTransform[buttonsList.arrowAnchors.Length + 1];

		for (int i = 0; i < buttonsList.buttons.Length; i++)
		{
			buttons[i] = buttonsList.buttons[i];
		}
		for (int i = 0; i < buttonsList.arrowAnchors.Length; i++)
		{
			arrowAnchors[i] = buttonsList.arrowAnchors[i];
		}

		// The back button becomes the last entry and the anchor array grows to match. Init below
		// therefore chains it under the last cinematic and subscribes its events.
		buttons[buttons.Length - 1] = backButton;
		arrowAnchors[arrowAnchors.Length - 1] = backArrowAnchor;

		// assign arrays
		buttonsList.buttons = buttons;
		buttonsList.arrowAnchors = arrowAnchors;

		buttonsList.Init();

		/* Get progression */

		ELevel level;
		EDifficulty difficulty;
		int medal;
		float currentRealtimeSinceStartup;
		Singletons.saveGame.currentProgressionSlot.GetProgression(out level, out difficulty, out medal, out currentRealtimeSinceStartup);


		// disable locked cinematic
		MenuButton bottomMostBtn = null;
		// Walks from the bottom, locking cinematic buttons until the first unlocked one. Buttons
		// above that one are never checked, and bottomMostBtn stays null if none is unlocked.
		for (int i = buttonsList.buttons.Length - 1; i >= 0; i--)
		{
			MainMenuCinematicButton cinematicButton = buttonsList.buttons[i] as MainMenuCinematicButton;
			if (cinematicButton == null)
			{
				continue;
			}

			bool isUnlocked = LevelSelectorActComponent.IsUnlocked(cinematicButton.cinematicLevel, level, false);
			if (!isUnlocked)
			{
				cinematicButton.Lock();
			}
			else
			{
				hasCinematic = true;
				bottomMostBtn = cinematicButton;
				break;
			}
		}

		/* Hide scrollbar if there's no need */
		if (bottomMostBtn != null)
		{
			(bottomMostBtn.transform as RectTransform).GetWorldCorners(tempWorldCorners);
			// True when the button's top is below the mask top and its bottom above the mask
			// bottom, meaning the content to that point fits and no scrollbar is needed.
			bool shouldHide = (tempWorldCorners[2].y < maskWorldCorners[2].y) && (tempWorldCorners[3].y > maskWorldCorners[3].y);
			scrollbar.gameObject.SetActive(!shouldHide);

			// The back button is moved 12 world units below the lowest unlocked cinematic, and its
			// anchor follows in y.
			backButton.transform.position = bottomMostBtn.transform.position + Vector3.down * 12f;
			backArrowAnchor.transform.position = new Vector3(backArrowAnchor.transform.position.x, backButton.transform.position.y);
		}
	}

	private void OnBackClick(MenuButton btn)
	{
		onBack.SafeInvoke();
	}

	private void OnDisable()
	{
		Singletons.cinematicPlayer.onSkip -= OnSkip;
		buttonsList.onButtonClick -= OnCinematicClick;
		buttonsList.onButtonHover -= ScrollToButton;
		if (scrollTween != null)
		{
			scrollTween.Kill();
		}
	}

	public void Show()
	{
		RefreshScrollbar();
		// Each Show starts at the first button, hovered and scrolled into view.
		buttonsList.buttons[0].Hover(false);
		ScrollToButton(buttonsList.buttons[0]);

		buttonsList.EnableButtons();
		// Show and Hide must alternate: each Show adds these handlers once more, and each Hide
		// removes one copy.
		backButton.onClick += OnBackClick;
		buttonsList.onButtonClick += OnCinematicClick;
		buttonsList.onButtonHover += ScrollToButton;

		if (visibilityTween != null)
		{
			visibilityTween.Kill();
		}
		visibilityTween = canvasGroup.DOFade(1, 0.1f);
	}

	public void Hide(bool skipFade = false)
	{
		buttonsList.DisableButtons();
		backButton.onClick -= OnBackClick;
		buttonsList.onButtonClick -= OnCinematicClick;
		buttonsList.onButtonHover -= ScrollToButton;

		if (visibilityTween != null)
		{
			visibilityTween.Kill();
		}
		visibilityTween = canvasGroup.DOFade(0, skipFade ? 0f : 0.1f);
	}

	private void ScrollToButton(MenuButton btn)
	{
		(btn.transform as RectTransform).GetWorldCorners(tempWorldCorners);
		float scrollBy = 0f;

		// A button above the mask gives a negative offset, which pulls the content down. For
		// example, a button top at 110 with the mask top at 100 gives -10. A button bottom at -5
		// with the mask bottom at 0 gives +5, which moves the content up.
		if (tempWorldCorners[2].y > maskWorldCorners[2].y)
		{
			scrollBy = -(tempWorldCorners[2].y - maskWorldCorners[2].y);
		}
		else if (tempWorldCorners[3].y < maskWorldCorners[3].y)
		{
			scrollBy = -(tempWorldCorners[3].y - maskWorldCorners[3].y);
		}

		if (scrollBy != 0)
		{
			if (scrollTween != null)
			{
				scrollTween.Kill();
			}

			// Every tween step also re-snaps the arrow and recomputes the scrollbar, so both track
			// the moving content.
			scrollTween = DOTween.To(() => scrollContainer.position.y, newPos =>
			{
				scrollContainer.position = new Vector3(scrollContainer.position.x, newPos, scrollContainer.position.z);
				buttonsList.RefreshArrowPosition();
				RefreshScrollbar();
			}, scrollBy + scrollContainer.position.y, 0.1f);
		}
	}

	private void RefreshScrollbar()
	{
		float maskTop = maskWorldCorners[2].y;
		float maskBottom = maskWorldCorners[3].y;
		content.GetWorldCorners(tempWorldCorners);
		float containerTop = tempWorldCorners[2].y;
		float containerBottom = tempWorldCorners[3].y;
		float containerHeight = containerTop - containerBottom;
		float maskHeight = maskTop - maskBottom;
		// Value is how far the content's bottom lies below the mask's bottom, as a share of the
		// overflow. For example, content 200 high, a mask 100 high and the content bottom 50 below
		// the mask bottom give 50 / 100 = 0.5. The size is then 100 / 200 = 0.5.
		float normalizedScrollDistance = -(containerBottom - maskBottom);
		float scrollableDistance = containerHeight - maskHeight;
		float normalizedTargetScroll = normalizedScrollDistance / scrollableDistance;

		scrollbar.value = normalizedTargetScroll;
		scrollbar.size = (maskBottom - maskTop) / (containerBottom - containerTop);
	}

	private void OnCinematicClick(MenuButton btn)
	{
		clickedCinematicButton = btn as MainMenuCinematicButton;
		// Entries that are not cinematic buttons are ignored.
		if (clickedCinematicButton == null)
		{
			return;
		}

		buttonsList.DisableButtons();

		onCinematicStart.SafeInvoke();

		/* Launch cinematic */
		CinematicParams cinematicParams = new CinematicParams
		{
			cinematic = CinematicData.GetConfig(clickedCinematicButton.cinematicLevel),
			allowSkipping = true,
			manuallySyncAmbienceTiming = false,
			outro = null,
			snapshotTransitDuration = 0.5f
		};

		// Reset before each play so that whichever of skip or completion arrives first ends the
		// cinematic.
		isCinematicQuit = false;
		Singletons.cinematicPlayer.onSkip += OnSkip;
		Singletons.cinematicPlayer.Play(cinematicParams, false, (VideoPlayerWrapper.EResult result, string clip) =>
		{
			QuitCinematic();
		});
	}

	private void OnSkip()
	{
		QuitCinematic();
	}

	private void QuitCinematic()
	{
		// Both the skip event and the player's completion callback call this; the flag lets only
		// the first one restore the menu.
		if (isCinematicQuit)
		{
			return;
		}

		Singletons.cinematicPlayer.onSkip -= OnSkip;
		isCinematicQuit = true;
		// The clicked cinematic is hovered and scrolled into view again, then input returns.
		clickedCinematicButton.Hover(false);
		ScrollToButton(clickedCinematicButton);
		buttonsList.EnableButtons();
		onCinematicStop.SafeInvoke();
	}

	#endregion


	#region Public Properties

	public bool hasCinematic { get; private set; }

	#endregion
}
