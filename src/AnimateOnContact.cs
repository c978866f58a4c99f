/*
 * Plays an animation when a collider with an accepted tag touches this object, through 2D trigger
 * or collision messages. A valid enter marks the component activated and, after delay, Animate
 * fires a trigger, sets a bool or plays a named state, then starts the shake and sound and raises
 * onAnimate. The animation's end, a collision exit or a reset goes through
 * FinishAnimation_Internal, which clears isPlaying and raises onAnimationDone. The shared flags
 * isColliding, isPlaying and wasActivated decide whether later contacts are ignored, retried or
 * replayed.
 */
using System;
using System.Linq;

using UnityEngine;

public class AnimateOnContact : MonoBehaviour {
    private const int ANIM_LAYER = 0;

    #region Events
    public event Action onAnimate;
    public event Action onAnimationDone;
    #endregion

    #region Properties
    public bool isPlaying { get; private set; }
    /// <summary>
    /// Set by ForceTrigger before the delay runs and cleared only by DoReset; with disableOnContact
    /// it blocks every later enter.
    /// </summary>
    public bool wasActivated { get; private set; }
    #endregion

    [Header("Settings")]
    #region Main
    public Animator anim; //in case you don't want to use the animator on this own object
    public string state = "Animation Name";
    public bool canActivate = true;
    public float delay = 0f;
    public bool disableOnContact = true; //disable this collider right after the contact
    public bool disableDuringAnimation = false;
    public bool resetToInitialState = true;
    public bool resetOnDeath = false;
    public string[] collisionTags = new string[] { "Player" };
    public bool checkCollisionStay = false;
    public bool resetStateOnCollisionExit = false;
    public bool resetBoolOnCollisionExit = false;
    #endregion
    #region Animator
    [Header("Animator")]
    public bool useTrigger = false;
    public string trigger = "Trigger Name";
    public bool useBool = false;
    public string boolAnimParam = "Bool Param";
    /// <summary>
    /// When useBool is on and this is off, no end-of-animation wait is set, so isPlaying stays true
    /// until an exit or reset.
    /// </summary>
    public bool finishAnimAfterOneLoopForBool = true; //not applicable to use trigger
    #endregion
    #region Shake
    [Header("Camera Shake")]
    public bool shakeCamera = false;
    public float shakeIntensityMultiplier = 1f;
    public float shakeDuration;
    public float shakeDecreaseMultiplier = 1f;
    public int numShakes = 2;
    public float delayAfterAnim;
    public CameraShakeParams shake = new CameraShakeParams();
    #endregion
    #region Audio
    [Header("Audio")]
    public bool stopAudioOnDeath = false;
    public PlayAudioParams sound = new PlayAudioParams();

    public bool stopAudioOnAnimationDone = false;
    public float stopAudioFadeOutTime;
    #endregion

    #region Vars
    private bool isColliding;
    /// <summary>
    /// Full-path hash of layer 0's state captured by RefreshInitialState; DoReset plays it when
    /// resetToInitialState is set.
    /// </summary>
    private int initialState; //should be stored as hash
    #endregion

    private TimerWrapper animTimer;
    /// <summary>
    /// Pending wait for the animation's end; cancelled before each new play and on reset or destroy
    /// so a stale wait cannot finish a newer play.
    /// </summary>
    private UnhandledOperation.Wrapper animWaitOp;

    #region Init
    protected virtual void Awake() {
        isColliding = false;
        animTimer = new TimerWrapper();
        animWaitOp = new UnhandledOperation.Wrapper();
    }

    protected virtual void Start() {
        if (anim == null) {
            //try to get it from this object
            this.anim = this.GetComponent<Animator>();
        }

        RefreshInitialState();

        Singletons.noxState.onDeathTeleport += OnDeath;
    }

    protected virtual void OnDestroy() {
        animTimer.SafeCancel();
        animWaitOp.SafeCancel();
        shake.Stop();
        sound.Stop(true);
        Singletons.noxState.onDeathTeleport -= OnDeath;
    }
    #endregion

    #region Events
    /// <summary>
    /// A contact recorded while inactive is replayed here only in bool mode; otherwise, with
    /// checkCollisionStay, isColliding is cleared so the next stay message runs the enter logic
    /// again.
    /// </summary>
    protected virtual void OnEnable() {
        if (isColliding && useBool) {
            ForceTrigger();
        } else if (checkCollisionStay) {
            //allow calling animate again
            isColliding = false;
        }
    }

    /// <summary>
    /// Disabling counts as leaving the contact, but isColliding is kept so OnEnable can replay a
    /// bool contact.
    /// </summary>
    protected virtual void OnDisable() {
        if (isColliding) {
            ExitContact();
        }
    }
    #endregion

    #region Triggers
    /// <summary>
    /// Resets when resetOnDeath is set, or regardless of it on Hard difficulty.
    /// </summary>
    private void OnDeath() {
        if (resetOnDeath)
            DoReset();
        else if (Singletons.gameMode.difficulty == EDifficulty.Hard) { //or if hardmode
            DoReset();
        }
    }
    #endregion

