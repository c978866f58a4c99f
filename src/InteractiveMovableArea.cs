/*
 * Switches a MovableNavigationArea between movable and static through MakeMovable and MakeStatic,
 * driven by events. The sources are three optional animation components, trigger enter/exit from a
 * CollisionProxy or from this object's own trigger callbacks, and Singletons.noxState.onRespawn.
 * Each event maps to an EStateChange set in the inspector. Animation end, trigger exit and respawn
 * apply theirs after a delay through a TimerWrapper. Any immediate Movable or Static change
 * cancels all three pending timers, so a stale delayed change cannot override it. Subscriptions
 * are made in Start and removed in OnDestroy.
 */
using UnityEngine;
using DG.Tweening;
using TelmeTra.CharacterNavigation;

public class InteractiveMovableArea : MovableNavigationArea
{
    public enum EStateChange
    {
        DoNotModify,
        Movable,
        Static,
    }

    /// <summary>
    /// Applied deathStateChangeDelay after noxState.onRespawn fires.
    /// </summary>
    public EStateChange stateOnDeath = EStateChange.Static;
    public float deathStateChangeDelay = 0.1f;

    [Header("Animation")]
    public EStateChange stateOnAnimStart = EStateChange.Movable;
    public EStateChange stateOnAnimEnd = EStateChange.Static;
    public float animEndDelay = 0.1f;
    public AnimateOnActivation animOnActivation;
    public AnimateOnContact animOnContact;
    public AnimateOnRespawn animOnRespawn;

    /// <summary>
    /// When assigned, this proxy's trigger events drive the state, and this object's own trigger
    /// callbacks are ignored.
    /// </summary>
    public CollisionProxy collisionTrigger;
    [Header("Collision")]
    public EStateChange stateOnTriggerEnter = EStateChange.Movable;
    public EStateChange stateOnTriggerExit = EStateChange.Static;
    public float triggerExitDelay = 0.1f;
    /// <summary>
    /// A null or empty array accepts every collider.
    /// </summary>
    public string[] collisionTags = new string[]{"Player"};

    private bool checkCollisions = false;
    private TimerWrapper animDelay;
    private TimerWrapper triggerDelay;
    private TimerWrapper deathDelay;

    protected override void Awake()
    {
        base.Awake();
        // Own trigger callbacks are used only when no animation source and no proxy is assigned.
        // This is decided once here, so assigning one later does not change it.
        checkCollisions = (animOnActivation == null && animOnContact == null && animOnRespawn == null && collisionTrigger == null);
        // The timers are created here, before Start subscribes, because every ChangeState cancels
        // all three timers.
        animDelay = new TimerWrapper();
        triggerDelay = new TimerWrapper();
        deathDelay = new TimerWrapper();
    }

    protected virtual void Start()
    {
        if(animOnActivation != null)
        {
            animOnActivation.onAnimate += OnAnimate;
            animOnActivation.onAnimationDone += OnAnimationDone;
        }
        if(animOnContact != null)
        {
            animOnContact.onAnimate += OnAnimate;
            animOnContact.onAnimationDone += OnAnimationDone;
        }
        if(animOnRespawn != null)
        {
            animOnRespawn.onAnimate += OnAnimate;
            animOnRespawn.onAnimationDone += OnAnimationDone;
        }
        if(collisionTrigger != null)
        {
            collisionTrigger.onTriggerEnter2D += HandleCollisionEnter;
            collisionTrigger.onTriggerExit2D += HandleCollisionExit;
        }
        Singletons.noxState.onRespawn += OnPlayerDeath;
    }

    protected override void OnDestroy()
    {
        // Pending timers are cancelled first so no delayed ChangeState runs after teardown.
        animDelay.SafeCancel();
        triggerDelay.SafeCancel();
        deathDelay.SafeCancel();
        if(animOnActivation != null)
        {
            animOnActivation.onAnimate -= OnAnimate;
            animOnActivation.onAnimationDone -= OnAnimationDone;
        }
        if(animOnContact != null)
        {
            animOnContact.onAnimate -= OnAnimate;
            animOnContact.onAnimationDone -= OnAnimationDone;
        }
        if(animOnRespawn != null)
        {
            animOnRespawn.onAnimate -= OnAnimate;
            animOnRespawn.onAnimationDone -= OnAnimationDone;
        }
        if(collisionTrigger != null)
        {
            collisionTrigger.onTriggerEnter2D -= HandleCollisionEnter;
            collisionTrigger.onTriggerExit2D -= HandleCollisionExit;
        }
        if(Singletons.noxState != null)
        {
            Singletons.noxState.onRespawn -= OnPlayerDeath;
        }
        base.OnDestroy();
    }

    private void OnPlayerDeath()
    {
        deathDelay.StartAutoTimer(deathStateChangeDelay, () =>
        {
            ChangeState(stateOnDeath);

        }, true, GameUpdate.ETimerType.Time);
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if(checkCollisions)
        {
            HandleCollisionEnter(col);
        }
    }

    private void OnTriggerExit2D(Collider2D col)
    {
        if(checkCollisions)
        {
            HandleCollisionExit(col);
        }
    }

    private void HandleCollisionEnter(Collider2D col)
    {
        if(IsValidCollider(col))
        {
            ChangeState(stateOnTriggerEnter);
        }
    }

    /// <summary>
    /// The exit change waits triggerExitDelay. Re-entering sooner cancels it through ChangeState,
    /// unless stateOnTriggerEnter is DoNotModify.
    /// </summary>
    private void HandleCollisionExit(Collider2D col)
    {
        if(IsValidCollider(col))
        {
            triggerDelay.StartAutoTimer(triggerExitDelay, () =>
            {
                ChangeState(stateOnTriggerExit);

            }, true, GameUpdate.ETimerType.Time);
        }
    }

    private bool IsValidCollider(Collider2D col)
    {
        if(collisionTags != null && collisionTags.Length > 0)
        {
            // A null collider is rejected only when tags are set; with no tags, any collider, null
            // included, is accepted.
            if(col == null)
            {
                return false;
            }
            for(int i = 0; i < collisionTags.Length; ++i)
            {
                if(col.CompareTag(collisionTags[i]))
                {
                    return true;
                }
            }
            return false;
        }
        return true;
    }

    private void OnAnimate()
    {
        ChangeState(stateOnAnimStart);
    }

    private void OnAnimationDone()
    {
        animDelay.StartAutoTimer(animEndDelay, () =>
        {
            ChangeState(stateOnAnimEnd);

        }, true, GameUpdate.ETimerType.Time);
    }

    /// <summary>
    /// Both real states cancel every pending delayed change before applying, so the latest
    /// immediate change wins. DoNotModify leaves timers running.
    /// </summary>
    public void ChangeState(EStateChange newState)
    {
        switch(newState)
        {
            case EStateChange.Movable:
                animDelay.SafeCancel();
                triggerDelay.SafeCancel();
                deathDelay.SafeCancel();
                MakeMovable();
                break;
            case EStateChange.Static:
                animDelay.SafeCancel();
                triggerDelay.SafeCancel();
                deathDelay.SafeCancel();
                MakeStatic();
                break;
            case EStateChange.DoNotModify:
            default:
                break;
        }
    }
}
