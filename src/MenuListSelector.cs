/*
 * Cycles a menu entry through a fixed list of strings with left and right input, wrapping at both
 * ends. It shows the current item in a label, either localized or as raw text. Awake lets
 * subclasses fill items through PreInitializeItemsList and then resets the index to 0. Start draws
 * the first label and keeps following language changes. Every move goes through
 * RefreshCurrentSelection, which subclasses extend and which raises onSelectionRefreshed. With
 * requireActiveSelection set, the entry must be clicked into before left and right change it, and
 * cancel leaves it; otherwise hovering alone selects it.
 */
using TelmeTra;
using I2.Loc;
using System;
using UnityEngine;
using UnityEngine.UI;

public class MenuListSelector : MenuButton
{
    private const string RIGHT_ANIM_TRIGGER = "Right";
    private const string LEFT_ANIM_TRIGGER = "Left";

    /// <summary>
    /// Indexed by currentSelection; RefreshCurrentSelection reads items[currentSelection] without a
    /// range check, so the list needs at least one entry.
    /// </summary>
    public string[] items = new string[] { "DefaultSelection" };
    public Text label;
    public bool doLocalizeItems = true;
    /// <summary>
    /// Unscaled seconds between the press that moves once and the first repeat while held;
    /// holdRepeatTime is the gap between later repeats.
    /// </summary>
    public float initialHoldRepeatTime = 0.5f;
    public float holdRepeatTime = 0.075f;
    public bool requireActiveSelection = false;

    [Header("Difficulty Assets")]
    public Text staticLabel;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    /// <summary>
    /// Last difficulty passed to SetDifficultyAssets, reused by Hover and Unhover to recolor
    /// staticLabel.
    /// </summary>
    EDifficulty difficulty;

    /// <summary>
    /// Raised at the end of every RefreshCurrentSelection, after the label has been updated.
    /// </summary>
    public event Action<MenuListSelector> onSelectionRefreshed;

    public bool isSelected
    {
        get { return isSelectedInternal; }
        protected set
        {
            isSelectedInternal = value;
            // selectedHash stays 0 until Awake computes it, so values set earlier are only stored;
            // OnEnable reassigns the property to push the stored value into the animator.
            if (anim != null && anim.isActiveAndEnabled && selectedHash != 0)
            {
                anim.SetBool(selectedHash, value);
            }
        }
    }

    int selectedHash;
    bool isSelectedInternal;
    /// <summary>
    /// Wrapped into 0..items.Length-1 by the input handling below; subclasses may also set it
    /// directly before Start draws the label.
    /// </summary>
    protected int currentSelection;
    TimerWrapper leftTimer;
    TimerWrapper rightTimer;

    #region Initializers
    protected override void Awake()
    {
        base.Awake();

        // Runs before currentSelection is reset, so subclasses can build items here but must pick
        // their starting index later, in Start.
        PreInitializeItemsList();

        currentSelection = 0;
        selectedHash = Animator.StringToHash("selected");
        leftTimer = new TimerWrapper();
        rightTimer = new TimerWrapper();
    }

    protected override void Start()
    {
        base.Start();

        // Draws the label for the starting index; subclasses that choose that index in Start do so
        // before calling base.Start.
        RefreshCurrentSelection();
        // Relocalizes the label whenever the language changes; OnDestroy removes this handler.
        LocalizationManager.OnLocalizeEvent += OnChangeLang;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        LocalizationManager.OnLocalizeEvent -= OnChangeLang;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        isSelected = isSelected; // Force animator to update
    }

    /// <summary>
    /// Hook for subclasses to replace items before the first refresh; empty by default.
    /// </summary>
    protected virtual void PreInitializeItemsList()
    {
    }
    #endregion Initializers

    #region Difficulty Assets
    public void SetDifficultyAssets(EDifficulty difficulty)
    {
        this.difficulty = difficulty;

        // The hover color takes priority over the difficulty color.
        if (isHover)
        {
            staticLabel.color = hoverColor;
        }
        else
        {
            staticLabel.color = difficulty == EDifficulty.Hard ? hardColor : normalColor;
        }
    }
    #endregion Difficulty Assets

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

    protected virtual bool CanProcessSelectionInput()
    {
        // Without requireActiveSelection only the base input checks and isEnabled apply; with it,
        // the entry must also have been clicked into.
        return CanProcessInput() && isEnabled && (!requireActiveSelection || isSelected);
    }

    protected override void ProcessDirectionInputEvent(SingleButtonInputEvent e, EInputDirection dir)
    {
        if (!ProcessListSelectionChangeInput(e, dir)) // If Left or Right is processed here, don't let the base class process that event.
        {
            base.ProcessDirectionInputEvent(e, dir);
        }
    }