    #region Public
    /// <summary>
    /// Finishing first lets onAnimationDone fire for a play in progress before the flags are
    /// cleared; cancelling the timer and wait afterwards keeps a queued Animate from firing after
    /// the reset. The audio rule follows stopAudioOnDeath even when the reset comes from a
    /// collision exit.
    /// </summary>
    public virtual void DoReset() {
        FinishAnimation_Internal();
        wasActivated = false;
        isPlaying = false; //set playing as false

        if (anim != null) {
            if (useTrigger) {
                anim.SetBool(trigger, false);
            } else if (useBool) {
                anim.SetBool(boolAnimParam, false);
            }
            if (resetToInitialState) {
                anim.Play(initialState);
            }
        }

        shake.Stop();

        animTimer.SafeCancel();
        animWaitOp.SafeCancel();

        if (stopAudioOnDeath) {
            // A fade time of about zero or less stops the sound at once instead of fading it.
            if (LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f)) {
                sound.Stop(false);
            } else {
                sound.FadeOut(stopAudioFadeOutTime, false);
            }
        }
    }

    public void RefreshInitialState() {
        if (anim != null)
            initialState = anim.GetCurrentAnimatorStateInfo(ANIM_LAYER).fullPathHash;
    }
    #endregion

    #region Collision
    private void OnTriggerEnter2D(Collider2D other) {
        HandleCollisionEnter(other);
    }

    private void OnCollisionEnter2D(Collision2D other) {
        HandleCollisionEnter(other.collider);
    }

    private void OnTriggerStay2D(Collider2D col) {
        HandleCollisionStay(col);
    }

    private void OnCollisionStay2D(Collision2D col) {
        HandleCollisionStay(col.collider);
    }

    private void OnTriggerExit2D(Collider2D col) {
        HandleCollisionExit(col);
    }

    private void OnCollisionExit2D(Collision2D col) {
        HandleCollisionExit(col.collider);
    }

    protected virtual void HandleCollisionEnter(Collider2D col) {
        // Once activated with disableOnContact, every further enter is ignored until DoReset; the
        // collider itself is left as it is.
        if (disableOnContact && wasActivated) {
            return;
        }

        if (disableDuringAnimation && isPlaying) {
            return;
        }

        if (!IsValidCollider(col)) {
            return;
        }

        isColliding = true;

        if (isActiveAndEnabled) { //if not active and enabled, this will be handled OnEnable
            ForceTrigger();
        }
    }

    /// <summary>
    /// Retries the enter logic once the play is over or the contact was cleared; for example, a
    /// player standing in the trigger replays the animation each time it ends, unless
    /// disableOnContact blocks it.
    /// </summary>
    protected virtual void HandleCollisionStay(Collider2D col) {
        if (checkCollisionStay) {
            if (!isPlaying || !isColliding) {
                HandleCollisionEnter(col);
            }
        }
    }

    /// <summary>
    /// Exits from colliders without an accepted tag are ignored, so they cannot end a valid
    /// contact.
    /// </summary>
    protected virtual void HandleCollisionExit(Collider2D col) {
        if (!IsValidCollider(col)) {
            return;
        }
        isColliding = false;
        ExitContact();
    }

    private void ExitContact() {
        if (resetStateOnCollisionExit) {
            DoReset();
        } else if (resetBoolOnCollisionExit && useBool) {
            if (anim != null)
                anim.SetBool(boolAnimParam, false);
            FinishAnimation_Internal();
        }
    }

    protected virtual bool IsValidCollider(Collider2D col) {
        return HasValidTag(col);
    }

    /// <summary>
    /// A null or empty tag list accepts every collider, even a null one; otherwise the collider
    /// needs one of the tags.
    /// </summary>
    private bool HasValidTag(Collider2D col) {
        if (collisionTags != null && collisionTags.Length > 0) {
            if (col == null)
                return false;
            for (int i = 0; i < collisionTags.Length; i++) {
                if (col.CompareTag(collisionTags[i]))
                    return true;
            }
            return false;
        }
        return true;
    }
    #endregion

    #region Animation
    /// <summary>
    /// Does nothing when canActivate is false; otherwise Animate runs after delay seconds on the
    /// Time timer.
    /// </summary>
    public void ForceTrigger() {
        if (canActivate) {
            wasActivated = true;

            //activate the animator if we want
            animTimer.StartAutoTimer(delay, Animate, true, GameUpdate.ETimerType.Time);
        }
    }

    /// <summary>
    /// Trigger mode wins over bool mode, which wins over playing the named state; onAnimate, the
    /// shake and the sound still run when no animator was found.
    /// </summary>
    private void Animate() {
        if (anim != null) {
            animWaitOp.SafeCancel();
            isPlaying = true;

            //set animator parameters
            if (finishAnimAfterOneLoopForBool || !useBool) {
                animWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, onExit: FinishAnimation_Internal);
            }

            if (useTrigger) {
                anim.SetTrigger(trigger);
            } else if (useBool) {
                //set bool for true until contact has stopped
                anim.SetBool(boolAnimParam, true);
            } else {
                anim.Play(state);
            }
        }
        onAnimate.SafeInvoke();

        shake.Start();

        sound.PlayFromStart();
    }

    /// <summary>
    /// oldPlaying makes onAnimationDone fire once per play, although this runs from the wait, from
    /// exits and from resets.
    /// </summary>
    private void FinishAnimation_Internal() {
        bool oldPlaying = isPlaying;
        isPlaying = false;

        if (stopAudioOnAnimationDone) {
            if (LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f)) {
                sound.Stop(false);
            } else {
                sound.FadeOut(stopAudioFadeOutTime, false);
            }
        }

        if (oldPlaying)
            onAnimationDone.SafeInvoke();
    }
    #endregion
}
