/*
 * A menu button with an on/off state, flipped by the OK input or a pointer click. Select and
 * Deselect set isSelected, which drives the animator's selected bool, and then raise onSelect or
 * onDeselect for groups and settings toggles to react. The label color and toggle sprite follow
 * the difficulty last passed to RefreshDifficultyAssets, with the hover color taking precedence.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuToggle : MenuButton, IPointerClickHandler
{
    private int selectedHash = Animator.StringToHash("selected");
    private bool boolIsSelected = false;

    public bool isSelected
    {
        get
        {
            return boolIsSelected;
        }
        protected set
        {
            boolIsSelected = value;
            // The animator is updated only while it is active and enabled; OnEnable reassigns the
            // value to bring it up to date after a disabled period.
            if (anim != null && anim.isActiveAndEnabled)
            {
                anim.SetBool(selectedHash, value);
            }
        }
    }
    public bool selectOnStart;

    [Header("Difficulty Assets")]
    public Text label;
    public Image toggleImage;
    public Sprite normalSpriteToggle;
    public Sprite hardSpriteToggle;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;

    public Action<MenuToggle> onSelect;
    public Action<MenuToggle> onDeselect;

    private EDifficulty difficulty;

    protected override void Start()
    {
        base.Start();
        if (selectOnStart)
            this.Select();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        this.isSelected = this.isSelected; //This hack avoids the transition out to entirely triggering between pages, because the animation updated but not the component itself
    }

    /// <summary>
    /// Raises onSelect even when already selected, so listeners run again for an unchanged state.
    /// </summary>
    public virtual void Select()
    {
        this.isSelected = true;
        if (onSelect != null) onSelect(this);
    }

    public virtual void Deselect()
    {
        this.isSelected = false;
        if (onDeselect != null) onDeselect(this);
    }

    protected override void OnInputOk(TelmeTra.SingleButtonInputEvent e)
    {
        // Acts on a press only, and only when CanProcessInput allows; the event is consumed after
        // toggling and Click.
        if (CanProcessInput() && e.IsButtonDown())
        {
            if (isSelected)
            {
                Deselect();
            }
            else
            {
                Select();
            }
            Click();
            e.Consume(true);
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // Pointer clicks check only isEnabled, not CanProcessInput as the OK path does.
        if (!isEnabled)
            return;

        if (isSelected)
        {
            Deselect();
        }
        else
        {
            Select();
        }
        Click();
    }

    public override void Unhover()
    {
        base.Unhover();
        // difficulty is kept from the last RefreshDifficultyAssets call so hover changes can
        // restore the right non-hover color.
        this.RefreshLabelColor(difficulty);
    }

    public override void Hover(bool playSound = true)
    {
        base.Hover(playSound);
        this.RefreshLabelColor(difficulty);
    }

    public void RefreshDifficultyAssets(EDifficulty difficulty)
    {
        this.difficulty = difficulty;
        RefreshLabelColor(difficulty);
        if (toggleImage != null)
        {
            toggleImage.sprite = difficulty == EDifficulty.Hard ? hardSpriteToggle : normalSpriteToggle;
        }
    }

    private void RefreshLabelColor(EDifficulty difficulty)
    {
        if (label != null)
        {
            // Hover color wins over the difficulty color; any difficulty other than Hard uses the
            // normal color.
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
}
