/*
 * Shows a lore collectible's localized text inside a mask, scrolls it with up/down input, and
 * sizes a scrollbar handle to match. After each refresh the text bounds are measured on the second
 * late update; that sets the top position and scrollable height, and only then is scrolling
 * enabled. Holding up or down multiplies the speed each time a delay in speedRampUpDelays passes,
 * and releasing resets it. If opened in play mode while the game is not paused, Start pauses the
 * game, vibration and audio, and Close undoes this before running the closed callback and hiding
 * the menu.
 */
using System;
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

public class LoreCollectiblePopup : AbstractMenu
{
	/// <summary>
	/// id selects the collectible to show; onClosed runs once when the popup closes.
	/// </summary>
	public new class Info : MenuInitInfo
	{
		public GlobalCollectibleId id;
		public Action onClosed;
	}

	public Text scrollable;
	public Mask mask;
	public Image scrollbar;
	public Image handle;
	public float scrollSpeed = 25f;
	/// <summary>
	/// Seconds of holding before each speed step. With the defaults {1, 1} and multiplier 2, the
	/// speed is 2x after one second and 4x after two, then stays there.
	/// </summary>
	public float[] speedRampUpDelays = new float[2] { 1f, 1f };
	public float scrollSpeedRampUpMul = 2f;
	private StoryData.CollectibleData collectible;
	private float currentPos;
	private float textHeight;
	private Vector3 topPosition;
	private bool isReadyToScroll;
	private LightFallRect textBounds;
	private LightFallRect maskBounds;
	private Vector3[] cornersBuffer;
	private int frameCount;
	/// <summary>
	/// False while a non-cancelable refresh is pending; RefreshData calls made meanwhile only queue
	/// their callbacks.
	/// </summary>
	private bool canCancelRefresh;
	private Action onRefreshDone;
	private LightFallRect scrollbarBounds;
	private LightFallRect handleBounds;
	private InputPoller inputPoller;
	private bool wasInPlayMode;
	private bool adjustInputMode;
	/// <summary>
	/// Set only when this popup paused the game, so Close undoes only its own pause.
	/// </summary>
	private bool doPause;
	private Action onClosedCallback;
	private int currentDelayIndex;
	private float currentSpeedMultiplier;
	private TimerWrapper rampUpTimer;

	public bool isInTransition { get; private set; }

	public LoreCollectiblePopup()
		: base(false, true, false)
	{
	}

	protected override void Awake()
	{
		base.Awake();
		doPause = false;
		scrollable.text = string.Empty;
		isInTransition = false;
		isReadyToScroll = false;
		cornersBuffer = new Vector3[4];
		canCancelRefresh = true;
		currentDelayIndex = 0;
		currentSpeedMultiplier = 1f;
		rampUpTimer = new TimerWrapper();
	}

	public override void Init(object info)
	{
		base.Init(info);
		Info popupInfo = info as Info;
		if (popupInfo != null)
		{
			// Measuring is left to the RefreshData call in Start.
			SetCollectible((int)popupInfo.id, false);
			onClosedCallback = popupInfo.onClosed;
		}
		else
		{
			collectible = null;
			onClosedCallback = null;
		}
	}

	protected override void Start()
	{
		base.Start();
		// This refresh can't be cancelled. A SetCollectible arriving before measurement finishes
		// only queues its callback, but the new text is already set, so it is what gets measured.
		RefreshData(false, null);
		inputPoller = Singletons.inputController.GetRawInput(ownerLocalPlayerId);
		if (inputPoller != null)
		{
			wasInPlayMode = inputPoller.IsInPlayMode();
			adjustInputMode = wasInPlayMode;
		}
		else
		{
			adjustInputMode = false;
		}
		if (wasInPlayMode && !Singletons.gameMode.isPaused)
		{
			doPause = true;
			Singletons.joystickVibration.PauseVibration();
			Singletons.gameMode.Pause();
			Singletons.audio.AddSnapshotTransition(EAudioSnapshot.PauseMenu, 0.5f, 15);
		}
	}

	protected override void OnDestroy()
	{
		// Stops the timer and the late-update handler so neither calls into a destroyed popup.
		rampUpTimer.SafeCancel();
		LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
		base.OnDestroy();
	}

