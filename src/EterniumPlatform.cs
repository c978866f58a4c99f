/*
 * Controls a platform that switches between active and inactive. When an animator is present it
 * drives the switch; otherwise the GameObject itself is enabled or disabled. Player contact
 * arrives through Unity's own collision callbacks when no proxies are assigned, or else through a
 * CollisionProxy and a NavigationHitReceiver. In DeactivateOnContact mode contact schedules
 * deactivation, and in Interval mode the platform keeps toggling itself on timers. Every state
 * change is applied by SetActive_Internal, which cancels pending timers, toggles dynamic
 * navigation areas and raises onActiveModeChanged, then hands control to OnAnimDone once the
 * animation finishes so the next step is scheduled for the current mode. An anticipation animation
 * plays for at most the last MAX_ANTICIPATION_TIME seconds before a scheduled deactivation.
 */
using TelmeTra.CharacterNavigation;
using System;
using System.Collections.Generic;
using UnityEngine;

public class EterniumPlatform : MonoBehaviour
{
    //=========================================================================================
    // Constants
    //=========================================================================================
    public const GameUpdate.ETimerType TIME_TYPE = GameUpdate.ETimerType.FixedTime;
    /// <summary>
    /// Floor for each Interval phase, so a zero or negative delay still waits 0.25 seconds.
    /// </summary>
    public const float MIN_INTERVAL_TIME = 0.25f;
    /// <summary>
    /// Longest stretch the anticipation animation plays before deactivation; longer delays start it
    /// this many seconds before the end.
    /// </summary>
    private const float MAX_ANTICIPATION_TIME = 2.0f;
    /// <summary>
    /// Animator layer whose next animation is awaited before OnAnimDone runs.
    /// </summary>
    private const int ANIM_LAYER = 0;

    //=========================================================================================
    // Public Static Fields
    //=========================================================================================
    public static readonly int ACTIVE_ANIM_PARAM = Animator.StringToHash("IsActive");
    public static readonly int ANTICIPATION_ANIM_PARAM = Animator.StringToHash("IsAnticipation");

    //=========================================================================================
    // Types
    //=========================================================================================
    [Serializable]
    public class ActivationParams
    {
        /// <summary>
        /// Seconds before a contact deactivation, and the length of the active phase in Interval
        /// mode.
        /// </summary>
        public DifficultyDependentFloat delay = new DifficultyDependentFloat() { normal = 1, hard = 1 };
        /// <summary>
        /// Seconds before reactivation after a contact deactivation, and the length of the inactive
        /// phase in Interval mode; the default of -1 disables contact reactivation and becomes the
        /// 0.25 floor in Interval mode.
        /// </summary>
        public DifficultyDependentFloat reactivationDelay = new DifficultyDependentFloat() { normal = -1, hard = -1 };
    }

    [Serializable]
    public class StartParams
    {
        public bool isActive;
        public EMode mode;
        public ActivationParams args = new ActivationParams();
    }
    
    //=========================================================================================
    // Public Enums
    //=========================================================================================
    public enum EMode
    {
        None,
        DeactivateOnContact,
        Interval,
    }

    //=========================================================================================
    // Public Events
    //=========================================================================================
    public event Action<EterniumPlatform> onActiveModeChanged;

    //=========================================================================================
    // Public Properties
    //=========================================================================================
    public bool isActive { get; private set; }
    public EMode mode { get; private set; }

    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public CollisionProxy proxy;
    public NavigationHitReceiver navProxy;

    /// <summary>
    /// Must also yield true for a contact-deactivated platform to be scheduled to reactivate.
    /// </summary>
    public DifficultyDependentBool reactivateAfterDelayOnContact = new DifficultyDependentBool() { normal = true, hard = true };
    /// <summary>
    /// When false, the DynamicNavigationArea components are left alone on state changes; this flag
    /// is only read when an animator exists.
    /// </summary>
    public bool doHandleDynamicAreas = true;

    public StartParams start = new StartParams();

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private ActivationParams cParams;
    private Animator anim;
    private List<DynamicNavigationArea> dynAreas;

    /// <summary>
    /// True only when neither proxy is assigned, so the platform's own collision callbacks do not
    /// double up with proxy events; it stays false until Start.
    /// </summary>
    private bool doCheckCollisions;
    private TimerWrapper timer;
    private TimerWrapper anticipationTimer;

    /// <summary>
    /// Pending wait for the animator's next animation; it is replaced on each state change.
    /// </summary>
    private UnhandledOperation.Wrapper animWaitOp;

