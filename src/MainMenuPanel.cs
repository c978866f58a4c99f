/*
 * Base behaviour for panels shown from the main menu: it tracks a preview state and a focus state
 * and drives an Animator's boolean parameters to match them. Each public state change first waits
 * through DoWhenTransitionDone for any running focus transition. It then rechecks or sets the
 * flags, raises onStateChanged, starts an animation wait and flips the parameter. Focus changes
 * hold isInTransition until the next animation on layer 0 exits, which blocks input in
 * CanProcessInput and queues later requests; preview changes do not. Without an Animator,
 * completion is reported at once.
 */
using TelmeTra;
using UnityEngine;

/// <summary>The base UI component for all panels accessible from the MainMenu.</summary>
public class MainMenuPanel : MenuComponent {

    #region CONSTANTS

    protected const int ANIM_LAYER = 0;

    protected const string PREVIEW_ANIM_PARAM = "IsInPreview";
    protected const string FOCUS_ANIM_PARAM = "HasFocus";

    #endregion

    #region VARIABLES

    /// <summary>
    /// Callbacks queued by DoWhenTransitionDone while a focus transition runs; they are flushed
    /// when that animation exits or when the panel is destroyed.
    /// </summary>
    private System.Action onTransitionDone;
    /// <summary>
    /// Handle to the pending animation wait; each new wait cancels the old one first so two waits
    /// are not left pending at once.
    /// </summary>
    private UnhandledOperation.Wrapper animWaitOp;

    public bool hasMainMenuFadeOutAnim = true;
    public bool hasMainMenuFadeInAnim = true;

    /// <summary>
    /// Set from code rather than the Inspector; when false, the cancel button is ignored even by a
    /// focused panel.
    /// </summary>
    [HideInInspector]public bool isAllowedToCancel = true;

    #endregion

    #region EVENTS

    /// <summary>
    /// Raised as soon as isInPreview or hasFocus changes, before any animation plays.
    /// </summary>
    public event System.Action<MainMenuPanel> onStateChanged;
    /// <summary>
    /// Raised once the animation for a state change exits, or immediately when there is no
    /// Animator.
    /// </summary>
    public event System.Action<MainMenuPanel> onStateChangeAndAnimDone;

    #endregion

    #region PROPERTIES

    public bool isInTransition { get; protected set; }
    public bool isInPreview { get; private set; }
    public bool hasFocus { get; private set; }

    public Animator anim { get; private set; }
    public MainMenu menu { get; private set; }

    #endregion


    /// <summary>
    /// The default panel passes isOrderDependent false, doRegisterForInput true and
    /// doDetectChildren false to the base.
    /// </summary>
    public MainMenuPanel() : this(false) { }
    public MainMenuPanel(bool isOrderDependent) : this(isOrderDependent, true, false) { }
    public MainMenuPanel(bool isOrderDependent, bool doRegisterForInput, bool doDetectChildren)
        : base(isOrderDependent, doRegisterForInput, doDetectChildren)
    { }

    protected override void Awake() {
        base.Awake();
        anim = GetComponent<Animator>();
        // menu is null when the parent is not a MainMenu; CanProcessInput and OnButtonCancel
        // dereference it, so a panel needs a MainMenu parent before input arrives.
        menu = parentMenu as MainMenu;
        animWaitOp = new UnhandledOperation.Wrapper();
    }

    protected override void OnDestroy() {
        // Runs any callbacks still waiting for a transition so they are not dropped with the
        // panel, then cancels the pending animation wait.
        LightfallUtilities.SafeInvokeAndNull(ref onTransitionDone);
        onTransitionDone = null;
        animWaitOp.SafeCancel();
        base.OnDestroy();
    }

    /// <summary>
    /// Runs callback now when idle, or queues it until the current focus transition's animation
    /// exits.
    /// </summary>
    public void DoWhenTransitionDone(System.Action callback) {
        // if locked, register this to a callback that will
        // be triggered once the animation
        // transition is complete
        if (isInTransition) {
            onTransitionDone += callback;
        } else {
            callback.SafeInvoke();
        }
    }

    #region ANIM HANDLING

    protected void TransitionUntilEndOfNextAnim(System.Action callback) {
        isInTransition = true;

        // cancel any previous worker, what resulted
        // from this function being called rapidly,
        // would make the isInTransition stuck at true
        animWaitOp.SafeCancel();

        // The wait is registered before callers set the Animator parameter, so the animation that
        // parameter starts is the one awaited. On exit the order is: clear the lock, notify
        // listeners, run the caller's callback, then run queued work, which may itself start a new
        // transition.
        animWaitOp = anim.WaitForNextAnimation(
            ANIM_LAYER,
            onExit: () => {
                isInTransition = false;
                onStateChangeAndAnimDone.SafeInvoke(this);
                callback.SafeInvoke();
                // once the animation's (transition) is over,
                // do all the things that were waiting on the
                // onTransitionDone event to invoke
                LightfallUtilities.SafeInvokeAndNull(ref onTransitionDone);
            }
        );
    }

