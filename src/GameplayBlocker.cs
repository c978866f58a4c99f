using TelmeTra;
using static GameUpdate;
using System;
using UnityEngine;

/// <summary>
/// Toggle that blocks or limits the player's controls while it is interacting; animations, trigger
/// colliders, breakable blocks, death and an auto timer all drive it through ApplyState.
/// </summary>
public class GameplayBlocker : InteractibleToggle {

    public enum EState { DoNotModify, Activate, Deactivate, ToggleRegardlessOfCurrentState }

    /// <summary>
    /// Shared per-trigger settings; each entry owns its own delay timer so triggers on different
    /// entries do not cancel each other.
    /// </summary>
    public class BaseData<DataType> where DataType : class {
        /// <summary>
        /// How long to wait before changing our state
        /// </summary>
        public float delay;
        /// <summary>
        /// The object
        /// </summary>
        public DataType obj;
        /// <summary>
        /// What state to put us in when this data is valid
        /// </summary>
        public EState state = EState.ToggleRegardlessOfCurrentState;

        internal TimerWrapper delayTimer = new TimerWrapper();
    }

    [Serializable]
    public class CollisionData : BaseData<CollisionProxy> {
        /// <summary>
        /// Required tags. null or empty to allow everything.
        /// </summary>
        public string[] tags = new[] { "Player" };

        /// <summary>
        /// How long to wait before changing our state (when the object exits)
        /// </summary>
        public float exitDelay;
        /// <summary>
        /// What state to put us in when the object exits
        /// </summary>
        public EState stateOnExit;

        internal TimerWrapper exitDelayTimer = new TimerWrapper();
        /// <summary>
        /// Kept so OnDestroy can unsubscribe the exact delegate instances added in Start; they stay
        /// null when the matching state is DoNotModify.
        /// </summary>
        internal Action<Collider2D> enterCallback, exitCallback;
    }

    [Serializable]
    public class BreakOnSpinData : BaseData<BreakOnSpin> {
        internal Action<BreakOnSpin> callback;
    }

    public bool wasActivated { get; private set; }

    [Header("General")]
    /// <summary>
    /// Whether or not we should only activate once
    /// </summary>
    public bool disableOnActivation = true;
    /// <summary>
    /// Allow activation even when disabled
    /// </summary>
    public bool allowActivateWhenDisabled;
    /// <summary>
    /// Allow deactivation even when disabled
    /// </summary>
    public bool allowDeactivateWhenDisabled = true;
    /// <summary>
    /// Whether or not to block the player from controlling Nox
    /// </summary>
    public bool disableControls = true;
    /// <summary>
    /// Whether or not to block the player from jumping
    /// </summary>
    public bool disableJumping = true;
    /// <summary>
    /// Whether or not to block the player from spawning normal blox
    /// </summary>
    public bool disableSpawningBlox = true;
    /// <summary>
    /// Whether or not to override the maximum ground move speed
    /// </summary>
    public bool overrideMaxSpeed = true;
    /// <summary>
    /// Maximum speed
    /// </summary>
    public float maxSpeed = 2f;
    /// <summary>
    /// Move speed acceleration
    /// </summary>
    public float accel = 2f;
    /// <summary>
    /// Move speed deceleration
    /// </summary>
    public float decel = 50f;
    /// <summary>
    /// Whether or not to reset our state on death. Only applies when on checkpoint.
    /// </summary>
    public bool resetOnDeath = true;
    /// <summary>
    /// Whether or not to despawn Nox's blox when starting the sequence
    /// </summary>
    public bool despawnBlox;

    [Header("Animation")]
    /// <summary>
    /// How much to wait before applying our start animation state
    /// </summary>
    public float animStartDelay;
    /// <summary>
    /// How much to wait before applying our end animation state
    /// </summary>
    public float animEndDelay;
    /// <summary>
    /// Animate on activation
    /// </summary>
    public AnimateOnActivation animOnActivation;
    /// <summary>
    /// Animate on block contact
    /// </summary>
    public AnimateOnContact animOnContact;
    /// <summary>
    /// Animate on respawn
    /// </summary>
    public AnimateOnRespawn animOnRespawn;
    /// <summary>
    /// How to set our state when the animation starts.
    /// This will be applied after delay via animStartDelay
    /// </summary>
    public EState stateOnAnimStart = EState.Activate;
    /// <summary>
    /// How to set our state when the animation ends.
    /// This will be applied after delay via animEndDelay
    /// </summary>
    public EState stateOnAnimEnd = EState.Deactivate;

    [Header("Other Triggers")]
    /// <summary>
    /// Whether or not to activate or deactivate when our death state gets triggered
    /// </summary>
    public EState stateOnDeath = EState.Deactivate;
    /// <summary>
    /// Collision events
    /// </summary>
    public CollisionData[] collisions = new CollisionData[0];
    /// <summary>
    /// Block break events
    /// </summary>
    public BreakOnSpinData[] breakables = new BreakOnSpinData[0];

