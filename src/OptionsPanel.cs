/*
 * Runs the tabbed options screen. Awake collects the child tabs and drops any listed for deletion
 * on the current platform. TakeFocus hides the HUD user info, switches input to menu mode,
 * activates a tab and colors everything for the last played difficulty. Previous and next tab
 * presses move activeTab by one with clamping, and YieldFocus or OnDestroy restore the HUD info
 * and input mode that were in place at focus.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class OptionsPanel : MenuComponent
{
    public Text version;
    public Image nextTabBtn, prevTabBtn;

    [Header("Difficulty Assets")]
    public Text screenTitle;
    public Color normalColor;
    public Color hardColor;
    public MenuSlider[] sliders;
    public MenuFloatSlider[] fSliders;
    public MenuToggle[] toggles;
    public MenuListSelector[] listSelectors;

    private InputPoller inputPoller;

    /// <summary>
    /// Index into tabs, or -1 when no tab is active; the constructor starts it at -1.
    /// </summary>
    private int activeTab;
    private List<OptionsTab> tabs;

    public bool hasFocus { get; private set; }

    /// <summary>
    /// Snapshots taken in TakeFocus; adjustInputMode records that this panel switched the poller to
    /// menu mode and so must restore it.
    /// </summary>
    private bool wasInPlayMode;
    private bool wasDisplayingUserInfo;
    private bool adjustInputMode;

    public OptionsPanel()
        : base(true, true, false)
    {
        activeTab = -1;
    }

    protected override void Awake()
    {
        base.Awake();
        this.tabs = this.GetComponentsInHierarchy<OptionsTab>();

        RuntimePlatform platform = SupportedPlatforms.GetCurrentPlatform();

        // Walks backwards so RemoveAt does not shift tabs still to be checked: with tabs A, B, C
        // and B removed at index 1, A is next, still at index 0.
        for (int i = this.tabs.Count - 1; i >= 0; --i)
        {
            OptionsTab tab = this.tabs[i];
            for (int j = 0; j < tab.deleteOnPlatforms.Length; ++j)
            {
                if (platform == tab.deleteOnPlatforms[j])
                {
                    UnityEngine.Object.Destroy(tab.gameObject);
                    this.tabs.RemoveAt(i);
                    break;
                }
            }
        }
    }

    protected override void Start()
    {
        base.Start();
        // inputPoller is assigned only here; if TakeFocus runs while it is still null, the input
        // mode is left alone and adjustInputMode stays false.
        inputPoller = Singletons.inputController.GetRawInput(ownerLocalPlayerId);

        if(version != null)
        {
            this.version.text = "v" + ApplicationData.GetInstance().version;
        }
    }

    protected override void OnDestroy()
    {
        // The flag is cleared before ShowUserInfo, so YieldFocus followed by OnDestroy shows the
        // info only once.
        if (wasDisplayingUserInfo)
        {
            wasDisplayingUserInfo = false;
            if (Singletons.hud != null)
            {
                Singletons.hud.ShowUserInfo();
            }
        }

        ResetInputModeIfAppropriate();
        base.OnDestroy();
    }

    private void ResetInputModeIfAppropriate()
    {
        // Play mode is restored only if it was on at focus and this panel switched it; clearing
        // the flag makes a second call do nothing.
        if (wasInPlayMode && adjustInputMode && inputPoller != null)
        {
            inputPoller.EnablePlayMode();
        }
        adjustInputMode = false;
    }

    public void TakeFocus()
    {
        this.hasFocus = true;

        if (Singletons.hud != null)
        {
            wasDisplayingUserInfo = Singletons.hud.IsDisplayingUserInfo();
            Singletons.hud.HideUserInfo();
        }
        else
        {
            wasDisplayingUserInfo = false;
        }

        if (inputPoller != null)
        {
            adjustInputMode = true;
            wasInPlayMode = inputPoller.IsInPlayMode();
            inputPoller.EnableMenuMode();
        }

        // An out-of-range index, such as -1 on first focus, falls back to the first tab; otherwise
        // the tab chosen earlier is reactivated.
        if (activeTab < 0 || activeTab >= tabs.Count)
        {
            ActivateFirstTab();
        }
        else
        {
            SetTabActive();
        }
        RefreshTabIcons();
        RefreshDifficultyAsseets();
    }

    private void RefreshDifficultyAsseets()
    {
        ELevel level;
        EDifficulty difficulty;
        int checkpoint;
        float time;
        Singletons.saveGame.currentProgressionSlot.GetLastPlayed(out level, out difficulty, out checkpoint, out time);
        // Hard selects the hard color; every other difficulty uses the normal color. Null entries
        // in the lists below are skipped.
        this.screenTitle.color = difficulty == EDifficulty.Hard ? hardColor : normalColor;

        for(int i = 0; i < tabs.Count; ++i)
        {
            if(tabs[i] != null)
            {
                tabs[i].RefreshDifficultyAssets(difficulty);
            }
        }

        for (int i = 0; i < sliders.Length; ++i)
        {
            if (sliders[i] != null)
            {
                sliders[i].RefreshDifficultyAssets(difficulty);
            }
        }

        for (int i = 0; i < fSliders.Length; ++i)
        {
            if (fSliders[i] != null)
            {
                fSliders[i].RefreshDifficultyAssets(difficulty);
            }
        }

        for (int i = 0; i < toggles.Length; ++i)
        {
            if (toggles[i] != null)
            {
                toggles[i].RefreshDifficultyAssets(difficulty);
            }
        }

        for (int i = 0; i < listSelectors.Length; ++i)
        {
            if (listSelectors[i] != null)
            {
                listSelectors[i].SetDifficultyAssets(difficulty);
            }
        }
    }

    public void YieldFocus()
    {
        this.hasFocus = false;

        if (wasDisplayingUserInfo)
        {
            wasDisplayingUserInfo = false;
            if (Singletons.hud != null)
            {
                Singletons.hud.ShowUserInfo();
            }
        }

        ResetInputModeIfAppropriate();

        // activeTab is kept, so the next TakeFocus reactivates this same tab.
        if (activeTab >= 0)
        {
            tabs[activeTab].YieldFocus();
        }
    }

    public void ActivateFirstTab()
    {
        if (this.tabs.Count > 0)
        {
            activeTab = 0;
            SetTabActive();
        }
        else
        {
            activeTab = -1;
        }
    }

    public void SetTabActive()
    {
        if (activeTab >= 0)
        {
            tabs[activeTab].ActivateTab(this.hasFocus);
        }
    }

    /// <summary>
    /// Unlike YieldFocus, this also deactivates the tab and resets activeTab to -1, so the next
    /// focus starts from the first tab.
    /// </summary>
    public void SetTabInactive()
    {
        if (activeTab >= 0)
        {
            tabs[activeTab].YieldFocus();
            tabs[activeTab].DeactivateTab();
            activeTab = -1;
        }
    }

    public void ChangeActiveTab(int add)
    {
        // With no tabs or a zero step, nothing changes, not even the icons.
        if (this.tabs.Count <= 0 || add == 0)
            return;

        // Moves by add with clamping and no wrap-around. With three tabs: from 2, adding 1 gives
        // 3, clamped back to 2, so the index is unchanged and the invalid effect plays; from -1,
        // adding -1 gives -2, clamped to 0, which activates the first tab.
        int previousIndex = activeTab;
        activeTab += add;
        if (activeTab < 0)
            activeTab = 0;
        if (activeTab > this.tabs.Count - 1)
            activeTab = this.tabs.Count - 1;
        if (activeTab != previousIndex)
        {
            SetTabActive();
        }
        else
        {
            PlayInvalidTabFX();
        }
        RefreshTabIcons();
    }

    private void PlayInvalidTabFX()
    {
        if (activeTab >= 0)
            tabs[activeTab].PlayInvalidFX();
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);
        TelmeTra.InputController.RegisterToSingleButtonEvent("MenuPreviousTab", OnInputPrevTab, assignedPriority, this.ownerLocalPlayerId);
        TelmeTra.InputController.RegisterToSingleButtonEvent("MenuNextTab", OnInputNextTab, assignedPriority, this.ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();
        TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab", OnInputPrevTab);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuNextTab", OnInputNextTab);
    }


    private void OnInputPrevTab(TelmeTra.SingleButtonInputEvent e)
    {
        // Ignored while unfocused or on release; a handled press is consumed before the tab
        // changes.
        if (!this.hasFocus || !e.IsButtonDown())
            return;

        e.Consume(true);
        ChangeActiveTab(-1);
    }

    private void OnInputNextTab(TelmeTra.SingleButtonInputEvent e)
    {
        if (!this.hasFocus || !e.IsButtonDown())
            return;

        e.Consume(true);
        ChangeActiveTab(1);
    }

    private void RefreshTabIcons()
    {
        // Middle tabs show both arrows fully opaque; on the first tab the previous arrow is dimmed
        // to half alpha, and on the last tab the next arrow is. With a single tab the first-tab
        // branch applies, and with activeTab -1 no branch matches, so the colors stay as they
        // were.
        if (activeTab > 0 && activeTab < this.tabs.Count - 1)
        {
            nextTabBtn.color = nextTabBtn.color.ToAlpha(1.0f);
            prevTabBtn.color = prevTabBtn.color.ToAlpha(1.0f);
        }
        else if (activeTab == 0)
        {
            nextTabBtn.color = nextTabBtn.color.ToAlpha(1.0f);
            prevTabBtn.color = prevTabBtn.color.ToAlpha(0.5f);
        }
        else if (activeTab == this.tabs.Count - 1)
        {
            nextTabBtn.color = nextTabBtn.color.ToAlpha(0.5f);
            prevTabBtn.color = prevTabBtn.color.ToAlpha(1.0f);
        }
    }
}