    protected virtual bool ProcessListSelectionChangeInput(SingleButtonInputEvent e, EInputDirection dir)
    {
        if (CanProcessSelectionInput())
        {
            // Up and down get no timer, so they return false and fall through to the base
            // navigation.
            TimerWrapper timer = dir == EInputDirection.Left ? leftTimer : dir == EInputDirection.Right ? rightTimer : null;

            if (timer == null)
                return false;

            bool moveSelection;

            // A fresh press moves at once and arms the longer first-repeat delay.
            if (e.IsButtonDown())
            {
                moveSelection = true;
                timer.StartAutoTimer(initialHoldRepeatTime, null, true, GameUpdate.ETimerType.UnscaledTime);
                e.Consume(false);
            }
            else if (e.IsButtonUp())
            {
                moveSelection = false;
                // Releasing the button stops repeats by cancelling the running timer.
                timer.SafeCancel();
                e.Consume(false);
            }
            else if (e.IsButtonCurrentlyPressed())
            {
                // While held, a move happens only after the previous delay has expired, and each
                // such move rearms the shorter delay. With the defaults, moves come at 0 s, about
                // 0.5 s, and then about every 0.075 s.
                moveSelection = !timer.IsRunningSafe();
                if (moveSelection)
                    timer.StartAutoTimer(holdRepeatTime, null, true, GameUpdate.ETimerType.UnscaledTime);

                e.Consume(false);
            }
            else
            {
                moveSelection = false;
            }

            // With three items, Right from index 2 wraps to 0 and Left from index 0 wraps to 2.
            if (moveSelection)
            {
                if (dir == EInputDirection.Right)
                {
                    ++currentSelection;
                    if (currentSelection >= items.Length)
                        currentSelection = 0;

                    if (anim != null)
                        anim.SetTrigger(RIGHT_ANIM_TRIGGER);
                }
                else
                {
                    --currentSelection;
                    if (currentSelection < 0)
                        currentSelection = items.Length - 1;

                    if (anim != null)
                        anim.SetTrigger(LEFT_ANIM_TRIGGER);
                }

                RefreshCurrentSelection();
            }

            // Left and right are claimed even on frames that do not move, so the base class never
            // sees them while selection input is allowed.
            return true;
        }

        return false;
    }

    protected virtual void OnInputCancel(SingleButtonInputEvent e)
    {
        // Cancel only matters in click-to-select mode, where a fresh press drops the selection and
        // consumes the event.
        if (requireActiveSelection && CanProcessSelectionInput())
        {
            if (e.IsButtonDown())
            {
                isSelected = false;
                e.Consume(true);
            }
        }
    }

    public override void Hover(bool playSound = true)
    {
        base.Hover(playSound);

        // Without requireActiveSelection, hovering is enough to select the entry, and Unhover
        // always clears it.
        if (isHover && !requireActiveSelection)
        {
            isSelected = true;
        }

        SetDifficultyAssets(difficulty);
    }
    public override void Unhover()
    {
        base.Unhover();

        isSelected = false;

        SetDifficultyAssets(difficulty);
    }

    protected override void Click()
    {
        // base.Click runs only when click-to-select mode turns the selection on; in hover mode, or
        // on a second click, nothing happens.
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
    #endregion Input

    #region Selection and Refresh
    public bool GetSelectedItem(out string text, out bool isTextLocKey, out string localized, out int index, out ItemMetaData metaData)
    {
        // For an out-of-range index, every output gets an empty value, index becomes -1, and false
        // is returned.
        if (currentSelection < 0 || currentSelection >= items.Length)
        {
            text = string.Empty;
            isTextLocKey = false;
            localized = string.Empty;
            index = -1;
            metaData = new ItemMetaData();
            return false;
        }

        text = items[currentSelection];
        isTextLocKey = doLocalizeItems;
        // localized is whatever the label currently shows, so it reflects the last
        // RefreshCurrentSelection.
        localized = label.text;
        index = currentSelection;
        metaData = GetItemMetaData(currentSelection);
        return true;
    }

    /// <summary>
    /// The default returns a new empty ItemMetaData on each call; MenuSettingListSelector returns
    /// its per-item setting values instead.
    /// </summary>
    protected virtual ItemMetaData GetItemMetaData(int index)
    {
        return new ItemMetaData();
    }

    /// <summary>
    /// None unless a subclass ties the list to a setting.
    /// </summary>
    public virtual ELightFallSetting GetAffectedSetting()
    {
        return ELightFallSetting.None;
    }

    public virtual void RefreshCurrentSelection()
    {
        if (label != null)
        {
            // Localized items are treated as keys and drawn with the named UI font; otherwise the
            // item text is shown as is.
            if (doLocalizeItems)
                LocalizationUtils.LocalizeText(ref label, items[currentSelection], "Font_UI-Text-Light");
            else
                label.text = items[currentSelection];
        }

        onSelectionRefreshed.SafeInvoke(this);
    }
    #endregion Selection and Refresh

    #region Language
    void OnChangeLang()
    {
        RefreshCurrentSelection();
    }
    #endregion Language

    #region Internal Classes
    public class ItemMetaData
    {
    }
    #endregion Internal Classes
}