    //=========================================================================================
    // Unity Methods
    //=========================================================================================
    private void Awake()
    {
        isActive = false;
        mode = EMode.None;
        cParams = new ActivationParams();
        anim = this.GetComponentInHierarchy<Animator>();
        dynAreas = this.GetComponentsInHierarchy<DynamicNavigationArea>();

        doCheckCollisions = false;
        timer = new TimerWrapper();
        anticipationTimer = new TimerWrapper();

        animWaitOp = new UnhandledOperation.Wrapper();
    }
    
    private void Start()
    {
        if (start.isActive)
        {
            // isActive is first set to the opposite of the target, so the unchanged-state check in
            // SetActive_Internal does not skip the initial setup.
            isActive = false;
            Activate(start.mode, start.args);
        }
        else
        {
            isActive = true;
            Deactivate_Internal();
        }
        
        doCheckCollisions = proxy == null && navProxy == null;
        if (proxy != null)
        {
            proxy.onTriggerEnter2D += OnProxyTrigger;
            proxy.onCollisionEnter2D += OnProxyCollision;
        }
        if (navProxy != null)
        {
            navProxy.onHit += OnNavHit;
            navProxy.onBodyAABBHit += OnNavAABBHit;
            navProxy.onBodyCircleHit += OnNavCircleHit;
        }
    }
    
    private void OnDestroy()
    {
        timer.SafeCancel();
        anticipationTimer.SafeCancel();
        animWaitOp.SafeCancel();

        if (proxy != null)
        {
            proxy.onTriggerEnter2D -= OnProxyTrigger;
            proxy.onCollisionEnter2D -= OnProxyCollision;
        }

        if (navProxy != null)
        {
            navProxy.onHit -= OnNavHit;
            navProxy.onBodyAABBHit -= OnNavAABBHit;
            navProxy.onBodyCircleHit -= OnNavCircleHit;
        }
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (doCheckCollisions)
        {
            HandleCollisionEnter(col.gameObject);
        }
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        if (doCheckCollisions)
        {
            HandleCollisionEnter(col.collider.gameObject);
        }
    }

    private void OnProxyTrigger(Collider2D col)
    {
        HandleCollisionEnter(col.gameObject);
    }

    private void OnProxyCollision(Collision2D col)
    {
        HandleCollisionEnter(col.collider.gameObject);
    }

    private void OnNavHit(AreaNavigator nav, AreaNavigator.SweepHitWrapper hit)
    {
        HandleCollisionEnter(nav.collider.gameObject);
    }

    private void OnNavAABBHit(NavigationBody body, NavAABBSweepHit hit)
    {
        HandleCollisionEnter(body.gameObject);
    }

    private void OnNavCircleHit(NavigationBody body, NavCircleSweepHit hit)
    {
        HandleCollisionEnter(body.gameObject);
    }

    private void HandleCollisionEnter(GameObject obj)
    {
        // Only the Player tag counts, and only in DeactivateOnContact mode; in other modes contact
        // has no effect.
        if (mode == EMode.DeactivateOnContact && obj.CompareTag("Player"))
        {
            Deactivate(cParams.delay.Get());
        }
    }

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Activate(EMode mode, ActivationParams aParams = null)
    {
        // Switching mode clears isActive, so SetActive_Internal reapplies the active state and
        // restarts the mode's cycle even on an already active platform; with the same mode on an
        // active platform, the call only stores the new args and cancels pending timers.
        if (this.mode != mode)
        {
            isActive = false;
        }

        this.mode = mode;
        // Null args fall back to the defaults: delay 1 and reactivationDelay -1.
        cParams = aParams ?? new ActivationParams();
        Activate_Internal();
    }

    public void Deactivate(float delay = 0)
    {
        if (anim != null)
        {
            // Example: a delay of 5 starts the anticipation animation after 3 seconds and
            // deactivates at 5; a delay of 1.5 shows anticipation at once.
            if (delay > MAX_ANTICIPATION_TIME)
            {
                anticipationTimer.StartAutoTimer(delay - MAX_ANTICIPATION_TIME,
                    () =>
                    {
                        anim.SetBool(ACTIVE_ANIM_PARAM, false);
                        anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
                    },
                    true, GameUpdate.ETimerType.Time);
            }
            else
            {
                anticipationTimer.SafeCancel();
                anim.SetBool(ACTIVE_ANIM_PARAM, false);
                anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
            }
        }
        else
        {
            anticipationTimer.SafeCancel();
        }

        // The anticipation timer runs on Time, while the deactivation itself runs on FixedTime.
        timer.StartAutoTimer(delay, Deactivate_Internal, true, GameUpdate.ETimerType.FixedTime);
    }

