using TelmeTra;
using DarkTonic.MasterAudio;
using DG.Tweening;
using Rewired;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : AbstractMenu
{
    public enum EMainMenuOpenMode
    {
        Default             = 0,
        StorySelector       = 1,
        SpeedrunSelector    = 2,
        Leaderboard         = 3,
        Credits             = 4
    };

    public class MainMenuOpenMode
    {
        public EMainMenuOpenMode    mode;
        public ELevel               level;
        public EDifficulty          difficulty;
        public bool                 isAnyPercent;

        public MainMenuOpenMode(EMainMenuOpenMode mode) { this.mode = mode; }
        public MainMenuOpenMode(EMainMenuOpenMode mode, ELevel level) : this(mode) { this.level = level; }
        public MainMenuOpenMode(EMainMenuOpenMode mode, ELevel level, EDifficulty difficulty, bool isAnyPercent) : this(mode, level) { this.difficulty = difficulty; this.isAnyPercent = isAnyPercent; }
    }

    public static bool showCreditsOnNextShow = false;

    public MainMenuButtonsConfig defaultButtonConfig;
    public MainMenuButtonsConfig newGameButtonConfig;
    public MainMenuButtonsConfig cubeGameButtonConfig;
    public MainMenuButtonsConfig onlySpeedrunButtonConfig;
    public MainMenuButtonsConfig eventsButtonConfig;

    public MenuButton cheatBtn;
    public RectTransform cheatBtnArrow;

    public Animator anim { get; private set; }
    public EMainMenuState state { get { return (EMainMenuState)sm.state; } }
    public bool isInTransition { get; private set; }
    public MainMenuPanel active { get; private set; }

    public bool isFixedUpdate;
    public GameObject[] panels;
    public Text feedbackText;

    [Header("Backgrdoun")]
    public Image greyBackground;
    public Image staticBackground;
    public Image parallaxFront;
    public Image parallaxMid;
    public Image parallaxBack;
    public Image parallaxSky;
    public Sprite normalStaticSprite;
    public Sprite hardStaticSprite;
    public Sprite parallaxFrontSpriteNormal;
    public Sprite parallaxMidSpriteNormal;
    public Sprite parallaxBackSpriteNormal;
    public Sprite parallaxSkySpriteNormal;

    public Sprite parallaxFrontSpriteHard;
    public Sprite parallaxMidSpriteHard;
    public Sprite parallaxBackSpriteHard;
    public Sprite parallaxSkySpriteHard;

    [HideInInspector]
    public SaveSlotPanel    saveSlotPanel;
    LevelSelectorPanel      levelSelector;
    MainMenuNewsPanel       newsPanel;

    StateMachine            sm;
    System.Action           onTransitionDone;
    UnhandledOperation.Wrapper animWaitOp;
    MainMenu.MainMenuOpenMode openingMode = null;

    readonly int HASH_MENU_FOCUSED = Animator.StringToHash("MainMenuNotFocused");
    const int ANIM_LAYER = 0;
    const string MENU_STATE_ANIM_PARAM = "MenuState";
    const string LOC_KEY_NEW_BTN = "SavePanel_NewGame";

    Dictionary<EMainMenuState, MainMenuPanel> panelByState;
    Tweener                 greyBgTween;
    EDifficulty             difficulty;

    private class SkinCheatCode
    {
        public uint id;
        public ELightFallSkin type;
        public InputActionField[] code;

        public static SkinCheatCode CreateFromSkin<T>(T skin, uint skinId, ELightFallSkin skinType) where T : SecretCodeUnlockable
        {
            return new SkinCheatCode()
            {
                id = skinId,
                type = skinType,
                code = skin != null ? skin.unlockSequence : new InputActionField[0],
            };
        }
    };

    private class CheatCodeMatchData
    {
        private int idInCheatCodes;
        private int btnIndex;
        private float btnPressTime;

        public CheatCodeMatchData(int index, int btnIndex, float time)
        {
            idInCheatCodes = index;
            this.btnIndex = btnIndex;
            btnPressTime = time;
        }

        public int GetCurrentSequenceButtonIndex() { return btnIndex; }
        public void IncrementButtonIndexInCurrentSequence() { btnIndex++; }

        public int GetIndexInCheatCodesList() { return idInCheatCodes; }

        public float GetLastButtonPressTime() { return btnPressTime; }
        public void UpdateLastPressTime(float time) { btnPressTime = time; }
    };

    List<SkinCheatCode> validCheatCodes;
    TimerWrapper stryxEndTimer;
    public const string AUDIO_KEY_CREDITS_END = "Stryx_GameCredits";

    MainMenuButtonsConfig curBtnConfig;

    public MainMenu() : base(true, true, false)
    {
    }

    #region Unity callbacks

    protected override void Awake()
    {
        base.Awake();

        for (int i = 0; i < panels.Length; i++)
        {
            panels[i].SetActive(false);
        }

        // Slots 3 and 4 hold the two left-side panels and are switched back on after every panel
        // was hidden above; each other slot is reached by its index, so the order of the panels
        // array must not change.
        panels[3].SetActive(true);    //Left Panel for select pages
        panels[4].SetActive(true);    //Left Panel for Scroll

        newsPanel = panels[8].GetComponent<MainMenuNewsPanel>();
        saveSlotPanel = panels[1].GetComponent<SaveSlotPanel>();
        levelSelector = panels[2].GetComponent<LevelSelectorPanel>();

        // Pre-heat the level select to handle level preview loading
        levelSelector.StartPreheat();

        // Ask to disable cleaning of Localization Resources cache
        I2.Loc.ResourceManager.pInstance.canClean = false;

        panelByState = new Dictionary<EMainMenuState, MainMenuPanel>();
        panelByState.Add(EMainMenuState.Continue, panels[0].GetComponent<MainMenuPanel>());
        panelByState.Add(EMainMenuState.LoadGame, panels[1].GetComponent<MainMenuPanel>());
        panelByState.Add(EMainMenuState.LevelSelect, panels[2].GetComponent<MainMenuPanel>());
        // LevelSelect and SpeedRun share one panel; OnStateEnter tells it which mode to run in
        // through SetMode.
        panelByState.Add(EMainMenuState.SpeedRun, panels[2].GetComponent<MainMenuPanel>());
        panelByState.Add(EMainMenuState.Options, panels[5].GetComponent<MainMenuPanel>());
        panelByState.Add(EMainMenuState.Credits, panels[6].GetComponent<MainMenuPanel>());
        panelByState.Add(EMainMenuState.Quit, panels[7].GetComponent<MainMenuPanel>());

        anim = this.GetComponentInHierarchy<Animator>();

        animWaitOp = new UnhandledOperation.Wrapper();

        sm = new StateMachine();
        var callbacks = new StateMachine.StateCallbacks() { onEnter = OnStateEnter, onExit = OnStateExit, onUpdate = OnStateUpdate };
        sm.RegisterState(EMainMenuState.None, callbacks);

        // This must run before the states are registered, since curBtnConfig is chosen here and
        // only the buttons of that config get a state.
        SetButtonConfigs();

        var buttons = curBtnConfig.mainButtonsList.buttons;
        foreach (var btn in buttons)
        {
            // Only the states of the current config's buttons are registered, beside None, so a
            // state reached only through another config has no callbacks.
            if (btn is MainMenuButton) { sm.RegisterState((btn as MainMenuButton).state, callbacks); }
        }

        curBtnConfig.mainButtonsList.onButtonClick += OnButtonClick;

        if ((curBtnConfig.childPanel != null)) {
            curBtnConfig.childPanel.onCredits += OnCreditsClick;
        }

        // Entering None here runs OnStateEnter, which shows the news panel, gives the buttons
        // focus and applies the difficulty of the last played save.
        sm.Init(EMainMenuState.None, true);

        Destroy(feedbackText);
    }

    protected override void Start()
    {
        base.Start();

        // Generate a list of all skins that players may be able to switch between
        RefreshCheatCodes();

        // Refresh leaderboard cache for FTUE messages (if any), reset invalid requests
        LeaderboardCacher.ResetCache();

        // Stop any previous ghosts that could have stayed from the previous game run.
        GhostReplaysManager.StopRematchingRival();

        // The cheat button is switched off and hidden at start; the button config still gets it
        // from Init.
        if (cheatBtn)
        {
            cheatBtn.Disable();
            cheatBtn.gameObject.SetActive(false);
        }
    }

    void OnLeftInput(SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown()) { return; }

        // Try to gain focus on news panel. If fails, early return!
        if (!newsPanel.GainFocus()) { return; }

        Singletons.audio.PlaySound("UI_Navigation");

        // Left and Right are never registered together: each handler swaps in the other, so
        // exactly one side of the screen listens for the move to the opposite side.
        InputController.UnregisterFromSingleButtonEvent("MenuLeft", OnLeftInput);
        InputController.RegisterToSingleButtonEvent("MenuRight", OnRightInput, GetInputPriority(), ownerLocalPlayerId);

        curBtnConfig.LoseFocus();   // Lose focus on Left Panel for Select pages
    }

    void OnRightInput(SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown()) { return; }

        Singletons.audio.PlaySound("UI_Navigation");

        InputController.UnregisterFromSingleButtonEvent("MenuRight", OnRightInput);
        InputController.RegisterToSingleButtonEvent("MenuLeft", OnLeftInput, GetInputPriority(), ownerLocalPlayerId);

        newsPanel.LoseFocus();
        curBtnConfig.GainFocus();   // Gain focus on Left Panel for Select pages
    }

    public override void Init(object info)
    {
        base.Init(info);

        // A static flag set before the menu opens turns this show into a credits opening and plays
        // the closing voice line once; it is cleared at the end so later shows open normally.
        if (showCreditsOnNextShow)
        {
            info = new MainMenuOpenMode(EMainMenuOpenMode.Credits);

            PlaySoundResult res = Singletons.audio.PlaySound(AUDIO_KEY_CREDITS_END);
            Singletons.audio.AddSnapshotTransition(EAudioSnapshot.FocusVO, 0.5f, EAS_AudioLayers.guiDialogueVO);

            // If result isn't null and we managed to play the sound..
            if (res != null && res.ActingVariation != null && res.ActingVariation.VarAudio != null && res.ActingVariation.VarAudio.clip != null)
            {
                var clip = res.ActingVariation.VarAudio.clip;

                stryxEndTimer = new TimerWrapper();
                stryxEndTimer.StartAutoTimer(clip.length, () => {
                    // Unregister transition
                    Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.FocusVO, false, 0.25f);
                });
            }

            showCreditsOnNextShow = false;
        }

        //Direct open a submenu
        if (info == null || !(info is MainMenuOpenMode))
        {
            return;
        }

        openingMode = (MainMenuOpenMode)info;
        if (openingMode.mode == EMainMenuOpenMode.Default)
            return;

        // Any opening mode other than Default goes straight to a panel, so the left buttons lose
        // focus and the state change skips its transition animation.
        SetButtonsActiveState(false);
        if (openingMode.mode == EMainMenuOpenMode.StorySelector)
        {
            ChangeState(EMainMenuState.LevelSelect, true);
        }
        else if (openingMode.mode == EMainMenuOpenMode.SpeedrunSelector || openingMode.mode == EMainMenuOpenMode.Leaderboard)
        {
            ChangeState(EMainMenuState.SpeedRun, true);
        }
        else if (openingMode.mode == EMainMenuOpenMode.Credits)
        {
            newsPanel.Hide();
            ChangeState(EMainMenuState.Credits, true);
        }
    }

    protected override void OnDestroy()
    {
        // Callbacks still waiting on a transition run once here instead of being lost with the
        // object.
        LightfallUtilities.SafeInvokeAndNull(ref onTransitionDone);
        onTransitionDone = null;

        if(stryxEndTimer != null)
        {
            stryxEndTimer.SafeCancel();
        }

        // Allow resource manager to clean itself
        I2.Loc.ResourceManager.pInstance.canClean = true;

        if (animWaitOp != null) { animWaitOp.SafeCancel(); }
        if (curBtnConfig != null)
        {
            curBtnConfig.mainButtonsList.onButtonClick -= OnButtonClick;
            if ((curBtnConfig.childPanel != null)) {
                curBtnConfig.childPanel.onCredits -= OnCreditsClick;
            }
        }

        // Cancel grey tween if any
        if (greyBgTween != null)
        {
            greyBgTween.Kill();
            greyBgTween = null;
        }

        InputController.UnregisterFromSingleButtonEvent("MenuLeft", OnLeftInput);
        InputController.UnregisterFromSingleButtonEvent("MenuRight", OnRightInput);

        base.OnDestroy();
    }

    #endregion Unity callbacks

    #region IMenu

    /// <summary>
    /// Hard gets the hard sprites; every other difficulty falls back to the normal set.
    /// </summary>
    public void SetDifficulty(EDifficulty difficulty)
    {
        this.difficulty = difficulty;

        if (difficulty == EDifficulty.Hard)
        {
            // Set parallax background for hard
            parallaxBack.sprite = parallaxBackSpriteHard;
            parallaxFront.sprite = parallaxFrontSpriteHard;
            parallaxMid.sprite = parallaxMidSpriteHard;
            parallaxSky.sprite = parallaxSkySpriteHard;
            staticBackground.sprite = hardStaticSprite;
        }
        else
        {
            // Set parallax background to normal
            parallaxBack.sprite = parallaxBackSpriteNormal;
            parallaxFront.sprite = parallaxFrontSpriteNormal;
            parallaxMid.sprite = parallaxMidSpriteNormal;
            parallaxSky.sprite = parallaxSkySpriteNormal;
            staticBackground.sprite = normalStaticSprite;
        }

        newsPanel.SetDifficulty(difficulty);
        curBtnConfig.SetDifficulty(difficulty);
    }

    #endregion IMenu

    /// <summary>
    /// Runs the callback now when no transition is going; otherwise queues it, and
    /// TransitionUntilEndOfNextAnim runs and clears the queue when the animation ends.
    /// </summary>
    public void DoWhenTransitionDone(System.Action callback)
    {
        if (isInTransition)
        {
            onTransitionDone += callback;
        }
        else
        {
            LightfallExtensions.SafeInvoke(callback);
        }
    }

    public void SetFocusBackOnMainMenu()
    {
        DoWhenTransitionDone(() => {
            // Restore back (<- no pun intended) to None state
            if (anim != null)
            {
                // Only panels with a fade-in animation lock input until that animation ends; for
                // other panels the return is immediate.
                if (active != null && active.hasMainMenuFadeInAnim)
                {
                    TransitionUntilEndOfNextAnim();
                }
                // The animator value is one below the None value, so returning to the menu has its
                // own value, separate from every state.
                anim.SetInteger(MENU_STATE_ANIM_PARAM, (int)EMainMenuState.None - 1);
            }

            if (active != null) { active.YieldFocus(); }
            active = null;

            // Entering None again shows the news panel and gives focus back to the left buttons.
            sm.ChangeState(EMainMenuState.None);
            Singletons.audio.PlaySound("UI_Back");
        });
    }

    public void PlayCurrentProgression()
    {
        Singletons.gameMode.StartCurrentProgression(() => {
            Singletons.menu.HideMenu(this);
        });
    }

    public void PlayStoryLevel(ELevel level, EDifficulty difficulty)
    {
        // Story runs pass false to SetGameMode where speedruns below pass true for the first two
        // flags.
        Singletons.gameMode.SetGameMode(difficulty, false, false, false);
        Singletons.gameMode.StartGame(level, () => {
            Singletons.menu.HideMenu(this);
        });
    }

    public void PlaySpeedrunLevel(ELevel level, EDifficulty difficulty)
    {
        Singletons.gameMode.SetGameMode(difficulty, true, true, false);
        Singletons.gameMode.StartGame(level, () => {
            Singletons.menu.HideMenu(this);
        });
    }

    #region MonoBehaviour

    protected virtual void FixedUpdate()
    {
        if (isFixedUpdate)
        {
            sm.Update(Time.fixedDeltaTime);
        }
    }

    /// <summary>
    /// The level preview preheat has to advance every frame, even when the state machine runs in
    /// FixedUpdate, so it comes before the early return.
    /// </summary>
    protected virtual void Update()
    {
        // Gotta do it before the if
        levelSelector.UpdatePreheat();

        if (isFixedUpdate)
        {
            return;
        }

        sm.Update(Time.deltaTime);
    }

    #endregion MonoBehaviour

    #region AbstractMenu

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        InputController.onPreInputUpdateLoop += OnPreInputLoop;
        InputController.RegisterToPreInputUpdate(OnListenToInputForCheatCodes, assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        InputController.onPreInputUpdateLoop -= OnPreInputLoop;
        InputController.UnregisterFromPreInputUpdate(OnListenToInputForCheatCodes);
    }

    #endregion AbstractMenu

    /// <summary>
    /// Runs before each input pass and stops buttons and axes while the menu or the active panel is
    /// in a transition, so no click can start a second change halfway through.
    /// </summary>
    private void OnPreInputLoop(InputController ctrl)
    {
        // Block inputs until transition or animation is done
        bool cantMove = isInTransition || (active != null && active.isInTransition);
        if (cantMove)
        {
            ctrl.Stop(true, true);
        }
    }

    public void RefreshArrowPosition()
    {
        curBtnConfig.mainButtonsList.RefreshArrowPosition();
    }

    //--------------------------------------------------------------------------

    void OnCreditsClick()
    {
        newsPanel.Hide();
        ChangeState(EMainMenuState.Credits);
    }

    void OnButtonClick(MenuButton button)
    {
        var mainMenuButton = button as MainMenuButton;
        if (!ValidateState(mainMenuButton))
        {
            return;
        }

        Singletons.joystickVibration.Play(EJoystickVibrationScenario.MenuClick, -1);

        ChangeState(mainMenuButton.state);
    }

    /// <summary>
    /// Extras has no panel; it only opens the button config's child list without changing state.
    /// </summary>
    void ChangeState(EMainMenuState state, bool skipTransition = false)
    {
        if (state == EMainMenuState.Extras)
        {
            curBtnConfig.ShowChild(false);
            return;
        }

        MainMenuPanel panel = null;
        // States not in panelByState, None included, are ignored.
        if (panelByState.TryGetValue(state, out panel) == false)
        {
            return;
        }

        // Put this in the ChangeState callback in case we need to transition back
        DoWhenTransitionDone(() => {
            if (active != null) { active.gameObject.SetActive(false); }

            active = panel;
            active.gameObject.SetActive(true);

            sm.ChangeState(state);

            if (anim != null)
            {
                if (skipTransition)
                {
                    // Do not to trigger the transition from this state to the next state
                    anim.SetInteger(MENU_STATE_ANIM_PARAM, (int)state);
                    // Playing the focus state at normalized time 1 jumps to its last frame, so an
                    // opening that skips the transition shows the panel at once.
                    anim.Play(HASH_MENU_FOCUSED, ANIM_LAYER, 1);    // Force end of animation to speedup the transition process and avoid frame misses
                }
                else
                {
                    if (active.hasMainMenuFadeOutAnim)
                    {
                        TransitionUntilEndOfNextAnim();
                    }
                    
                    anim.SetInteger(MENU_STATE_ANIM_PARAM, (int)state);
                }
            }

            active.TakeFocus();
        });
    }

    bool HasAtLeastOneSaveSlot()
    {
        // Exactly three save slots are checked; one whose furthest level is past the prologue
        // counts as a save and selects the default button config instead of the new game one.
        for (int i = 0; i < 3; i++)
        {
            StoryProgressionData slot = Singletons.saveGame.progression.GetSlot(i);
            if (slot.maxLevel != ELevel.A0Prologue)
            {
                return true;
            }
        }

        return false;
    }

    void SetButtonConfigs()
    {
        defaultButtonConfig.Hide();
        newGameButtonConfig.Hide();
        cubeGameButtonConfig.Hide();
        onlySpeedrunButtonConfig.Hide();
        eventsButtonConfig.Hide();

        if (HasAtLeastOneSaveSlot())
        {
            curBtnConfig = defaultButtonConfig;
        }
        else
        {
            curBtnConfig = newGameButtonConfig;
        }

        curBtnConfig.Init(cheatBtn, cheatBtnArrow, GetInputPriority(), ownerLocalPlayerId);
        curBtnConfig.Show();
    }

    void OnCheatsClick(MenuButton btn)
    {
        Singletons.menu.ShowMenu(EMenu.CheatMenu);
    }

    bool ValidateState(MainMenuButton btn)
    {
        return btn != null && btn.panel != null && btn.state != EMainMenuState.None;
    }

    /// <summary>
    /// Any earlier wait is cancelled first so only one end-of-animation callback is pending; the
    /// flag and queued callbacks are cleared when the next animation on layer 0 ends.
    /// </summary>
    void TransitionUntilEndOfNextAnim()
    {
        isInTransition = true;
        animWaitOp.SafeCancel();
        animWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, null, () => {
            // Done
            isInTransition = false;
            LightfallUtilities.SafeInvokeAndNull(ref onTransitionDone);
        });
    }

    #region State machine callbacks

    void OnStateEnter()
    {
        greyBackground.gameObject.SetActive(true);

        // Cancel grey tween if any
        if (greyBgTween != null)
        {
            greyBgTween.Kill();
            greyBgTween = null;
        }

        // The grey overlay fades to 0.8 alpha in 0.2 seconds over any panel, and back to 0 in the
        // None branch below.
        if (state != EMainMenuState.None)
        {
            greyBgTween = greyBackground.DOFade(0.8f, 0.2f);
        }

        newsPanel.Hide();

        SetButtonsActiveState(false);

        switch (state)
        {
        case EMainMenuState.None:
            newsPanel.Show();
            SetButtonsActiveState(true);
            openingMode = null;
            greyBgTween = greyBackground.DOFade(0f, 0.2f);

            ELevel lastPlayedLevel;
            EDifficulty diff;
            int hpMax;
            float vo;
            Singletons.saveGame.currentProgressionSlot.GetLastPlayed(out lastPlayedLevel, out diff, out hpMax, out vo);

            SetDifficulty(diff);
            break;
        case EMainMenuState.LevelSelect:
        case EMainMenuState.SpeedRun:

            // active is already the new panel here, because ChangeState sets it before calling
            // sm.ChangeState.
            var lvlSelector = active as LevelSelectorPanel;

            if (lvlSelector != null)
            {
                lvlSelector.SetMode(state == EMainMenuState.LevelSelect, openingMode);
            }

            break;
        case EMainMenuState.LoadGame:
            var saveSlotPanel = active as SaveSlotsMainMenuPanel;

            if (saveSlotPanel != null)
            {
                saveSlotPanel.SetSaveSlotsMode(state == EMainMenuState.LoadGame);
            }

            break;
        }
    }

    void SetButtonsActiveState(bool activate)
    {
        // Set buttons active state
        if (activate)
        {
            curBtnConfig.GainFocus();

            InputController.RegisterToSingleButtonEvent("MenuLeft", OnLeftInput, GetInputPriority(), ownerLocalPlayerId);
        }
        else
        {
            curBtnConfig.LoseFocus();

            InputController.UnregisterFromSingleButtonEvent("MenuLeft", OnLeftInput);
            InputController.UnregisterFromSingleButtonEvent("MenuRight", OnRightInput);
        }
    }

    void OnStateExit()
    {
    }

    void OnStateUpdate(float dt)
    {
    }

    private void RefreshCheatCodes()
    {
        // Initialize containers as needed
        if (validCheatCodes == null) { validCheatCodes = new List<SkinCheatCode>(); }
        else { validCheatCodes.Clear(); }
        if (cccsMatches != null) { cccsMatches.Clear(); }

        // Cache skins
        var noxConfig = LightFallCharacterCustomization.GetNoxSkinConfig();
        var petConfig = LightFallCharacterCustomization.GetPetSkinConfig();

        // Act upon configs if found
        if (noxConfig != null)
        {
            uint numNoxSkins = noxConfig.GetNumSkins();
            for (uint i = 0u; i < numNoxSkins; i++)
            {
                // Ignore Default skin since it doesn't have a secret code
                if (i == default(uint)) { continue; }

                // Get skin data, ignore if invalid
                NoxSkin skin = noxConfig.GetSkinData(i);
                if (skin == null || !skin.SeemsValidQuick()) { continue; }

                validCheatCodes.Add(SkinCheatCode.CreateFromSkin<NoxSkin>(skin, i, noxConfig.GetSkinType()));
            }
        }

        if (petConfig != null)
        {
            uint numPetSkins = petConfig.GetNumSkins();
            for (uint i = 0u; i < numPetSkins; i++)
            {
                // Ignore Default skin since it doesn't have a secret code
                if (i == default(uint)) { continue; }

                // Get skin data, ignore if invalid
                PetFollowerSkin skin = petConfig.GetSkinData(i);
                if (skin == null || !skin.SeemsValidQuick()) { continue; }

                validCheatCodes.Add(SkinCheatCode.CreateFromSkin<PetFollowerSkin>(skin, i, petConfig.GetSkinType()));
            }
        }
    }

    List<CheatCodeMatchData> cccsMatches;
    HashSet<ButtonInputData> cccsButtons;
    HashSet<AxisInputData> cccsAxises;

    /// <summary>
    /// Tracks several partly entered codes at once. Each match keeps its code and the index of its
    /// last matched input; a match is dropped after more than 1 second of real time without a
    /// further input. Example: a 4-input code with index 2 whose next input arrives in time moves
    /// to index 3, and on the following pass 3 + 1 &gt;= 4 fires the code.
    /// </summary>
    private void OnListenToInputForCheatCodes(InputController.InputLoopEventData data)
    {
        // Early exit if no codes are valid, if we're not on the MainMenu or if we're in a transition
        if (validCheatCodes == null || state != EMainMenuState.None || isInTransition) { return; }

        // Validate data entries
        if (cccsMatches == null) { cccsMatches = new List<CheatCodeMatchData>(validCheatCodes.Count); }
        if (cccsButtons == null) { cccsButtons = new HashSet<ButtonInputData>(); }
        else { cccsButtons.Clear(); }
        if (cccsAxises == null) { cccsAxises = new HashSet<AxisInputData>(); }
        else { cccsAxises.Clear(); }

        // Track if any code was triggered
        bool wasAnyCodeTriggered = false;

        // Track count of cheat codes to potentially iterate again
        int cccsCount = cccsMatches.Count;

        // Clear unvalid cheat codes
        if (cccsCount > 0)
        {
            // Only remove unvalid matches
            for (int i = 0; i < cccsMatches.Count; i++)
            {
                // Invalid CheatCodeMatchData = null; OR IndexInSequence doesn't match list sizes; OR TimeSinceLastPress > allowedChargeTime
                if (cccsMatches[i] == null || cccsMatches[i].GetCurrentSequenceButtonIndex() < 0 || cccsMatches[i].GetIndexInCheatCodesList() < 0
                    || cccsMatches[i].GetIndexInCheatCodesList() >= validCheatCodes.Count || Time.unscaledTime - cccsMatches[i].GetLastButtonPressTime() > 1.0f)
                {
                    cccsMatches.RemoveAt(i--);
                }
                // We had a valid one, pipe the next input!
                else
                {
                    // Get CheatCode data
                    var thisCode = validCheatCodes[cccsMatches[i].GetIndexInCheatCodesList()];

                    // Code was finished - this means all inputs were fed for this match - clear it and execute the secret action
                    int nextCodeActionIndex = cccsMatches[i].GetCurrentSequenceButtonIndex() + 1;
                    // A code fires on the pass after its last input matched, not on the same pass,
                    // because completion is only checked at the start of each match.
                    if (nextCodeActionIndex >= thisCode.code.Length)
                    {
                        wasAnyCodeTriggered = true;
                        // Every other partial match is thrown away, so one input can never
                        // complete two codes.
                        cccsMatches.Clear();

                        // Fully consume inputs and skip the next update
                        data.FullyConsumeAndSkipNextUpdate(-1, false, true, false);

                        // Activate skin!
                        ActivateCheatCode(thisCode);

                        // A code was found, don't need to analyze anything else
                        break;
                    }
                    // Code was unfinished, feed the next input now and store information about the next match event!
                    else
                    {
                        // Check if the SingleButtonEvents we fetched had a valid value to report this match
                        bool wasValid = false;
                        string action = thisCode.code[nextCodeActionIndex].action;

                        // Check for new single button presses
                        if (data.buttonsChanged)
                        {
                            var btn = data.buttons.GetInput(action);
                            if (btn.IsButtonDown())
                            {
                                wasValid = true;
                                cccsButtons.Add(btn);
                            }
                        }

                        // Check for new axis events
                        if (!wasValid && data.axisesChanged)
                        {
                            var axi = data.axises.GetInput(action);
                            // Only report Axis values greater than zero (could also require a movement of certain magnitude)
                            if (!axi.IsDefaultValue())
                            {
                                wasValid = true;
                                cccsAxises.Add(axi);
                            }
                        }

                        // At the end of all queries, if we had a valid input, report the match!
                        if (wasValid)
                        {
                            cccsMatches[i].IncrementButtonIndexInCurrentSequence();
                            cccsMatches[i].UpdateLastPressTime(Time.unscaledTime);
                        }
                    }
                }
            }

            // Report buttons and axises as consumed (at very least being attempted to be used in some code!)
            foreach (var btn in cccsButtons)
            {
                btn.Consume(true);
            }
            cccsButtons.Clear();

            foreach (var axi in cccsAxises)
            {
                axi.Consume(false);
            }
            cccsAxises.Clear();
        }

        // Early exit if any code was triggered!
        if (wasAnyCodeTriggered) { return; }

        // Check if any cheat codes were not tracked and if the first key was pressed - The code will be fed the next input on the next iteration!
        for (int i = 0; i < validCheatCodes.Count; i++)
        {
            // Null or invalid list?
            if (validCheatCodes[i] == null || validCheatCodes[i].code.Length < 1) { continue; }

            // Already tracking?
            if (cccsMatches.Exists(d => { return d.GetIndexInCheatCodesList() == i; })) { continue; }

            // Check if the SingleButtonEvents we fetched had a valid value to report this match
            bool wasValid = false;
            string action = validCheatCodes[i].code[0].action;

            // Check for new single button presses
            if (data.buttonsChanged)
            {
                var btn = data.buttons.GetInput(action);
                if (btn.IsButtonDown())
                {
                    wasValid = true;
                    cccsButtons.Add(btn);
                }
            }

            // Check for new axis events
            if (!wasValid && data.axisesChanged)
            {
                var axi = data.axises.GetInput(action);
                // Only report Axis values greater than zero (could also require a movement of certain magnitude)
                if (!axi.IsDefaultValue())
                {
                    wasValid = true;
                    cccsAxises.Add(axi);
                }
            }

            // At the end of all queries, if we had a valid input, report the match!
            if (wasValid)
            {
                // A new match starts at index 0 with the current real time, so the 1 second limit
                // counts from this press.
                cccsMatches.Add(new CheatCodeMatchData(i, 0, Time.unscaledTime));
            }
        }

        // Report buttons and axises as consumed (at very least being attempted to be used in some code!)
        foreach (var btn in cccsButtons)
        {
            btn.Consume(true);
        }
        cccsButtons.Clear();

        foreach (var axi in cccsAxises)
        {
            axi.Consume(false);
        }
        cccsAxises.Clear();
    }

    private void ActivateCheatCode(SkinCheatCode code)
    {
        if (code == null) { return; }

        Singletons.audio.PlaySound("UI_ExtraOption");

        switch (code.type)
        {
            case ELightFallSkin.NoxAndBlox:
                {
                    var noxConfig = LightFallCharacterCustomization.GetNoxSkinConfig();
                    if (noxConfig != null)
                    {
                        // Reset to default if this key combo was on the currently equipped skin
                        if (noxConfig.GetSkinId() == code.id)
                        {
                            noxConfig.SetSkinId(default(uint));
                        }
                        // Switch skin to what was provided
                        else
                        {
                            noxConfig.SetSkinId(code.id);
                        }
                    }
                }
                break;
            case ELightFallSkin.PetFollower:
                {
                    var petConfig = LightFallCharacterCustomization.GetPetSkinConfig();
                    if (petConfig != null)
                    {
                        // Reset to default if this key combo was on the currently equipped skin
                        if (petConfig.GetSkinId() == code.id)
                        {
                            petConfig.SetSkinId(default(uint));
                        }
                        // Switch skin to what was provided
                        else
                        {
                            petConfig.SetSkinId(code.id);
                        }
                    }
                }
                break;
            default:
            case ELightFallSkin.None:
                break;
        }
    }

    #endregion  // State machine callbacks
}
