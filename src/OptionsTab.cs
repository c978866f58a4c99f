/*
 * Runs one tab of a tabbed options menu, with a single static reference shared by all tabs marking
 * which one is active. ActivateTab hands off from the previous tab, shows this tab's contents and
 * either gives focus to its buttons or takes it away. It also flags a transition until the
 * animator's next animation on layer 0 reports done. The tab's buttons are gathered from its
 * hierarchy, leaving out any marked for deletion on the current platform. Focus methods enable or
 * disable those buttons and remember the hovered one so hover can be put back on it. The title
 * color shows whether the tab is active or, if not, whether the difficulty is hard.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsTab : MenuComponent
{
    public string tabName = string.Empty;

    public GameObject tabContents;
    public RuntimePlatform[] deleteOnPlatforms;

    /// <summary>
    /// Every OptionsTab shares this field, and isTabActive compares against it, so at most one tab
    /// reports itself active.
    /// </summary>
    private static OptionsTab s_ActiveTab = null;
    /// <summary>
    /// Index into childrenOptions that TakeFocus hovers. YieldFocus sets it to the button that was
    /// hovered, and RefreshChildrenOptions resets it to 0.
    /// </summary>
    private int activeSelection;
    protected System.Collections.Generic.List<MenuButton> childrenOptions;

    private const string ACTiVE_ANIM_PARAM = "IsActive";
    private const string INVALID_ACTIVATION_ANIM_TRIGGER = "ActivateInvalid";
    private const int ANIM_LAYER = 0;
    /// <summary>
    /// Handle for the animation wait started in ActivateTab; OnDestroy cancels it.
    /// </summary>
    private UnhandledOperation.Wrapper animWaitOp;

    #region Difficulty Assets
    [Header("Difficulty Assets")]
    public Text tabTitle;
    public Color hoverColor;
    public Color normalColor;
    public Color hardColor;
    /// <summary>
    /// Last difficulty given to RefreshDifficultyAssets; ActivateTab reuses it to recolor both this
    /// tab and the tab it replaces.
    /// </summary>
    private EDifficulty difficulty;
    #endregion

    public OptionsTab() : base(true, false, false) { }

    public bool isTabActive { get { return s_ActiveTab == this; } }
    public bool isInTransition { get; private set; }
    public Animator cachedAnimator { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        isInTransition = false;
        animWaitOp = new UnhandledOperation.Wrapper();

        cachedAnimator = GetComponent<Animator>();

        // The buttons are collected and then all disabled, so every tab starts unfocused, with its
        // animator bool false and its contents hidden.
        RefreshChildrenOptions();
        YieldFocus();

        if (cachedAnimator != null)
        {
            cachedAnimator.SetBool(ACTiVE_ANIM_PARAM, false);
        }
        
        if (tabContents != null)
        {
            tabContents.SetActive(false);
        }
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnDestroy()
    {
        animWaitOp.SafeCancel();

        if (s_ActiveTab == this)
        {
            // The shared reference is cleared before the teardown calls, so a later ActivateTab on
            // another tab does not call into this destroyed one.
            s_ActiveTab = null;
            YieldFocus();
            DeactivateTab();
        }

        base.OnDestroy();
    }

    public void EnsureChildrenOptionsInit()
    {
        // Rebuilds only when the list is missing or empty, so a filled list keeps its order and
        // activeSelection.
        if (childrenOptions == null || childrenOptions.Count < 1)
        {
            RefreshChildrenOptions();
        }
    }

    public void RefreshChildrenOptions()
    {
        childrenOptions = this.GetComponentsInHierarchy<MenuButton>();
        activeSelection = 0;

        // Walks backwards so that RemoveAt does not shift entries still to be visited. The
        // DeleteOnPlatform component is looked for on the button first, then on its direct parent.
        for (int i = childrenOptions.Count - 1; i >= 0; --i)
        {
            var option = childrenOptions[i];
            DeleteOnPlatform delete = option.GetComponent<DeleteOnPlatform>();

            if (delete == null)
            {
                delete = option.transform.parent.GetComponent<DeleteOnPlatform>();
            }

            if (delete != null && delete.ShouldDelete())
            {
                childrenOptions.RemoveAt(i);
            }
        }
    }

    public virtual void TakeFocus()
    {
        EnsureChildrenOptionsInit();

        for (int i = 0; i < childrenOptions.Count; ++i)
        {
            if (childrenOptions[i] != null)
            {
                childrenOptions[i].Enable();

                // Only the remembered index is hovered and the rest are unhovered; if
                // activeSelection is out of range, no button ends up hovered.
                if (i == activeSelection)
                {
                    childrenOptions[i].Hover(false);
                }
                else
                {
                    childrenOptions[i].Unhover();
                }
            }
        }
    }

    public virtual void YieldFocus()
    {
        EnsureChildrenOptionsInit();

        for (int i = 0; i < childrenOptions.Count; ++i)
        {
            if (childrenOptions[i] != null)
            {
                // If several buttons report hover, the last one in the list becomes
                // activeSelection.
                if (childrenOptions[i].isHover)
                {
                    activeSelection = i;
                    childrenOptions[i].Unhover();
                }

                childrenOptions[i].Disable();
            }
        }
    }

    public void ActivateTab(bool doFocus = false)
    {
        if (s_ActiveTab != null)
        {
            s_ActiveTab.YieldFocus();
            s_ActiveTab.DeactivateTab();
        }

        // The previous tab has already yielded and deactivated. Once the static field points here,
        // prevTab's isTabActive is false, so its title gets the normal or hard color while this
        // tab gets hoverColor.
        var prevTab = s_ActiveTab;
        s_ActiveTab = this;

        RefreshDifficultyAssets(difficulty);

        if (prevTab != null)
        {
            prevTab.RefreshDifficultyAssets(difficulty);
        }

        if (tabContents != null)
        {
            tabContents.SetActive(true);
        }

        if (doFocus)
        {
            TakeFocus();
        }
        else
        {
            YieldFocus();
        }

        Singletons.audio.PlaySound("UI_OptionsTab");

        // A transition starts only while the bool is false. The wait is registered before the bool
        // flips, so OnTransitionAnimDone clears isInTransition when the next layer-0 animation
        // finishes.
        if (cachedAnimator != null && !cachedAnimator.GetBool(ACTiVE_ANIM_PARAM))
        {
            isInTransition = true;
            animWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, OnTransitionAnimDone);
            cachedAnimator.SetBool(ACTiVE_ANIM_PARAM, true);
        }
    }

    public void DeactivateTab()
    {
        // The parameter write is skipped until the Animator is initialized.
        if (cachedAnimator != null && cachedAnimator.isInitialized)
        {
            cachedAnimator.SetBool(ACTiVE_ANIM_PARAM, false);
        }

        if (tabContents != null)
        {
            tabContents.SetActive(false);
        }
    }

    public void PlayInvalidFX()
    {
    }

    private void OnTransitionAnimDone()
    {
        isInTransition = false;
    }

    public void RefreshDifficultyAssets(EDifficulty difficulty)
    {
        this.difficulty = difficulty;

        // The active tab is always hoverColor. An inactive tab is hardColor on EDifficulty.Hard
        // and normalColor on any other difficulty. tabTitle is used without a null check.
        if (isTabActive)
        {
            tabTitle.color = hoverColor;
        }
        else
        {
            tabTitle.color = (difficulty == EDifficulty.Hard) ? hardColor : normalColor;
        }
    }
}