    public void Deactivate(EMode mode, float delay = 0)
    {
        // Setting the mode first decides what OnAnimDone does after this deactivation; with
        // EMode.None it schedules nothing.
        this.mode = mode;
        if (anim != null)
        {
            if (delay > MAX_ANTICIPATION_TIME)
            {
                anticipationTimer.StartAutoTimer(delay - MAX_ANTICIPATION_TIME,
                    () =>
                    {
                        anim.SetBool(ACTIVE_ANIM_PARAM, false);
                        anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
                    },
                    true, GameUpdate.ETimerType.Time);
            }
            else
            {
                anticipationTimer.SafeCancel();
                anim.SetBool(ACTIVE_ANIM_PARAM, false);
                anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
            }
        }
        else
        {
            anticipationTimer.SafeCancel();
        }

        timer.StartAutoTimer(delay, Deactivate_Internal, true, GameUpdate.ETimerType.FixedTime);
    }

    //=========================================================================================
    // Private Methods
    //=========================================================================================
    private void Activate_Internal()
    {
        SetActive_Internal(true);
    }

    private void Deactivate_Internal()
    {
        SetActive_Internal(false);
    }

    private void SetActive_Internal(bool active)
    {
        // Timers are cancelled before the unchanged-state check, so a call that changes nothing
        // still drops any scheduled toggle or anticipation.
        timer.SafeCancel();
        anticipationTimer.SafeCancel();

        if (active == isActive)
        {
            return;
        }
        isActive = active;

        if (anim != null)
        {
            if (doHandleDynamicAreas)
            {
                for (int a = 0; a < dynAreas.Count; a++)
                {
                    dynAreas[a].SetActive(isActive);
                }
            }

            // Cancelling the earlier wait keeps an animation completion for the previous state
            // from calling OnAnimDone.
            animWaitOp.SafeCancel();
            animWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, null, OnAnimDone);
            anim.SetBool(ACTIVE_ANIM_PARAM, isActive);
            // Clearing anticipation moves the animator out of the pre-deactivation cue into a
            // plain active or inactive state.
            anim.SetBool(ANTICIPATION_ANIM_PARAM, false);
        }
        else
        {
            // Without an animator the GameObject itself is toggled, and OnAnimDone runs at once
            // because there is no animation to wait for.
            gameObject.SetActive(isActive);
            OnAnimDone();
        }

        // Raised only after a real change and after the visuals are updated;
        // EterniumPlatformPattern counts active platforms from this event.
        onActiveModeChanged.SafeInvoke(this);
    }

    private void OnAnimDone()
    {
        switch (mode)
        {
            case EMode.DeactivateOnContact:
            {
                anticipationTimer.SafeCancel();
                // Reactivation is scheduled only after a deactivation, only when the flag allows
                // it and only when the delay is above roughly zero; the default of -1 never
                // reactivates.
                if (!isActive && reactivateAfterDelayOnContact.Get() && !cParams.reactivationDelay.Get().IsApproxOrLess(0.0f))
                {
                    timer.StartAutoTimer(cParams.reactivationDelay.Get(), () => Activate_Internal(), true, GameUpdate.ETimerType.FixedTime);
                }
                break;
            }
            case EMode.Interval:
            {
                bool next = !isActive;
                // An active phase lasts delay and an inactive phase lasts reactivationDelay, each
                // at least 0.25; with delay 3 and reactivationDelay -1 the platform stays up 3
                // seconds and down 0.25.
                float delay = Mathf.Max(isActive ? cParams.delay.Get() : cParams.reactivationDelay.Get(), MIN_INTERVAL_TIME);

                // Only an active platform about to switch off gets the anticipation cue; with a
                // delay of 3 the cue starts after 1 second.
                if (anim != null && isActive)
                {
                    if (delay > MAX_ANTICIPATION_TIME)
                    {
                        anticipationTimer.StartAutoTimer(delay - MAX_ANTICIPATION_TIME,
                            () =>
                            {
                                anim.SetBool(ACTIVE_ANIM_PARAM, false);
                                anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
                            },
                            true, GameUpdate.ETimerType.Time);
                    }
                    else
                    {
                        anticipationTimer.SafeCancel();
                        anim.SetBool(ACTIVE_ANIM_PARAM, false);
                        anim.SetBool(ANTICIPATION_ANIM_PARAM, true);
                    }
                }
                else
                {
                    anticipationTimer.SafeCancel();
                }

                // The callback goes through SetActive_Internal, which comes back here after the
                // next animation, so the two phases alternate until the mode or state is changed
                // from outside.
                timer.StartAutoTimer(delay, () => SetActive_Internal(next), true, GameUpdate.ETimerType.FixedTime);
                break;
            }
        }
    }
}
