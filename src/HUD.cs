/*
 * Drives the in-game heads-up display: the speedrun timer panel, the rival's name and best time,
 * the level name and progress percentage, the signed-in user's name and picture, an edge indicator
 * pointing at the rival ghost, and a hold-to-confirm notification. Start subscribes to level,
 * user, speedrun, ghost and collectible events, and OnDestroy removes those subscriptions again.
 * OnLevelLoaded rebuilds the labels for each level. Update moves the ghost indicator every frame
 * and copies the elapsed time into the timer label. ShowNotification and HideNotification share
 * the registered button, hold flags, callback and hide timer that OnNotificationInput and
 * OnNotificationTimeout act on.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using BishopAssetUtils;
using TelmeTra;

public class HUD : AbstractMenu {
    public enum ENotificationMode : int {
        CollectibleUnlocked,
        /// <summary>
        /// Cast to int and written to the animator's "Mode" parameter, so CollectibleUnlocked is 0
        /// and SkipAnimation is 1.
        /// </summary>
        SkipAnimation
    }

    //======================================
    // FIELDS
    //======================================
    public const int                    INPUT_PRIORITY                                          = -10;

    /// <summary>
    /// Passed as the margin argument to the ghost's IsOnScreen check in UpdateGhostIndicator.
    /// </summary>
    private static readonly Vector2     GHOST_SCREEN_TOLERANCE                                  = new Vector2(0.05f, 0.05f);

    private static readonly int         COLLECTIBLE_NOTIF_VISIBLE_ANIM_PARAM                    = Animator.StringToHash("IsVisible");
    private static readonly int         NOTIF_MODE_ANIM_PARAM                                   = Animator.StringToHash("Mode");

    /// <summary>
    /// For this many seconds after each level load, ShowNotification ignores CollectibleUnlocked
    /// requests.
    /// </summary>
    private const float                 COLLECTIBLE_NOTIF_DISABLE_TIME_AT_LEVEL_START           = 1f;

    //notifications
    [Header("Notifications")]
    public float                        notifHoldTime                                           = 1f;
    /// <summary>
    /// Seconds a collectible notification stays up before OnNotificationTimeout runs; notifHoldTime
    /// is how long the button must be held to confirm it.
    /// </summary>
    public float                        notifDisplayTime                                        = 4f;

    public GameObject                   speedrunContainer;

    public RectTransform                ghostIndicatorContainer;

    public Text                         timeLabel;
    public Text                         bestTime;
    public Text                         rivalUserLabel;
    public Text                         txtVersion;
    public Text                         levelNameLabel;
    public Text                         levelPctLabel;

    public RawImage                     gamerPicture;
    public Text                         userName;

    public Text                         fps;

    public InputSpriteSwapper           notifInput;
    public Image                        notifInputFillableBg;
    public Animator                     notifAnim;

    /// <summary>
    /// Ids of callers that asked for the speedrun panel; the panel stays active while at least one
    /// id is present.
    /// </summary>
    private List<string>                timerIds;

    private CrossPlatformUser           currentUser;

    private AnimationEventUtility       ghostAnimUtil;
    /// <summary>
    /// Set to false by Awake and by RefreshGhostIndicatorSize; CacheGhostIndicatorSize measures the
    /// size again only while this is false.
    /// </summary>
    private bool                        isGhostSzUpToDate;
    /// <summary>
    /// Indicator width and height in anchor units (0..1 of the parent), read once from anchorMax
    /// minus anchorMin and reused every frame.
    /// </summary>
    private Vector2                     szDeltaAnchors;
    /// <summary>
    /// Mirrors the ghost display preference from NoxGhost; the indicator is shown only while this
    /// is true.
    /// </summary>
    private bool                        isGhostVisible;

    //notifications
    private Action                      notifCallback;
    /// <summary>
    /// Counter kept by SetNotificationAllowed: each disallow adds one, each allow removes one, and
    /// any value above zero blocks every notification mode.
    /// </summary>
    private int                         numCollNotifBlockers;
    private int                         lastUnlockedCollectible;
    /// <summary>
    /// Button currently registered to OnNotificationInput; null or empty means nothing is
    /// registered, and ShowNotification also uses this to decide whether to reset the fill image.
    /// </summary>
    private string                      registeredNotifInput;
    private bool                        isHoldingInput;
    /// <summary>
    /// Set when the hide timer fires while the button is held, so that the hide happens on release
    /// instead of cutting the hold short.
    /// </summary>
    private bool                        wantsToHideNotifOnRelease;
    private TimerWrapper                notifHideTimer;
    /// <summary>
    /// Runs only to be polled through IsRunningSafe; no callback is attached to it.
    /// </summary>
    private TimerWrapper                disableCollNotifsTimer;


    //======================================
    // PROTECTED METHODS
    //======================================
    protected override void Awake() {
        base.Awake();

        isGhostSzUpToDate           = false;

        numCollNotifBlockers        = 0;
        lastUnlockedCollectible     = -1;
        wantsToHideNotifOnRelease   = false;

        timerIds                    = new List<string>();
        notifHideTimer              = new TimerWrapper();
        disableCollNotifsTimer      = new TimerWrapper();
    }

    protected override void Start() {
        base.Start();

        // The version label is localized here but hidden again in OnLevelLoaded.
        LocalizationUtils.LocalizeFont(ref txtVersion,                      ApplicationData.GetInstance().version,              FontUtils.UI_NUMBERS_FONT_NAME);
        LocalizationUtils.LocalizeFont(ref timeLabel,                       Singletons.gameMode.elapsedTimeString,              FontUtils.UI_NUMBERS_FONT_NAME);

        if (fps != null) {
            fps.text = string.Empty;
            fps.gameObject.SetActive(false);
        }

        Singletons.levelManager.onLevelLoaded                               += OnLevelLoaded;
        Singletons.levelManager.onLevelEnd_BlackFade                        += OnLevelEnd;
        LevelManager.onReachedLevelEnd                                      += OnReachLevelEnd;
        GameMode.onChangeHUD                                                += OnSpeedRunHUDChange;
        Collectible.onUnlocked                                              += OnCollectibleUnlocked;

        // Adopts the main user first; later engage events only take effect while no user is held.
        ChangeCurrentUser(CrossPlatformUser.MainUser);
        CrossPlatformUser.onUserEngaged                                     += OnUserEngaged;
        CrossPlatformUser.onUserDisengaged                                  += OnUserDisengaged;

        SpeedRunProgression.onProgressionReset                              += OnSpeedRunProgressionReset;
        SpeedRunProgression.onProgressionChanged                            += OnSpeedRunProgressionChange;
        Singletons.gameMode.onReset                                         += OnSpeedRunDataReset;

        NoxGhost.onDisplayGhostChanged                                      += OnDisplayGhostChanged;
        // The handler is also called directly to pick up the preference as it stands, because the
        // event reports only later changes.
        OnDisplayGhostChanged(NoxGhost.WantsToDisplayGhost());

        // Called once by hand so the level that is already loaded when the HUD starts gets its
        // labels, timer and death subscription.
        OnLevelLoaded();
    }

    protected override void OnDestroy() {
        // Timers are cancelled first so OnNotificationTimeout cannot run on a destroyed HUD.
        notifHideTimer.SafeCancel();
        disableCollNotifsTimer.SafeCancel();

        // Scene singletons may already be destroyed during teardown, so instance events are
        // unsubscribed only when the singleton still exists.
        if (Singletons.noxState != null) {
            Singletons.noxState.onDeath                                     -= OnPlayerDeath;
        }

        if (Singletons.levelManager != null) {
            Singletons.levelManager.onLevelLoaded                           -= OnLevelLoaded;
            Singletons.levelManager.onLevelEnd_BlackFade                    -= OnLevelEnd;
        }

        LevelManager.onReachedLevelEnd                                      -= OnReachLevelEnd;
        GameMode.onChangeHUD                                                -= OnSpeedRunHUDChange;
        Collectible.onUnlocked                                              -= OnCollectibleUnlocked;

        CrossPlatformUser.onUserEngaged                                     -= OnUserEngaged;
        CrossPlatformUser.onUserDisengaged                                  -= OnUserDisengaged;

        SpeedRunProgression.onProgressionReset                              -= OnSpeedRunProgressionReset;
        SpeedRunProgression.onProgressionChanged                            -= OnSpeedRunProgressionChange;
        if (Singletons.gameMode != null) {
            Singletons.gameMode.onReset                                     -= OnSpeedRunDataReset;
        }

        NoxGhost.onDisplayGhostChanged                                      -= OnDisplayGhostChanged;

        // Passing null removes this HUD from the current user's display-data event.
        ChangeCurrentUser(null);

        if (!string.IsNullOrEmpty(registeredNotifInput)) {
            InputController.UnregisterFromSingleButtonEvent(registeredNotifInput, OnNotificationInput);
        }
        registeredNotifInput = null;

        base.OnDestroy();
    }


    //======================================
    // PUBLIC METHODS
    //======================================
    public void ShowTimer(string id) {
        // With the detailed HUD the compact timer panel is never shown, and the id is not recorded
        // either.
        if (Singletons.gameMode.useDetailedHUD) {
            return;
        }

        // An id is added at most once, so repeated calls from one caller are balanced by a single
        // HideTimer.
        if (!timerIds.Contains(id)) {
            timerIds.Add(id);
        }

        if (timerIds.Count >= 1) {
            speedrunContainer.SetActive(true);
        }
    }

    public void HideTimer(string id) {
        // A null or empty id removes nothing but still hides the panel if no ids are left.
        if (!string.IsNullOrEmpty(id)) {
            timerIds.Remove(id);
        }

        if (timerIds.Count == 0) {
            speedrunContainer.SetActive(false);
        }
    }

    public bool IsDisplayingUserInfo() {
        return userName != null && userName.enabled && gamerPicture != null && gamerPicture.enabled;
    }

    public void ShowUserInfo() {
        // User info is shown only when Steam is initialized; otherwise both widgets are disabled.
        if (!SteamManager.Initialized) {
            HideUserInfo();
            return;
        }

        if (userName != null) {
            userName.enabled = true;
        }

        if (gamerPicture != null) {
            gamerPicture.enabled = true;
        }

        // Refreshes the name and picture from the current user; with no current user the widgets
        // keep whatever they showed before.
        OnUserDisplayChange(currentUser);
    }

    public void HideUserInfo() {
        if (userName != null) {
            userName.enabled = false;
        }

        if (gamerPicture != null) {
            gamerPicture.enabled = false;
        }
    }


    //======================================
    // PRIVATE METHODS
    //======================================
    private void OnUserEngaged(CrossPlatformUser user) {
        // Only the first engaged user is taken; later ones are ignored until the current user
        // disengages.
        if (currentUser == null) {
            ChangeCurrentUser(user);
        }
    }

    private void OnUserDisengaged(CrossPlatformUser user) {
        if (user == currentUser) {
            ChangeCurrentUser(null);
        }
    }

    /// <summary>
    /// Used both as the handler for the user's display-data event and as a direct refresh call.
    /// </summary>
    private void OnUserDisplayChange(CrossPlatformUser user) {
        if (user == null) {
            return;
        }

        // A stale subscription from a user who is no longer current unsubscribes itself and
        // changes nothing.
        if (user != currentUser) {
            user.onDisplayDataChanged -= OnUserDisplayChange;
            return;
        }

        if (userName != null) {
            LocalizationUtils.LocalizeFontRaw(ref userName, LocalizationUtils.StripUserName(user.GetDisplayName()), ApplicationData.GetInstance().userNameFont.font);
        }

        if (gamerPicture != null) {
            gamerPicture.texture = user.GetGamerPicture();
        }
    }

    /// <summary>
    /// Unsubscribes the old user before subscribing the new one, so at most one user drives the
    /// display at a time.
    /// </summary>
    private void ChangeCurrentUser(CrossPlatformUser user) {
        if (currentUser != null) {
            currentUser.onDisplayDataChanged -= OnUserDisplayChange;
        }

        currentUser = user;

        if (currentUser != null) {
            currentUser.onDisplayDataChanged += OnUserDisplayChange;
        }

        OnUserDisplayChange(currentUser);
    }
    
    private void OnLevelLoaded() {
        // In single-level runs the rival comes from GetRival; in full runs it is looked up for the
        // current level. A failed lookup is treated the same as a rival without ghost data.
        if (Singletons.gameMode.isSpeedRun) {
            GhostDataForLevel rival;
            if (Singletons.gameMode.isSingleLevel) {
                if (!GhostReplaysManager.GetRival(out rival)) {
                    rival = null;
                }
            }
            else {
                if (!GhostReplaysManager.GetRivalForFullSpeedRun(Singletons.levelManager.currentLevel, out rival)) {
                    rival = null;
                }
            }

            if (rival != null && rival.HasGhostData()) {
                // The rival counts as the player's own ghost when its user id matches the main
                // user's id exactly (ordinal comparison).
                var rivalData   = new GhostDataWrapper(rival, string.Equals(CrossPlatformUser.MainUser.GetUID(), rival.userUID, StringComparison.Ordinal));
                if (rivalUserLabel != null) {
                    if (rivalData.isSelf) {
                        LocalizationUtils.LocalizeText(ref rivalUserLabel,                  "SpeedRun_SelfGhost",                                                   FontUtils.UI_TEXT_FONT_NAME);
                    }
                    else {
                        LocalizationUtils.LocalizeFontRaw(ref rivalUserLabel,               LocalizationUtils.StripUserName(rivalData.GetUserName()),               ApplicationData.GetInstance().userNameFont.font);
                    }
                }
                if (bestTime != null) {
                    LocalizationUtils.LocalizeFont(ref bestTime,                            LightfallUtilities.FormatMs(rivalData.GetCompletionTime(), true),       FontUtils.UI_NUMBERS_FONT_NAME);
                }
            }
            else {
                if (rivalUserLabel != null) {
                    LocalizationUtils.LocalizeText(ref rivalUserLabel,                      "SpeedRun_SelfGhost",                                                   FontUtils.UI_TEXT_FONT_NAME);
                }
                if (bestTime != null) {
                    LocalizationUtils.LocalizeFont(ref bestTime,                            LightfallUtilities.FormatMs(0f, true),                                  FontUtils.UI_NUMBERS_FONT_NAME);
                }
            }
        }

        txtVersion.gameObject.SetActive(false);

        // User info appears only in the menu scene; in gameplay it is always hidden.
        if (Singletons.startup.isMenuScene) {
            ShowUserInfo();
        }
        else {
            HideUserInfo();
        }

        // The timer, progress and level-name widgets appear only in speedruns outside the menu.
        // The progress label starts at "0%" until a progression event updates it.
        if (Singletons.gameMode.isSpeedRun && !Singletons.startup.isMenuScene) {
            ShowTimer("DEFAULT");

            if (levelPctLabel != null) {
                levelPctLabel.gameObject.SetActive(true);
                LocalizationUtils.LocalizeFont(ref levelPctLabel, "0%", FontUtils.UI_NUMBERS_FONT_NAME);
            }

            if (levelNameLabel != null) {
                var levelConfig = ELevelsMap.GetData(Singletons.levelManager.currentLevel);
                if (levelConfig != null) {
                    levelNameLabel.gameObject.SetActive(true);
                    LocalizationUtils.LocalizeText(ref levelNameLabel, levelConfig.FriendlyName(), FontUtils.UI_TEXT_FONT_NAME);
                }
                else {
                    levelNameLabel.gameObject.SetActive(false);
                }
            }

        }
        else {
            HideTimer("DEFAULT");

            if (levelPctLabel != null) {
                levelPctLabel.gameObject.SetActive(false);
            }

            if (levelNameLabel != null) {
                levelNameLabel.gameObject.SetActive(false);
            }
        }

        // Starts the one-second window in which collectible notifications are ignored, so unlocks
        // that fire while the level is loading produce no popup.
        disableCollNotifsTimer.StartAutoTimer(COLLECTIBLE_NOTIF_DISABLE_TIME_AT_LEVEL_START, null, true);

        if (Singletons.noxState != null) {
            // OnLevelEnd removes this subscription again, so death hides notifications only while
            // a level is running.
            Singletons.noxState.onDeath                                     += OnPlayerDeath;
        }
    }

    private void OnReachLevelEnd() {
        HideNotification();
    }

    private void OnLevelEnd() {
        if (Singletons.noxState != null) {
            Singletons.noxState.onDeath                                     -= OnPlayerDeath;
        }

        HideTimer("DEFAULT");

        HideNotification();
    }

    private void OnPlayerDeath() {
        HideNotification();
    }

    /// <summary>
    /// True switches to the detailed panel and drops the compact timer; false brings the compact
    /// timer back under the same speedrun, non-menu condition as OnLevelLoaded.
    /// </summary>
    private void OnSpeedRunHUDChange(bool isDetailedPanel) {
        if (isDetailedPanel) {
            HideTimer("DEFAULT");
        }
        else {
            if (Singletons.gameMode.isSpeedRun && !Singletons.startup.isMenuScene) {
                ShowTimer("DEFAULT");
            }
        }
    }

    private void OnSpeedRunDataReset() {
        LocalizationUtils.LocalizeFont(ref timeLabel, Singletons.gameMode.elapsedTimeString, FontUtils.UI_NUMBERS_FONT_NAME);
    }

    private void OnSpeedRunProgressionReset(SpeedRunProgression obj) {
        RefreshProgressionForLevel(obj, true);
    }

    private void OnSpeedRunProgressionChange(SpeedRunProgression obj) {
        RefreshProgressionForLevel(obj);
    }

    /// <summary>
    /// Updates only while the label is active. The fraction is scaled and formatted with no
    /// decimals, so 0.456 becomes "46%"; a reset always writes "0%".
    /// </summary>
    private void RefreshProgressionForLevel(SpeedRunProgression obj, bool reset = false) {
        if (levelPctLabel != null && levelPctLabel.isActiveAndEnabled) {
            var levelPct        = reset ? "0%" : (obj.GetCurrentLevelProgressionPercentage() * 100f).ToString("N0") + "%";
            LocalizationUtils.LocalizeFont(ref levelPctLabel, levelPct, FontUtils.UI_NUMBERS_FONT_NAME);
        }
    }

    private void OnDisplayGhostChanged(bool doDisplay) {
        isGhostVisible  = doDisplay;
    }

    /// <summary>
    /// Places the indicator on the edge of its container, on the side facing the rival ghost, while
    /// the ghost is outside the camera view. It snaps along the pinned edge and slides at a limited
    /// speed along the free axis.
    /// </summary>
    private void UpdateGhostIndicator(float dt) {
        if (ghostIndicatorContainer != null) {
            bool isOnScreen;
            bool isOffScreen;
            LightFallRect ghostScreenRect;

            // The lookup runs lazily every frame until the ghost exists; after that the cached
            // component is reused.
            CacheGhostAnimUtil();

            if (ghostAnimUtil != null && Singletons.startup != null && !Singletons.startup.isMenuScene && Singletons.gameMode != null && Singletons.gameMode.isSpeedRun &&
                Singletons.ghost != null && Singletons.ghost.rival != null && Singletons.ghost.rival.HasGhostData()) {
                // The indicator is wanted when IsOnScreen reports false, the ghost's screen rect
                // has a size, the player is spawned and alive, and ghost display is enabled.
                isOffScreen             = !ghostAnimUtil.IsOnScreen(GHOST_SCREEN_TOLERANCE, out ghostScreenRect);
                isOnScreen              = isOffScreen && ghostScreenRect.IsNonZeroSize() && Singletons.noxState != null && Singletons.noxState.isSpawned && !Singletons.noxState.isDead && isGhostVisible;
            }
            else {
                // In menus, outside speedruns, or without rival ghost data, the indicator is
                // hidden and the rect stays empty.
                isOnScreen              = false;
                isOffScreen             = false;
                ghostScreenRect         = new LightFallRect();
            }

            // SetActive is called only when the state actually changes.
            if (ghostIndicatorContainer.gameObject.activeSelf != isOnScreen) {
                ghostIndicatorContainer.gameObject.SetActive(isOnScreen);
            }

            if (isOnScreen) {
                CacheGhostIndicatorSize();

                // Vector from the camera centre to the ghost centre; its dominant axis decides
                // which container edge the indicator sits on.
                var cameraDistance      = ghostScreenRect.center - AnimationEventUtility.GetCameraRect().center;

                var deltaCamX           = Mathf.Abs(cameraDistance.x);
                var deltaCamY           = Mathf.Abs(cameraDistance.y);

                var anchorMid           = new Vector2();
                // When both distances are about equal the ghost lies on a diagonal, so the
                // indicator goes into the matching corner, for example top right when both
                // components are zero or positive.
                if (LightfallUtilities.IsApproxEqual(deltaCamX, deltaCamY)) {
                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.x, 0f)) {
                        anchorMid.x     = 1f - szDeltaAnchors.x;
                    }
                    else {
                        anchorMid.x     = 0f;
                    }

                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.y, 0f)) {
                        anchorMid.y     = 1f - szDeltaAnchors.y;
                    }
                    else {
                        anchorMid.y     = 0f;
                    }
                }
                else if (deltaCamX > deltaCamY) {
                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.x, 0f)) {
                        anchorMid.x     = 1f - szDeltaAnchors.x;
                    }
                    else {
                        anchorMid.x     = 0f;
                    }

                    var relativeSlope   = Mathf.Clamp01(deltaCamY / deltaCamX);

                    var midAnchorVar    = 0.5f * relativeSlope;
                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.y, 0f)) {
                        anchorMid.y     = 0.5f + midAnchorVar - szDeltaAnchors.y / 2f;
                    }
                    else {
                        anchorMid.y     = 0.5f - midAnchorVar - szDeltaAnchors.y / 2f;
                    }
                }
                else {
                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.y, 0f)) {
                        anchorMid.y     = 1f - szDeltaAnchors.y;
                    }
                    else {
                        anchorMid.y     = 0f;
                    }
                    var relativeSlope   = Mathf.Clamp01(deltaCamX / deltaCamY);

                    var midAnchorVar    = 0.5f * relativeSlope;
                    if (LightfallUtilities.IsApproxOrMore(cameraDistance.x, 0f)) {
                        anchorMid.x     = 0.5f + midAnchorVar - szDeltaAnchors.x / 2f;
                    }
                    else {
                        anchorMid.x     = 0.5f - midAnchorVar - szDeltaAnchors.x / 2f;
                    }
                }

                var desiredMove         = anchorMid - ghostIndicatorContainer.anchorMin;

                // The per-frame step limit applies only when the target lies strictly inside the
                // container on that axis. An edge-pinned coordinate jumps straight to the edge,
                // for example when the ghost crosses from the left side to the right.
                if (!LightfallUtilities.IsApproxOrLess(anchorMid.x, 0f) && !LightfallUtilities.IsApproxOrMore(anchorMid.x + szDeltaAnchors.x, 1f)) {
                    // Up to half the container width per second; at dt=0.016 that is a step of
                    // 0.008 anchor units.
                    var maxMoveXProp    = 0.5f * dt;
                    if (desiredMove.x > maxMoveXProp) {
                        desiredMove.x   = maxMoveXProp;
                    }
                    else if (desiredMove.x < -maxMoveXProp) {
                        desiredMove.x   = -maxMoveXProp;
                    }
                }

                if (!LightfallUtilities.IsApproxOrLess(anchorMid.y, 0f) && !LightfallUtilities.IsApproxOrMore(anchorMid.y + szDeltaAnchors.y, 1f)) {
                    // The vertical limit is about two thirds of the container height per second.
                    var maxMoveYProp    = 0.667f * dt;
                    if (desiredMove.y > maxMoveYProp) {
                        desiredMove.y   = maxMoveYProp;
                    }
                    else if (desiredMove.y < -maxMoveYProp) {
                        desiredMove.y   = -maxMoveYProp;
                    }
                }

                var newMinAnchor        = ghostIndicatorContainer.anchorMin + desiredMove;
                ghostIndicatorContainer.anchorMin   = newMinAnchor;
                // anchorMax is kept at anchorMin plus the cached size, which keeps later size
                // measurements consistent. The zero offsets make the rect match its anchors
                // exactly.
                ghostIndicatorContainer.anchorMax   = newMinAnchor + szDeltaAnchors;

                ghostIndicatorContainer.offsetMin   = Vector2.zero;
                ghostIndicatorContainer.offsetMax   = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Call when the indicator's anchors are changed from outside, so that the next shown frame
    /// measures the size again.
    /// </summary>
    public void RefreshGhostIndicatorSize() {
        isGhostSzUpToDate           = false;
    }

    private void CacheGhostIndicatorSize() {
        if (!isGhostSzUpToDate) {
            if (ghostIndicatorContainer != null) {
                // The size is cached only when the container exists, so a missing container does
                // not mark the size as current.
                isGhostSzUpToDate   = true;
                szDeltaAnchors      = ghostIndicatorContainer.anchorMax - ghostIndicatorContainer.anchorMin;
            }
        }
    }

    private void CacheGhostAnimUtil() {
        if (ghostAnimUtil == null && Singletons.ghost != null) {
            ghostAnimUtil           = Singletons.ghost.GetComponentInHierarchy<AnimationEventUtility>();
        }
    }
    

    //notif
    public void ShowNotification(float duration, string input, ENotificationMode mode, Action onOpen) {
        // Any active blocker suppresses every mode, not only collectibles.
        if (numCollNotifBlockers > 0) {
            return;
        }

        if (mode == ENotificationMode.CollectibleUnlocked && Singletons.gameMode.isSpeedRun) {
            return;
        }

        if (mode == ENotificationMode.CollectibleUnlocked && disableCollNotifsTimer.IsRunningSafe()) {
            return;
        }

        // Hold state from a previous notification is cleared, so a deferred hide cannot carry over
        // to the new one.
        wantsToHideNotifOnRelease   = false;
        isHoldingInput              = false;

        if (notifAnim != null) {
            notifAnim.SetBool(COLLECTIBLE_NOTIF_VISIBLE_ANIM_PARAM, true);
            notifAnim.SetInteger(NOTIF_MODE_ANIM_PARAM, (int)mode);
        }

        if (notifInput != null) {
            notifInput.action.action        = input;
            notifInput.checkPlayActions     = true;
            notifInput.checkMenuActions     = true;
            notifInput.UpdateSprite();
        }
        // The fill resets only when no button is registered. A notification that replaces another
        // one still showing keeps the previous fill until the next press or release updates it.
        if (notifInputFillableBg != null && string.IsNullOrEmpty(registeredNotifInput)) {
            notifInputFillableBg.fillAmount = 0f;
        }

        notifCallback   = onOpen;

        // Only one button is registered at a time; the previous one is removed before the new one
        // is added.
        if (!string.IsNullOrEmpty(registeredNotifInput)) {
            InputController.UnregisterFromSingleButtonEvent(registeredNotifInput, OnNotificationInput);
        }
        registeredNotifInput    = input;
        InputController.RegisterToSingleButtonEvent(input, OnNotificationInput, INPUT_PRIORITY, ownerLocalPlayerId);

        // A positive duration arms the auto-hide. Zero or less cancels any pending hide, so the
        // notification stays until HideNotification is called.
        if (duration > 0f) {
            notifHideTimer.StartAutoTimer(duration, OnNotificationTimeout);
        }
        else {
            notifHideTimer.SafeCancel();
        }
    }

    /// <summary>
    /// Resets the visuals, drops the callback without invoking it, and releases the button. It can
    /// be called when nothing is shown.
    /// </summary>
    public void HideNotification() {
        wantsToHideNotifOnRelease   = false;
        isHoldingInput              = false;

        if (notifAnim != null) {
            notifAnim.SetBool(COLLECTIBLE_NOTIF_VISIBLE_ANIM_PARAM, false);
        }
        if (notifInputFillableBg != null) {
            notifInputFillableBg.fillAmount = 0f;
        }

        notifHideTimer.SafeCancel();
        notifCallback                   = null;

        if (!string.IsNullOrEmpty(registeredNotifInput)) {
            InputController.UnregisterFromSingleButtonEvent(registeredNotifInput, OnNotificationInput);
        }
        registeredNotifInput    = null;
    }

    /// <summary>
    /// Calls must be paired: two disallows need two allows before notifications return. Extra
    /// allows are clamped at zero, and any remaining blocker hides the current notification at
    /// once.
    /// </summary>
    public void SetNotificationAllowed(bool isAllowed) {
        if (isAllowed) {
            if (--numCollNotifBlockers < 0) {
                numCollNotifBlockers    = 0;
            }
        }
        else {
            numCollNotifBlockers++;
        }

        if (numCollNotifBlockers > 0) {
            HideNotification();
        }
    }

    private void OnNotificationTimeout() {
        // The hide is deferred while the player is mid-hold; the release branch in
        // OnNotificationInput finishes it.
        if (isHoldingInput) {
            wantsToHideNotifOnRelease   = true;
        }
        else {
            HideNotification();
        }
    }

    private void OnNotificationInput(SingleButtonInputEvent e) {
        if (e.IsButtonCurrentlyPressed()) {
            isHoldingInput              = true;
            // The fill tracks hold progress, for example 0.25 s held with a 1 s hold time gives
            // 0.25.
            var time                    = e.button.GetPressedTime(Singletons.inputController.GetTime());

            if (notifInputFillableBg != null) {
                notifInputFillableBg.fillAmount = Mathf.Clamp01(time / notifHoldTime);
            }

            // Reaching the hold time invokes the callback at most once (it is nulled as it is
            // invoked), then hides the notification and consumes the event.
            if (time >= notifHoldTime) {
                LightfallUtilities.SafeInvokeAndNull(ref notifCallback);
                HideNotification();
                e.Consume();
            }
            else {
                e.Consume(false);
            }
        }
        else if (e.IsButtonUp()) {
            // Releasing early resets the progress, so the next press starts the hold from zero.
            isHoldingInput              = false;

            if (notifInputFillableBg != null) {
                notifInputFillableBg.fillAmount = 0f;
            }

            if (wantsToHideNotifOnRelease) {
                wantsToHideNotifOnRelease   = false;
                HideNotification();
            }
        }
    }
    
    private void OnCollectibleUnlocked(Collectible collectible) {
        // Only lore collectibles raise a notification; every other type is ignored.
        if (collectible.info.type != ECollectibleType.Lore) {
            return;
        }

        var id  = (int)collectible.id;
        // When confirmed, the delegate opens the lore popup for this collectible for the HUD's
        // owner player.
        ShowNotification(notifDisplayTime, EInput.ROTOBLOX, ENotificationMode.CollectibleUnlocked, delegate() {
            if (id >= 0) {
                var info            = new LoreCollectiblePopup.Info();
                info.localPlayerId  = ownerLocalPlayerId;
                info.id             = (GlobalCollectibleId)id;
                info.onClosed       = null;
                Singletons.menu.ShowMenu(EMenu.LoreCollectiblePopup, info);
            }

            // The captured id is set to -1 after the first run, so calling the delegate again does
            // not open a second popup.
            id                  = -1;
        });
    }

    public void AllowSkippingAnimation(Action onSkip) {
        // A duration of zero means no timeout: the skip prompt stays until StopSkippingAnimation,
        // a level end, a death or a blocker hides it.
        ShowNotification(0f, EInput.ROTOBLOX, ENotificationMode.SkipAnimation, onSkip);
    }
    public void StopSkippingAnimation() {
        HideNotification();
    }

    //======================================
    // UNITY EVENTS
    //======================================
    private void Update() {
        // The ghost indicator updates every frame, even when the speedrun timer is stopped.
        UpdateGhostIndicator(Time.deltaTime);

        if (!Singletons.gameMode.IsTimerRunning()) {
            return;
        }

        // The detailed HUD shows its own time, so the compact label stops updating.
        if (Singletons.gameMode.useDetailedHUD) {
            return;
        }

        if (timeLabel != null) {
            timeLabel.text          = Singletons.gameMode.elapsedTimeString;
        }
    }
}
