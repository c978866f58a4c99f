/*
 * Drives an enemy that switches between an inactive state and an active behaviour, and reacts when
 * its BreakOnSpin raises onInteract. Activation plays a caller-chosen animator state and either
 * starts or cancels a wander operation. Deactivation plays the inactive state, cancels wandering
 * and disables the breakable. Singletons.noxState raising onDeathTeleport returns the bug to
 * inactive. The breakable's interaction plays the dead state and raises onBroken for listeners.
 */
using System;
using UnityEngine;

public class EterniumPincerBug : MonoBehaviour
{
    //=========================================================================================
    // Private Static Fields
    //=========================================================================================
    private static readonly int INACTIVE_ANIM_STATE = Animator.StringToHash("Base.Inactive");
    private static readonly int DEAD_ANIM_STATE = Animator.StringToHash("Base.Dead");

    //=========================================================================================
    // Types
    //=========================================================================================
    [Serializable]
    public class BehaviorParams
    {
        public EBehaviorMode behavior;
        /// <summary>
        /// Passed straight to Animator.Play by state name.
        /// </summary>
        public string animState;
    }

    //=========================================================================================
    // Public Enums
    //=========================================================================================
    public enum EBehaviorMode
    {
        Anim,
        Wander,
    }

    //=========================================================================================
    // Public Events
    //=========================================================================================
    public event Action<EterniumPincerBug> onBroken;

    //=========================================================================================
    // Public Properties
    //=========================================================================================
    public EBehaviorMode behavior { get; private set; }
    public bool isActive { get; private set; }

    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public Transform anchor;
    public Vector2 size = new Vector2(10.0f, 7.5f);

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private BreakOnSpin breakable;
    private Animator anim;

    /// <summary>
    /// Built once in Awake and reused; Activate resets and reruns it for Wander, and
    /// SetActive(false) cancels it.
    /// </summary>
    private AsyncOperation wanderOp;

    //=========================================================================================
    // Unity Methods
    //=========================================================================================
    private void Awake()
    {
        breakable = this.GetComponentInHierarchy<BreakOnSpin>();
        anim = this.GetComponentInHierarchy<Animator>();

        wanderOp = new AsyncOperation(OnWanderBehaviorInit, OnWanderBehaviorTick, OnWanderBehaviorDone, true, true);
    }

    private void Start()
    {
        // isActive starts false, so SetActive(false) returns early here and only the Inactive
        // animation is applied on startup.
        Deactivate();

        if (breakable != null)
        {
            breakable.onInteract += OnBroken;
        }

        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy()
    {
        wanderOp.SafeCancel();

        if (breakable != null)
        {
            breakable.onInteract -= OnBroken;
        }

        // Unlike the subscription in Start, the singleton is null-checked before unsubscribing.
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    private void ResetOnDeath()
    {
        Deactivate();
    }

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Activate(BehaviorParams args)
    {
        if (args == null)
        {
            return;
        }

        // SetActive only acts on a real change, so re-activating an active bug skips
        // breakable.Activate but still replays the animation and reapplies the behaviour.
        SetActive(true);

        behavior = args.behavior;
        if (anim != null)
        {
            anim.Play(args.animState);
        }

        if (behavior == EBehaviorMode.Wander)
        {
            // SafeReset runs before Run, so the same operation instance is reused for each Wander
            // activation.
            wanderOp.SafeReset();
            wanderOp.Run();
        }
        else
        {
            wanderOp.SafeCancel();
        }
    }

    public void Deactivate()
    {
        // The inactive state is played even when the bug is already inactive, because SetActive's
        // change check comes after this call.
        if (anim != null)
        {
            anim.Play(INACTIVE_ANIM_STATE);
        }
        SetActive(false);
    }

    public void SetActive(bool enable)
    {
        if (enable == isActive)
        {
            return;
        }
        isActive = enable;

        if (isActive)
        {
            if (breakable != null)
            {
                breakable.Activate();
            }
        }
        else
        {
            // Cancelling here covers every route to inactive, including the reset after a death
            // teleport.
            wanderOp.SafeCancel();

            if (breakable != null)
            {
                breakable.Deactivate();
            }
        }
    }

    public void ResetBreakable()
    {
        if (breakable != null)
        {
            breakable.DoReset();
        }
    }

    //=========================================================================================
    // Private Methods
    //=========================================================================================
    private void OnWanderBehaviorInit()
    {
    }

    private bool OnWanderBehaviorTick(float dt)
    {
        return false;
    }

    private bool OnWanderBehaviorDone(bool wasCanceled)
    {
        // Reports completion only when the operation ended without being cancelled.
        return !wasCanceled;
    }

    private void OnBroken(BreakOnSpin obj)
    {
        if (anim != null)
        {
            anim.Play(DEAD_ANIM_STATE);
        }
        // Listeners receive the bug itself, so one handler can serve many bugs.
        onBroken.SafeInvoke(this);
    }
}