	protected override void RegisterInputListeners_Internal(int assignedPriority)
	{
		base.RegisterInputListeners_Internal(assignedPriority);
		InputController.RegisterToSingleButtonEvent("MenuOk", OnInputConfirm, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuUp", OnInputUp, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuDown", OnInputDown, assignedPriority, ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal()
	{
		InputController.UnregisterFromSingleButtonEvent("MenuOk", OnInputConfirm);
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
		InputController.UnregisterFromSingleButtonEvent("MenuUp", OnInputUp);
		InputController.UnregisterFromSingleButtonEvent("MenuDown", OnInputDown);
		base.UnregisterInputListeners_Internal();
	}

	private void OnInputConfirm(SingleButtonInputEvent e)
	{
		if (!isInTransition && e.IsButtonDown())
		{
			e.FullyConsumeAndSkipNextUpdate();
			Close();
		}
	}

	private void OnInputCancel(SingleButtonInputEvent e)
	{
		if (!isInTransition && e.IsButtonDown())
		{
			e.FullyConsumeAndSkipNextUpdate();
			Close();
		}
	}

	private void OnInputUp(SingleButtonInputEvent e)
	{
		if (isInTransition)
		{
			return;
		}
		if (e.IsButtonUp())
		{
			e.Consume(true);
			ResetSpeedRampUp();
		}
		else if (e.IsButtonCurrentlyPressed())
		{
			e.Consume(false);
			// Up passes -1, which lowers currentPos and moves the text back toward its top. The
			// step uses the fixed timestep when input runs in fixed update, and unscaled time
			// otherwise.
			if (!rampUpTimer.IsRunningSafe() && currentDelayIndex >= 0 && currentDelayIndex < speedRampUpDelays.Length)
			{
				rampUpTimer.StartAutoTimer(speedRampUpDelays[currentDelayIndex], RampUpSpeed, true, GameUpdate.ETimerType.UnscaledTime);
			}
			Scroll(-1f, (!Singletons.inputController.IsFixedUpdate()) ? Time.unscaledDeltaTime : Time.fixedDeltaTime);
		}
	}

	private void OnInputDown(SingleButtonInputEvent e)
	{
		if (isInTransition)
		{
			return;
		}
		if (e.IsButtonUp())
		{
			e.Consume(true);
			ResetSpeedRampUp();
		}
		else if (e.IsButtonCurrentlyPressed())
		{
			e.Consume(false);
			if (!rampUpTimer.IsRunningSafe() && currentDelayIndex >= 0 && currentDelayIndex < speedRampUpDelays.Length)
			{
				rampUpTimer.StartAutoTimer(speedRampUpDelays[currentDelayIndex], RampUpSpeed, true, GameUpdate.ETimerType.UnscaledTime);
			}
			Scroll(1f, (!Singletons.inputController.IsFixedUpdate()) ? Time.unscaledDeltaTime : Time.fixedDeltaTime);
		}
	}

	/// <summary>
	/// Mask bounds are taken now; text bounds are taken later, in OnRefreshTextBoundsAfterOneFrame.
	/// </summary>
	public void RefreshData(bool canCancel = true, Action onFinished = null)
	{
		if (!canCancelRefresh)
		{
			onRefreshDone = (Action)Delegate.Combine(onRefreshDone, onFinished);
			return;
		}
		canCancelRefresh = canCancel;
		onRefreshDone = onFinished;
		mask.rectTransform.GetWorldCorners(cornersBuffer);
		maskBounds = new LightFallRect(cornersBuffer[0].ToVector2(), Vector2.zero);
		for (int i = 1; i < cornersBuffer.Length; i++)
		{
			maskBounds.Encapsulate(cornersBuffer[i].ToVector2());
		}
		frameCount = 0;
		// Removing before adding keeps a single subscription and restarts the frame count when
		// this is called again.
		LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
		LateUpdater.onUpdate += OnRefreshTextBoundsAfterOneFrame;
	}

	private void OnRefreshTextBoundsAfterOneFrame(float dt)
	{
		// The first call only counts to 1. Measurement happens on the second, so text set in the
		// same frame has been laid out.
		if (++frameCount < 2)
		{
			return;
		}
		LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
		canCancelRefresh = true;
		scrollable.rectTransform.GetWorldCorners(cornersBuffer);
		textBounds = new LightFallRect(cornersBuffer[0].ToVector2(), Vector2.zero);
		for (int i = 1; i < cornersBuffer.Length; i++)
		{
			textBounds.Encapsulate(cornersBuffer[i].ToVector2());
		}
		// topPosition lines up the text's top with the mask's top. Example: mask 200 and text 500
		// give textHeight 300, so currentPos ranges from 0 to 300; fitting text gives 0.
		topPosition = scrollable.transform.position + new Vector3(0f, maskBounds.top - textBounds.top, 0f);
		textHeight = Mathf.Max(0f, textBounds.height - maskBounds.height);
		RefreshScrollBar();
		isReadyToScroll = true;
		// Queued callbacks run before BackToTop resets the position.
		LightfallUtilities.SafeInvokeAndNull(ref onRefreshDone);
		BackToTop();
	}

	private void RefreshScrollBar()
	{
		if (scrollbar != null && handle != null)
		{
			scrollbarBounds = (LightFallRect)scrollbar.rectTransform.rect;
			handle.rectTransform.anchorMin = Vector2.zero;
			handle.rectTransform.anchorMax = Vector2.one;
			if (textHeight.IsApproxOrLess(0f))
			{
				handle.rectTransform.offsetMin = Vector2.zero;
				handle.rectTransform.offsetMax = Vector2.zero;
			}
			else
			{
				// Example: mask 200 over text 500 shows 0.4 of it; on a bar 100 high, offsetMin.y
				// is 60, leaving a handle 40 high.
				float visibleFraction = Mathf.Clamp01(maskBounds.height / textBounds.height);
				handle.rectTransform.offsetMin = new Vector2(0f, scrollbarBounds.height * (1f - visibleFraction));
				handle.rectTransform.offsetMax = Vector2.zero;
			}
			// Taken before RefreshScrollBarPosition overwrites the offsets, so freeSpace uses the
			// sized handle.
			handleBounds = (LightFallRect)handle.rectTransform.rect;
		}
		RefreshScrollBarPosition();
	}

	public void BackToTop()
	{
		currentPos = 0f;
		RefreshScrollingTextPosition();
		RefreshScrollBarPosition();
	}

	public void Scroll(float mul, float dt)
	{
		if (isReadyToScroll)
		{
			currentPos = Mathf.Clamp(currentPos + scrollSpeed * currentSpeedMultiplier * mul * dt, 0f, textHeight);
			RefreshScrollingTextPosition();
			RefreshScrollBarPosition();
		}
	}

	private void RefreshScrollingTextPosition()
	{
		if (currentPos.IsApproxOrLess(0f))
		{
			scrollable.transform.position = topPosition;
		}
		else if (currentPos.IsApproxOrMore(textHeight))
		{
			scrollable.transform.position = topPosition + Vector3.up * textHeight;
		}
		else
		{
			scrollable.transform.position = topPosition + Vector3.up * currentPos;
		}
	}

	private void RefreshScrollBarPosition()
	{
		if (scrollbar != null && handle != null)
		{
			if (textHeight.IsApproxOrLess(0f))
			{
				handle.rectTransform.offsetMin = Vector2.zero;
				handle.rectTransform.offsetMax = Vector2.zero;
			}
			else
			{
				// Both offsets shift by the same amount, so the handle keeps its height. Example:
				// fraction 0.5 and freeSpace 60 give offsets 30 and -30, which centers the handle.
				float scrollFraction = Mathf.Clamp01(currentPos / textHeight);
				float freeSpace = scrollbarBounds.height - handleBounds.height;
				handle.rectTransform.offsetMin = new Vector2(0f, (1f - scrollFraction) * freeSpace);
				handle.rectTransform.offsetMax = new Vector2(0f, (0f - scrollFraction) * freeSpace);
			}
		}
	}

	/// <summary>
	/// Once every delay has been used, later holds keep the last multiplier and start no more
	/// timers.
	/// </summary>
	public void RampUpSpeed()
	{
		if (currentDelayIndex >= 0 && currentDelayIndex < speedRampUpDelays.Length)
		{
			currentSpeedMultiplier *= scrollSpeedRampUpMul;
			currentDelayIndex++;
		}
	}

	public void ResetSpeedRampUp()
	{
		currentDelayIndex = 0;
		currentSpeedMultiplier = 1f;
		rampUpTimer.SafeCancel();
	}

	public void SetCollectible(int id, bool doRefreshData = true)
	{
		StoryData.CollectibleData collectible = StoryData.GetCollectible(id);
		// Unknown ids and non-Lore collectibles are ignored, and the current text stays.
		if (collectible != null && collectible.type == ECollectibleType.Lore)
		{
			this.collectible = collectible;
			LocalizationUtils.LocalizeText(ref scrollable, this.collectible.lore, "Font_UI-Text");
			if (doRefreshData)
			{
				// Scrolling stays off until the new text is measured.
				isReadyToScroll = false;
				RefreshData();
			}
		}
	}

	public void Close(Action onPauseStateChanged = null)
	{
		// Repeat calls are ignored once closing has begun.
		if (isInTransition)
		{
			return;
		}
		isInTransition = true;
		// onPauseStateChanged goes to Unpause when this popup paused the game; otherwise it is
		// invoked directly.
		if (doPause)
		{
			Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.PauseMenu, false, 0.25f);
			Singletons.joystickVibration.ResumeVibration();
			Singletons.gameMode.Unpause(adjustInputMode, onPauseStateChanged, wasInPlayMode);
		}
		else
		{
			onPauseStateChanged.SafeInvoke();
		}
		Singletons.audio.PlaySound("UI_Back");
		// The callback is cleared after it runs, so it fires only once.
		LightfallUtilities.SafeInvokeAndNull(ref onClosedCallback);
		Singletons.menu.HideMenu(this);
	}
}