    /// <summary>
    /// Same wait as TransitionUntilEndOfNextAnim, but isInTransition is left untouched, so preview
    /// animations never block input or queue DoWhenTransitionDone requests.
    /// </summary>
    protected void PlayAnimWithoutGoingIntoTransition(System.Action callback) {
        // cancel any previous worker, what resulted
        // from this function being called rapidly,
        // would make the isInTransition stuck at true
        animWaitOp.SafeCancel();

        animWaitOp = anim.WaitForNextAnimation(
            ANIM_LAYER,
            onExit: () => {
                onStateChangeAndAnimDone.SafeInvoke(this);
                callback.SafeInvoke();
            }
        );
    }

    #endregion

    #region PREVIEWING

    public virtual void ShowPreview(System.Action onAnimDone = null) {
        // Focus overrides preview: a focused panel, or one already previewing, just reports
        // completion.
        if (hasFocus || isInPreview) {
            onAnimDone.SafeInvoke();
            return;
        }

        DoWhenTransitionDone(() => {
            // Rechecked because focus or preview may have changed while this request waited for a
            // transition.
            if (hasFocus || isInPreview) {
                onAnimDone.SafeInvoke();
                return;
            }
            isInPreview = true;
            onStateChanged.SafeInvoke(this);

            if (anim != null) {
                PlayAnimWithoutGoingIntoTransition(onAnimDone);
                anim.SetBool(PREVIEW_ANIM_PARAM, true);
            } else {
                onStateChangeAndAnimDone.SafeInvoke(this); // to unlock the main menu input
                onAnimDone.SafeInvoke();
            }
        });
    }

    public virtual void HidePreview(System.Action onAnimDone = null) {
        if (!isInPreview) {
            onAnimDone.SafeInvoke();
            return;
        }

        DoWhenTransitionDone(() => {
            if (!isInPreview) {
                onAnimDone.SafeInvoke();
                return;
            }
            isInPreview = false;
            onStateChanged.SafeInvoke(this);

            if (anim != null) {
                PlayAnimWithoutGoingIntoTransition(onAnimDone);
                anim.SetBool(PREVIEW_ANIM_PARAM, false);
            } else {
                onStateChangeAndAnimDone.SafeInvoke(this); // to unlock the main menu input
                onAnimDone.SafeInvoke();
            }
        });
    }

    #endregion

    #region FOCUSING

    /// <summary>
    /// Clears preview and sets focus in one step, then locks the panel until the focus animation
    /// exits.
    /// </summary>
    public virtual void TakeFocus(System.Action onAnimDone = null) {
        if (hasFocus) {
            onAnimDone.SafeInvoke();
            return;
        }

        DoWhenTransitionDone(() => {
            isInPreview = false;
            hasFocus = true;
            onStateChanged.SafeInvoke(this);

            if (anim != null) {
                TransitionUntilEndOfNextAnim(onAnimDone);
                anim.SetBool(FOCUS_ANIM_PARAM, true);
            } else {
                onStateChangeAndAnimDone.SafeInvoke(this); // to unlock the main menu input
                onAnimDone.SafeInvoke();
            }
        });
    }

    public virtual void YieldFocus(System.Action onAnimDone = null, bool showPreview = true) {
        if (!hasFocus) {
            onAnimDone.SafeInvoke();
            return;
        }

        DoWhenTransitionDone(() => {
            // For example, YieldFocus(null, false) leaves both flags false and sets both Animator
            // booleans false, so the panel hides fully instead of returning to preview.
            isInPreview = showPreview;
            hasFocus = false;
            onStateChanged.SafeInvoke(this);

            if (anim != null) {
                TransitionUntilEndOfNextAnim(onAnimDone);
                anim.SetBool(PREVIEW_ANIM_PARAM, showPreview);
                anim.SetBool(FOCUS_ANIM_PARAM, false);
            } else {
                onStateChangeAndAnimDone.SafeInvoke(this); // to unlock the main menu input
                onAnimDone.SafeInvoke();
            }
        });
    }

    #endregion

    #region INPUT

    protected override void RegisterInputListeners_Internal(int assignedPriority) {
        base.RegisterInputListeners_Internal(assignedPriority);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnButtonCancel,
            assignedPriority, ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal() {
        base.UnregisterInputListeners_Internal();
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnButtonCancel);
    }

    protected virtual bool CanProcessInput() {
        // While this panel or the whole menu is transitioning, input is halted and rejected;
        // otherwise only the focused panel handles it.
        if (isInTransition || menu.isInTransition) {
            Singletons.inputController.Stop(true, false);
            return false;
        }
        return hasFocus;
    }

    protected virtual void OnButtonCancel(SingleButtonInputEvent e) {
        if (!CanProcessInput() || !e.IsButtonDown()) { return; }
        if (!isAllowedToCancel) { return; }

        if (e.IsButtonDown()) {
            // The press is consumed before focus is returned to the main menu.
            e.FullyConsumeAndSkipNextUpdate(-1, true, false);
            menu.SetFocusBackOnMainMenu();
        }
    }

    #endregion

}
