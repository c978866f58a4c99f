/*
 * Slider button that holds a float clamped to values and shows it with a handle on the
 * background's track, an optional fill bar and an optional text with two decimals. The track is
 * horizontal when the background is wider than it is tall, and it is trimmed by the start and end
 * offsets. Held direction input steps the value by incrementSize on a repeat timer, and a pointer
 * drag sets it directly while the slider is selected. A change larger than 0.001 redraws the
 * visuals and raises onValueChanged. Difficulty swaps the sprites and the label color.
 */
using System;
using TelmeTra;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuFloatSlider : MenuButton
{
	public event Action<MenuFloatSlider> onValueChanged;

	public bool isSelected
	{
		get
		{
			return this.isSelectedInternal;
		}
		protected set
		{
			this.isSelectedInternal = value;
			if (this.anim != null && this.anim.isActiveAndEnabled)
			{
				this.anim.SetBool(this.selectedHash, value);
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();
		this.selectedHash = Animator.StringToHash("selected");
		this.leftTimer = new TimerWrapper();
		this.rightTimer = new TimerWrapper();
		this.upTimer = new TimerWrapper();
		this.downTimer = new TimerWrapper();
	}

	protected override void Start()
	{
		base.Start();
		this.cam = base.parentMenu.GetComponent<Canvas>().GetCamera();
		this.UpdateBounds();
		// UpdateBounds has already drawn the current value. With values 0..10, 0 equals the
		// present value, so SetValue returns without raising onValueChanged; with values 2..10, 0
		// clamps to 2, and the change is drawn and reported.
		this.SetValue(0f);
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Assigns the flag to itself so the animator, which may have been inactive when the flag
		// last changed, gets the current selected state.
		this.isSelected = this.isSelected;
	}

	public float GetValue()
	{
		return this.val;
	}

	public void SetValue(float value)
	{
		float previousValue = this.val;
		// Clamps before comparing: with values 0..10 and a value of 10, SetValue(12) clamps to 10
		// and returns without a redraw or an event.
		this.val = Mathf.Clamp(value, this.values.min, this.values.max);
		if (LightfallUtilities.IsApproxEqual(this.val, previousValue, 0.001f))
		{
			return;
		}
		this.UpdateValue();
		this.onValueChanged.SafeInvoke(this);
	}

	public void UpdateBounds()
	{
		this.handlePlacementBounds = this.background.rect;
		this.isHorz = (this.handlePlacementBounds.width > this.handlePlacementBounds.height);
		if (this.isHorz)
		{
			// Trims the track: a width of 200 with offsets 10 and 20 starts 10 further along and
			// spans 170.
			this.handlePlacementBounds.x = this.handlePlacementBounds.x + this.minOffsetFromStart;
			this.handlePlacementBounds.width = this.handlePlacementBounds.width - (this.minOffsetFromStart + this.minOffsetFromEnd);
		}
		else
		{
			this.handlePlacementBounds.y = this.handlePlacementBounds.y + this.minOffsetFromStart;
			this.handlePlacementBounds.height = this.handlePlacementBounds.height - (this.minOffsetFromStart + this.minOffsetFromEnd);
		}
		this.UpdateValue();
	}

	private void UpdateValue()
	{
		if (this.valueText != null)
		{
			this.valueText.text = this.val.ToString("0.00");
		}
		this.UpdateHandlePosition();
	}

	private void UpdateHandlePosition()
	{
		// Maps the value to 0..1 along the track: with values 0..10, 2.5 gives 0.25, or 0.75 when
		// reversed, and the handle sits a quarter of the way along the trimmed track.
		float normalizedValue = (this.val - this.values.min) / (this.values.max - this.values.min);
		if (this.isReverse)
		{
			normalizedValue = 1f - normalizedValue;
		}
		Vector2 localPosition = this.handle.localPosition.ToVector2();
		if (this.isHorz)
		{
			localPosition.x = this.handlePlacementBounds.x + this.handlePlacementBounds.width * normalizedValue;
		}
		else
		{
			localPosition.y = this.handlePlacementBounds.y + this.handlePlacementBounds.height * normalizedValue;
		}
		this.handle.localPosition = localPosition.ToVector3();
		this.UpdateFill();
	}

	private void UpdateFill()
	{
		if (this.fill == null)
		{
			return;
		}
		float normalizedValue = (this.val - this.values.min) / (this.values.max - this.values.min);
		if (this.isReverse)
		{
			normalizedValue = 1f - normalizedValue;
		}
		Vector2 sizeDelta = this.fill.sizeDelta;
		if (this.isHorz)
		{
			// Shrinks the fill by the track length past the handle plus the end offset: a width of
			// 170 at 0.25 with an end offset of 20 gives -(170 - 42.5 + 20) = -147.5.
			sizeDelta.x = (this.handlePlacementBounds.width - this.handlePlacementBounds.width * normalizedValue + this.minOffsetFromEnd) * -1f;
		}
		else
		{
			sizeDelta.y = (this.handlePlacementBounds.height - this.handlePlacementBounds.height * normalizedValue + this.minOffsetFromEnd) * -1f;
		}
		this.fill.sizeDelta = sizeDelta;
	}

	protected override void RegisterInputListeners_Internal(int assignedPriority)
	{
		base.RegisterInputListeners_Internal(assignedPriority);
		InputController.RegisterToSingleButtonEvent("MenuCancel", new Action<SingleButtonInputEvent>(this.OnInputCancel), assignedPriority, this.ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal()
	{
		base.UnregisterInputListeners_Internal();
		InputController.UnregisterFromSingleButtonEvent("MenuCancel", new Action<SingleButtonInputEvent>(this.OnInputCancel));
	}

	protected virtual bool CanProcessSliderInput()
	{
		return this.CanProcessInput() && this.isEnabled && (!this.requireActiveSelection || this.isSelected);
	}

	protected override void ProcessDirectionInputEvent(SingleButtonInputEvent e, EInputDirection dir)
	{
		// Direction input edits the value first. Only directions that are off the slider's axis,
		// or input the slider cannot process, fall through to the base navigation.
		if (!this.ProcessSliderValueInput(e, dir))
		{
			base.ProcessDirectionInputEvent(e, dir);
		}
	}

	protected virtual bool ProcessSliderValueInput(SingleButtonInputEvent e, EInputDirection dir)
	{
		if (this.CanProcessSliderInput() && e.IsButtonCurrentlyPressed())
		{
			TimerWrapper repeatTimer;
			if (this.isHorz)
			{
				if (dir == EInputDirection.Left)
				{
					repeatTimer = this.leftTimer;
				}
				else if (dir == EInputDirection.Right)
				{
					repeatTimer = this.rightTimer;
				}
				else
				{
					repeatTimer = null;
				}
			}
			else if (dir == EInputDirection.Up)
			{
				repeatTimer = this.upTimer;
			}
			else if (dir == EInputDirection.Down)
			{
				repeatTimer = this.downTimer;
			}
			else
			{
				repeatTimer = null;
			}
			if (repeatTimer == null)
			{
				return false;
			}
			// A new step happens only when that direction's timer is idle, and the timer then
			// starts with holdRepeatTime on unscaled time, so a held press repeats at that
			// interval.
			if (!repeatTimer.IsRunningSafe())
			{
				repeatTimer.StartAutoTimer(this.holdRepeatTime, null, true, GameUpdate.ETimerType.UnscaledTime);
				// Left and Down lower the value and Right and Up raise it, each flipped when
				// isReverse is set.
				int step = this.isHorz ? ((dir == EInputDirection.Left) ? (this.isReverse ? 1 : -1) : (this.isReverse ? -1 : 1)) : ((dir == EInputDirection.Up) ? (this.isReverse ? -1 : 1) : (this.isReverse ? 1 : -1));
				this.SetValue(this.GetValue() + (float)step * this.incrementSize);
			}
			// Consumes the press even while the timer runs, so a held direction never reaches
			// navigation between steps.
			e.Consume(false);
			return true;
		}
		return false;
	}

	protected virtual void OnInputCancel(SingleButtonInputEvent e)
	{
		// Cancel only deselects in the active-selection mode; otherwise it leaves the event alone.
		if (this.requireActiveSelection && this.CanProcessSliderInput() && e.IsButtonDown())
		{
			this.isSelected = false;
			e.Consume(true);
		}
	}

	public override void Hover(bool playSound = true)
	{
		base.Hover(playSound);
		// Without requireActiveSelection, hovering alone selects the slider, and only if the base
		// Hover actually set the hover state.
		if (this.isHover && !this.requireActiveSelection)
		{
			this.isSelected = true;
		}
		this.RefreshLabelColor(this.difficulty);
	}

	public override void Unhover()
	{
		base.Unhover();
		this.isSelected = false;
		this.RefreshLabelColor(this.difficulty);
	}

	protected override void Click()
	{
		if (!this.isHover || !this.isEnabled)
		{
			return;
		}
		// A click only matters in the active-selection mode, where it selects an unselected slider
		// and runs the base click; otherwise clicks do nothing here.
		if (this.requireActiveSelection && !this.isSelected)
		{
			this.isSelected = true;
			base.Click();
		}
	}

	public override void OnPointerUp(PointerEventData eventData)
	{
		base.OnPointerUp(eventData);
		if (!this.isEnabled)
		{
			return;
		}
		this.updatePointer = false;
	}

	public override void OnPointerDown(PointerEventData eventData)
	{
		base.OnPointerDown(eventData);
		if (!this.isEnabled)
		{
			return;
		}
		this.updatePointer = true;
	}

	protected virtual void Update()
	{
		if (this.updateBounds)
		{
			this.UpdateBounds();
		}
		// A drag moves the value only while the pointer is held down and the slider is selected.
		if (this.updatePointer && this.isSelected)
		{
			Vector2 pointer = this.cam.ScreenToWorldPoint(Input.mousePosition).ToVector2();
			// The trimmed track is relative to the background, so it is shifted to the
			// background's screen position and then converted to world space to compare it with
			// the pointer.
			Vector2 screenPoint = this.cam.WorldToScreenPoint(this.background.position).ToVector2();
			LightFallRect screenTrack = this.handlePlacementBounds;
			screenTrack.Translate(screenPoint);
			Vector2 min = this.cam.ScreenToWorldPoint(screenTrack.min.ToVector3()).ToVector2();
			Vector2 max = this.cam.ScreenToWorldPoint(screenTrack.max.ToVector3()).ToVector2();
			LightFallRect worldTrack = new LightFallRect(min, max - min);
			Func<Vector2, bool> isInTrack = this.isHorz ? new Func<Vector2, bool>(worldTrack.ContainsHorizontally) : new Func<Vector2, bool>(worldTrack.ContainsVertically);
			// The value follows the pointer only while the pointer is inside the track along the
			// slider's axis.
			if (isInTrack(pointer))
			{
				float fraction;
				if (this.isHorz)
				{
					fraction = (pointer.x - worldTrack.x) / worldTrack.width;
				}
				else
				{
					fraction = (pointer.y - worldTrack.y) / worldTrack.height;
				}
				if (this.isReverse)
				{
					fraction = 1f - fraction;
				}
				// Maps the pointer's place in the track to the range: 30% of the way along 0..10
				// gives 3, or 7 when reversed.
				this.SetValue(this.values.min + fraction * (this.values.max - this.values.min));
			}
		}
	}

	public void RefreshDifficultyAssets(EDifficulty difficulty)
	{
		this.difficulty = difficulty;
		this.RefreshLabelColor(difficulty);
		Image handleImage = this.handle.GetComponent<Image>();
		if (handleImage != null)
		{
			// Hard uses the hard sprites, and every other difficulty uses the normal ones.
			handleImage.sprite = ((difficulty == EDifficulty.Hard) ? this.hardHandleSprite : this.normalHandleSprite);
		}
		// fill may be absent, as in UpdateFill.
		Image fillImage = (this.fill != null) ? this.fill.GetComponent<Image>() : null;
		if (fillImage != null)
		{
			fillImage.sprite = ((difficulty == EDifficulty.Hard) ? this.hardFillSprite : this.normalFillSprite);
		}
	}

	private void RefreshLabelColor(EDifficulty difficulty)
	{
		if (this.label != null)
		{
			// The hover color takes precedence over the difficulty color.
			if (this.isHover)
			{
				this.label.color = this.hoverColor;
				return;
			}
			this.label.color = ((difficulty == EDifficulty.Hard) ? this.hardColor : this.normalColor);
		}
	}

	[Header("Value")]
	public float incrementSize = 0.5f;

	public MinMax values = new MinMax(0f, 10f);

	public float holdRepeatTime = 0.075f;

	[Header("Visual")]
	public RectTransform background;

	public RectTransform fill;

	public RectTransform handle;

	public Text valueText;

	public float minOffsetFromStart;

	public float minOffsetFromEnd;

	[Header("Options")]
	public bool isReverse;

	/// <summary>
	/// When set, Update recomputes the track bounds every frame instead of only in Start.
	/// </summary>
	public bool updateBounds;

	public bool requireActiveSelection;

	[Header("Difficulty")]
	public Text label;

	public Sprite normalHandleSprite;

	public Sprite hardHandleSprite;

	public Sprite normalFillSprite;

	public Sprite hardFillSprite;

	public Color hoverColor;

	public Color normalColor;

	public Color hardColor;

	private bool isSelectedInternal;

	private float val;

	private LightFallRect handlePlacementBounds;

	private bool isHorz;

	private bool updatePointer;

	private int selectedHash;

	private Camera cam;

	private TimerWrapper leftTimer;

	private TimerWrapper rightTimer;

	private TimerWrapper upTimer;

	private TimerWrapper downTimer;

	/// <summary>
	/// Last difficulty passed in, kept so that Hover and Unhover can restore the matching label
	/// color.
	/// </summary>
	private EDifficulty difficulty;
}
