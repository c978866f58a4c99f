/*
 * Integer slider clamped to values.min..values.max. It is drawn by moving a handle and resizing a
 * fill within the background rect, minus start and end insets, along whichever axis is longer.
 * Directional input steps the value by one with a repeat delay, and a held pointer maps the cursor
 * position onto the range each frame. Every change goes through SetValue, which clamps, redraws
 * and raises onValueChanged. As in the list selector, requireActiveSelection makes the slider need
 * a click before it accepts input. Label color and sprites follow hover state and difficulty.
 */
using TelmeTra;
using I2.Loc;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuSlider : MenuButton
{
    [Header("Visual")]
    public RectTransform background;
    public RectTransform fill;
    public RectTransform handle;
    public Text valueText;

    /// <summary>
    /// Insets in local units, trimmed from the start and end of the handle's travel by
    /// UpdateBounds.
    /// </summary>
    public float minOffsetFromStart = 0f;
    public float minOffsetFromEnd = 0f;

    [Header("Options")]
    public bool isReverse;
    public bool updateBounds;
    public bool requireActiveSelection;
    /// <summary>
    /// When set, a step happens on release instead of while the direction is held.
    /// </summary>
    public bool moveOnRelease;

    [Header("Value")]
    public MinMaxInt values = new MinMaxInt(0, 10);
    public float holdRepeatTime = 0.075f;

    [Header("Difficulty")]
    public Text label;
    public Sprite normalHandleSprite;
    public Sprite hardHandleSprite;
    public Sprite normalFillSprite;
    public Sprite hardFillSprite;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;

    bool isSelectedInternal;
    int val;
    /// <summary>
    /// Background rect shrunk by the insets along the slider axis; rebuilt on every redraw so that
    /// size changes are picked up.
    /// </summary>
    LightFallRect handlePlacementBounds;
    bool isHorz;
    /// <summary>
    /// True between pointer down and pointer up while enabled; Update drags the value only then.
    /// </summary>
    bool updatePointer;
    Camera cam;
    TimerWrapper leftTimer;
    TimerWrapper rightTimer;
    TimerWrapper upTimer;
    TimerWrapper downTimer;
    /// <summary>
    /// Lets the first SetValue run even when the requested value equals the 0 already in val.
    /// </summary>
    bool hasBeenSet;

    EDifficulty difficulty;

    public event Action<MenuSlider> onValueChanged;

    #region Initializers
    protected override void Awake()
    {
        base.Awake();

        leftTimer = new TimerWrapper();
        rightTimer = new TimerWrapper();
        upTimer = new TimerWrapper();
        downTimer = new TimerWrapper();
    }

    protected override void Start()
    {
        base.Start();

        // Camera of the parent menu's canvas, used in Update to map the cursor.
        cam = parentMenu.GetComponent<Canvas>().GetCamera();

        UpdateBounds();

        // The first call always redraws and raises onValueChanged because hasBeenSet is still
        // false; a values.min above 0 clamps it up.
        SetValue(0);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        isSelected = isSelected;
    }
    #endregion Initializers

    public bool isSelected
    {
        get { return isSelectedInternal; }
        protected set { isSelectedInternal = value; }
    }

    public int GetValue()
    {
        return val;
    }

    public void SetValue(int value)
    {
        if (hasBeenSet && val == value)
            return;

        hasBeenSet = true;

        // With values 0..10, SetValue(-3) stores 0 and SetValue(12) stores 10.
        val = Mathf.Clamp(value, values.min, values.max);

        UpdateValue();

        onValueChanged.SafeInvoke(this);
    }

    public void UpdateBounds()
    {
        handlePlacementBounds = background.rect;
        // A background wider than it is tall is treated as horizontal, so orientation follows the
        // layout rather than a setting.
        isHorz = handlePlacementBounds.width > handlePlacementBounds.height;
        if(isHorz)
        {
            handlePlacementBounds.x += minOffsetFromStart;
            // With a width of 200 and insets of 10 and 20, travel starts at x+10 and spans 170.
            handlePlacementBounds.width -= (minOffsetFromStart + minOffsetFromEnd);
        }
        else
        {
            handlePlacementBounds.y += minOffsetFromStart;
            handlePlacementBounds.height -= (minOffsetFromStart + minOffsetFromEnd);
        }
    }

    void UpdateValue()
    {
        if(valueText != null)
        {
            LocalizationUtils.LocalizeFont(ref valueText, val.ToString(), "Font_UI-Numbers");
        }

        UpdateBounds();
        UpdateHandlePosition();
    }

    void UpdateHandlePosition()
    {
        // With values 0..10 and val 5, ratio is 0.5 and the handle sits halfway along the trimmed
        // bounds; with isReverse, val 3 sits where 7 would.
        float ratio = (float)(val - values.min) / (float)(values.max - values.min);
        if (isReverse)
            ratio = 1f - ratio;

        // Only the axis coordinate is replaced; the other keeps the handle's current local value.
        Vector2 p = handle.localPosition.ToVector2();

        if (isHorz)
        {
            p.x = handlePlacementBounds.x + handlePlacementBounds.width * ratio;
        }
        else
        {
            p.y = handlePlacementBounds.y + handlePlacementBounds.height * ratio;
        }

        handle.localPosition = p.ToVector3();

        UpdateFill();
    }

    void UpdateFill()
    {
        if (fill == null)
            return;

        float ratio = (float)(val - values.min) / (float)(values.max - values.min);
        if (isReverse)
            ratio = 1f - ratio;

        Vector2 s = fill.sizeDelta;

        if (isHorz)
        {
            // The fill shrinks by the unfilled part of the travel plus the end inset: with width
            // 170, ratio 0.5 and end inset 20, sizeDelta.x becomes -(170-85+20) = -105.
            s.x = (handlePlacementBounds.width - handlePlacementBounds.width * ratio + minOffsetFromEnd) * -1f;
        }
        else
        {
            s.y = (handlePlacementBounds.height - handlePlacementBounds.height * ratio + minOffsetFromEnd) * -1f;
        }

        fill.sizeDelta = s;
    }

    #region Input
    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
    }

    protected virtual bool CanProcessSliderInput()
    {
        return CanProcessInput() && isEnabled && (!requireActiveSelection || isSelected);
    }

    protected override void ProcessDirectionInputEvent(SingleButtonInputEvent e, EInputDirection dir)
    {
        if (!ProcessSliderValueInput(e, dir)) // If the direction is processed here, don't let the base class process that event.
        {
            base.ProcessDirectionInputEvent(e, dir);
        }
    }

    protected virtual bool ProcessSliderValueInput(SingleButtonInputEvent e, EInputDirection dir)
    {
        // Default mode reacts while the direction is held; moveOnRelease reacts only on release.
        if(CanProcessSliderInput() && ((!moveOnRelease && e.IsButtonCurrentlyPressed()) || (moveOnRelease && e.IsButtonUp())))
        {
            TimerWrapper timer;

            if (isHorz)
            {
                // Only the two directions along the slider axis get a timer; the others return
                // false and fall through to the base navigation.
                timer = dir == EInputDirection.Left ? leftTimer : dir == EInputDirection.Right ? rightTimer : null;
            }
            else
            {
                timer = dir == EInputDirection.Up ? upTimer : dir == EInputDirection.Down ? downTimer : null;
            }

            if (timer == null)
                return false;

            // The first accepted event steps at once, and while held the next step waits until
            // holdRepeatTime has passed; unlike the list selector, there is no longer first delay.
            if (!timer.IsRunningSafe())
            {
                timer.StartAutoTimer(holdRepeatTime, null, true, GameUpdate.ETimerType.UnscaledTime);
                // Left or down steps -1 and right or up steps +1; isReverse flips both.
                int dirVal = isHorz? dir == EInputDirection.Left ? isReverse ? 1 : -1 : isReverse ? -1 : 1 : dir == EInputDirection.Up ? isReverse ? -1 : 1 : isReverse ? 1 : -1;
                SetValue(GetValue() + dirVal);
            }

            // Consumed on every accepted event, including those where the timer blocked the step.
            e.Consume(false);

            return true;
        }

        return false;
    }

    protected virtual void OnInputCancel(SingleButtonInputEvent e)
    {
        // Cancel only matters in click-to-select mode, where a fresh press drops the selection.
        if (requireActiveSelection && CanProcessSliderInput())
        {
            if (e.IsButtonDown())
            {
                isSelected = false;
                e.Consume(true);
            }
        }
    }
    #endregion Input

    #region Pointer
    public override void Hover(bool playSound = true)
    {
        base.Hover(playSound);

        // Without requireActiveSelection, hovering selects the slider and Unhover always clears
        // it.
        if (isHover && !requireActiveSelection)
        {
            isSelected = true;
        }

        RefreshLabelColor(difficulty);
    }

    public override void Unhover()
    {
        base.Unhover();

        isSelected = false;

        RefreshLabelColor(difficulty);
    }

    protected override void Click()
    {
        // base.Click runs only when click-to-select mode turns the selection on.
        if (!isHover || !isEnabled)
            return;

        if (requireActiveSelection)
        {
            if (!isSelected)
            {
                isSelected = true;
                base.Click();
            }
        }
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);

        // A disabled slider leaves updatePointer as it was.
        if (!isEnabled)
            return;

        updatePointer = false;
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);

        if (!isEnabled)
            return;

        updatePointer = true;
    }

    protected virtual void Update()
    {
        // Dragging needs both a held pointer and a selected slider.
        if (updatePointer && isSelected)
        {
            Vector2 pos = cam.ScreenToWorldPoint(Input.mousePosition).ToVector2();

            // handlePlacementBounds is local to the background, so it is shifted by the
            // background's screen position and its corners are converted to world space to compare
            // with the cursor.
            Vector2 bgScreen = cam.WorldToScreenPoint(background.position).ToVector2();
            LightFallRect bounds = handlePlacementBounds;
            bounds.Translate(bgScreen);
            Vector2 min = cam.ScreenToWorldPoint(bounds.min.ToVector3()).ToVector2();
            Vector2 max = cam.ScreenToWorldPoint(bounds.max.ToVector3()).ToVector2();
            LightFallRect boundsWorld = new LightFallRect(min, max - min);

            // Positions beyond the track along its axis leave the value alone, so dragging past an
            // end does not snap to it.
            if ((isHorz ? boundsWorld.ContainsHorizontally(pos) : boundsWorld.ContainsVertically(pos)))
            {
                float p;
                if (isHorz)
                {
                    p = (pos.x - boundsWorld.x) / boundsWorld.width;
                }
                else
                {
                    p = (pos.y - boundsWorld.y) / boundsWorld.height;
                }

                if (isReverse)
                    p = 1f - p;

                // For values 0..10 and a cursor 34% along the track, this gives 0 + round(3.4) =
                // 3.
                int val = values.min + Mathf.RoundToInt(p * (values.max - values.min));
                SetValue(val);
            }
        }
    }
    #endregion Pointer

    #region Difficulty Assets
    public void RefreshDifficultyAssets(EDifficulty difficulty)
    {
        this.difficulty = difficulty;

        RefreshLabelColor(difficulty);

        // handle must be assigned, but its Image is optional.
        Image handleImg = handle.GetComponent<Image>();
        if (handleImg != null)
        {
            handleImg.sprite = difficulty == EDifficulty.Hard ? hardHandleSprite : normalHandleSprite;
        }

        // fill may be absent, as in UpdateFill.
        Image fillImg = fill != null ? fill.GetComponent<Image>() : null;
        if (fillImg != null)
        {
            fillImg.sprite = difficulty == EDifficulty.Hard ? hardFillSprite : normalFillSprite;
        }
    }

    private void RefreshLabelColor(EDifficulty difficulty)
    {
        if (label != null)
        {
            // The hover color takes priority over the difficulty color.
            if (isHover)
            {
                label.color = hoverColor;
            }
            else
            {
                label.color = difficulty == EDifficulty.Hard ? hardColor : normalColor;
            }
        }
    }
    #endregion Difficulty Assets
}