    [Header("Auto Deactivation")]
    /// <summary>
    /// Should we deactivate automatically?
    /// </summary>
    public bool autoDeactivateAfterActivation;
    /// <summary>
    /// How long should we wait before deactivating?
    /// </summary>
    public float autoDeactivationDelay = 5f;

    private bool isDisablingControls,
        isDisablingJump,
        isDisablingBlox,
        isOverridingMoveSpeed;
    private InputPoller jumpInputPoller;
    private TimerWrapper delayTimer, deactivationTimer;

    /// <summary>
    /// Passes false to the base toggle, so the blocker starts out not interacting.
    /// </summary>
    public GameplayBlocker() : base(false) { }

    protected virtual void Awake() {
        isDisablingControls = false;
        isOverridingMoveSpeed = false;
        delayTimer = new TimerWrapper();
        deactivationTimer = new TimerWrapper();
    }

    /// <summary>
    /// Subscriptions are skipped when the matching state is DoNotModify, so those events never
    /// reach ApplyState.
    /// </summary>
    protected override void Start() {
        base.Start();

        if (stateOnAnimStart != EState.DoNotModify) {
            if (animOnActivation != null) animOnActivation.onAnimate += OnAnimStarted;
            if( animOnContact != null ) animOnContact.onAnimate += OnAnimStarted;
            if (animOnRespawn != null) animOnRespawn.onAnimate += OnAnimStarted;
        }
        if (stateOnAnimEnd != EState.DoNotModify) {
            if (animOnActivation != null) animOnActivation.onAnimationDone += OnAnimFinished;
            if (animOnContact != null) animOnContact.onAnimationDone += OnAnimFinished;
            if (animOnRespawn != null) animOnRespawn.onAnimationDone += OnAnimFinished;
        }
        for (int i = 0; i < collisions.Length; ++i) {
            CollisionData data = collisions[i];
            if (data.state != EState.DoNotModify) {
                // Restarting the entry's timer on each enter means only the collider from the last
                // enter within the delay gets checked and applied.
                data.enterCallback = (col) => data.delayTimer.StartAutoTimer(data.delay,
                    () => HandleCollisionEnter(col, data.tags, data.state));
                // obj must be assigned for every entry that listens, otherwise this throws.
                data.obj.onTriggerEnter2D += data.enterCallback;
            }
            if (data.stateOnExit != EState.DoNotModify) {
                data.exitCallback = (col) => data.exitDelayTimer.StartAutoTimer(data.exitDelay,
                    () => HandleCollisionExit(col, data.tags, data.stateOnExit));
                data.obj.onTriggerExit2D += data.exitCallback;
            }
        }
        for (int i = 0; i < breakables.Length; ++i) {
            BreakOnSpinData data = breakables[i];
            if (data.state != EState.DoNotModify) {
                data.callback = (bos) => data.delayTimer.StartAutoTimer(data.delay, () => OnBreak(bos, data.state));
                data.obj.onInteract += data.callback;
            }
        }

        // Dereferenced without a null check, so noxState must exist by Start; OnDestroy does check
        // it because it may be gone by then.
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    /// <summary>
    /// Control is restored before unsubscribing so nothing stays blocked if the object is destroyed
    /// mid-sequence.
    /// </summary>
    protected virtual void OnDestroy() {
        RestoreControl();
        delayTimer.SafeCancel();
        deactivationTimer.SafeCancel();

        if (animOnActivation != null) {
            animOnActivation.onAnimate -= OnAnimStarted;
            animOnActivation.onAnimationDone -= OnAnimFinished;
        }

        if (animOnContact != null) {
            animOnContact.onAnimate -= OnAnimStarted;
            animOnContact.onAnimationDone -= OnAnimFinished;
        }
        if (animOnRespawn != null) {
            animOnRespawn.onAnimate -= OnAnimStarted;
            animOnRespawn.onAnimationDone -= OnAnimFinished;
        }
        for (int i = 0; i < collisions.Length; ++i) {
            collisions[i].delayTimer.SafeCancel();
            collisions[i].exitDelayTimer.SafeCancel();
            // Removing a null delegate is a no-op, so entries that never subscribed are fine here.
            collisions[i].obj.onTriggerEnter2D -= collisions[i].enterCallback;
            collisions[i].obj.onTriggerExit2D -= collisions[i].exitCallback;
        }
        for (int i = 0; i < breakables.Length; ++i) {
            breakables[i].delayTimer.SafeCancel();
            breakables[i].obj.onInteract -= breakables[i].callback;
        }

        if (Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    /// <summary>
    /// Reset runs first so the once-only lock is cleared before stateOnDeath is applied; otherwise
    /// a Deactivate could be refused.
    /// </summary>
    private void ResetOnDeath() {
        if (resetOnDeath) DoReset();
        // Runs even when resetOnDeath is false.
        ApplyState(stateOnDeath);
    }

    public override void DoReset() {
        base.DoReset();
        StopAllTimers();
        wasActivated = false;
    }

    private void HandleCollisionEnter(Collider2D col, string[] validTags, EState state) {
        if (IsValidCollider(col, validTags)) {
            ApplyState(state);
        }
    }

    private void HandleCollisionExit(Collider2D col, string[] validTags, EState state) {
        if (IsValidCollider(col, validTags)) {
            ApplyState(state);
        }
    }

    /// <summary>
    /// An empty or null tag list accepts everything, including a null collider; a non-empty list
    /// rejects null.
    /// </summary>
    private bool IsValidCollider(Collider2D col, string[] allowedTags) {
        if (allowedTags == null || allowedTags.Length < 1)
            return true;
        if( col == null )
            return false;
        for (int i = 0; i < allowedTags.Length; ++i) {
            if (col.CompareTag(allowedTags[i]))
                return true;
        }

        return false;
    }

    private void OnAnimStarted() {
        ApplyStateAfterDelay(stateOnAnimStart, animStartDelay);
    }

    private void OnAnimFinished() {
        ApplyStateAfterDelay(stateOnAnimEnd, animEndDelay);
    }

    private void OnBreak(BreakOnSpin breakable, EState state) {
        ApplyState(state);
    }

    /// <summary>
    /// Once activated with disableOnActivation set, further toggles are allowed only by the
    /// matching allow flag: deactivation when interacting, activation when not.
    /// </summary>
    public override void Activate() {
        if (wasActivated && disableOnActivation) {
            if (isInteracting) {
                if (!allowDeactivateWhenDisabled) return;
            } else {
                if (!allowActivateWhenDisabled) return;
            }

        }
        // The base call flips isInteracting; Refresh then applies or undoes the blocking to match
        // the new state.
        base.Activate();
        if (isInteracting) wasActivated = true;
        Refresh();
    }

    /// <summary>
    /// Shares one timer for both animation events, so an end event within the start delay replaces
    /// the pending start state.
    /// </summary>
    public void ApplyStateAfterDelay(EState state, float delay) {
        delayTimer.StartAutoTimer(delay, () => ApplyState(state));
    }

    /// <summary>
    /// Activate toggles, so Activate and Deactivate only call it when that changes the state;
    /// DoNotModify does nothing.
    /// </summary>
    public void ApplyState(EState state) {
        if ((state == EState.Deactivate && isInteracting) ||
            (state == EState.Activate && !isInteracting) ||
            state == EState.ToggleRegardlessOfCurrentState) {
            Activate();
        }
    }

    private void Refresh() {
        if (isInteracting) {
            // Restarted on every activation; cancelled again below when deactivated early.
            if (autoDeactivateAfterActivation)
                deactivationTimer.StartAutoTimer(autoDeactivationDelay, () => ApplyState(EState.Deactivate));
            DisableControl();
            if (despawnBlox)
                Singletons.noxBlox.blox.UnSpawn(false);
        } else {
            deactivationTimer.SafeCancel();
            RestoreControl();
        }
    }

    /// <summary>
    /// Jump and blox spawning are blocked only when full controls are not, since full blocking
    /// already covers them. Each flag guards against applying the same block twice.
    /// </summary>
    private void DisableControl() {
        if (disableControls && !isDisablingControls) {
            isDisablingControls = true;
            Singletons.noxController.PreventControl(PreventNoxControlSource.GameplayBlocker);
        } else {
            if (disableJumping && !isDisablingJump) {
                isDisablingJump = true;
                jumpInputPoller = Singletons.inputController.GetRawInputQuick();
                jumpInputPoller.BlockButton("Jump");
            }
            if (disableSpawningBlox && !isDisablingBlox) {
                isDisablingBlox = true;
                Singletons.noxBlox.blox.canRespawn = false;
            }
        }

        // The speed override applies in both branches, including with full controls blocked.
        if (overrideMaxSpeed && !isOverridingMoveSpeed) {
            isOverridingMoveSpeed = true;
            Singletons.noxController.OverrideMaxSpeed(maxSpeed, accel, decel);
        }
    }

    /// <summary>
    /// Each block is undone only if this instance applied it, so calling this repeatedly or before
    /// any block is harmless.
    /// </summary>
    private void RestoreControl() {
        if (isDisablingControls) {
            isDisablingControls = false;
            Singletons.noxController.RestoreControl(PreventNoxControlSource.GameplayBlocker, false);
        }
        if (isDisablingJump) {
            isDisablingJump = false;
            if (jumpInputPoller != null) {
                jumpInputPoller.UnblockButton("Jump");
            }
        }
        if (isDisablingBlox) {
            isDisablingBlox = false;
            Singletons.noxBlox.blox.canRespawn = true;
        }

        if (isOverridingMoveSpeed) {
            isOverridingMoveSpeed = false;
            Singletons.noxController.ResetMaxSpeed();
        }
    }

    private void StopAllTimers() {
        delayTimer.SafeCancel();
        deactivationTimer.SafeCancel();
        for (int i = 0; i < collisions.Length; ++i) {
            collisions[i].delayTimer.SafeCancel();
            collisions[i].exitDelayTimer.SafeCancel();
        }
        for (int i = 0; i < breakables.Length; ++i) {
            breakables[i].delayTimer.SafeCancel();
        }
    }

}
