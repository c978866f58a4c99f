/*
 * A statue the player can trigger as one answer in the riddle run by FirasEnigma. Statues start
 * inactive and are enabled by onEnigmaStep. Triggering one marks it pressed and awaiting a result,
 * and a 0.01-second timer then raises onActivated. The riddle's reply decides the outcome: the
 * next step event sets the pressed statue's active state, while the failure event plays its fail
 * animation and frees every statue for reuse. Completion deactivates the statues and unsubscribes
 * them, and the hover animation and looping sound follow whether the statue can be triggered.
 */
using UnityEngine;

public class FirasEnigmaStatue : InputTrigger
{
    private const int STATUE_ANIM_LAYER = 0;
    private const string START_ANIM_PARAM = "WasStarted";
    private const string HOVERED_ANIM_PARAM = "IsHovered";
    private const string ACTIVE_ANIM_PARAM = "IsActive";
    private const string FAIL_ANIM_TRIGGER = "Fail";
    private const string FINISHED_ANIM_PARAM = "IsFinished";
    private const float ONE_FRAME_DELAY = 0.01f;

    public static event System.Action<FirasEnigmaStatue> onActivated;

    public Animator statueAnim;

    /// <summary>
    /// Set when this statue is triggered in the current attempt; failure, or a death reset while
    /// the riddle is unfinished, clears it.
    /// </summary>
    private bool wasDone;
    /// <summary>
    /// True between this statue's trigger and the riddle's next step or failure event.
    /// </summary>
    private bool isAwaitingResult;
    private DarkTonic.MasterAudio.PlaySoundResult hoverSfxLoop;

    /// <summary>
    /// Clears the hovered bool 0.01 seconds after Deactivate; Activate cancels it, so a quick
    /// Deactivate then Activate keeps the hover state.
    /// </summary>
    private TimerWrapper deactivateTimer;
    private TimerWrapper broadcastDelay;

    protected override void Awake()
    {
        base.Awake();

        if (statueAnim == null)
            statueAnim = this.GetComponentInHierarchy<Animator>();

        deactivateTimer = new TimerWrapper();
        broadcastDelay = new TimerWrapper();
    }

    protected override void Start()
    {
        base.Start();

        this.Deactivate();

        FirasEnigma.onEnigmaStep += OnEnigmaActivated;
        FirasEnigma.onEnigmaFailed += OnEnigmaFailed;
        FirasEnigma.onEnigmaCompleted += OnEnigmaCompleted;
    }

    protected override void OnDestroy()
    {
        hoverSfxLoop.SafeStop();

        deactivateTimer.SafeCancel();
        broadcastDelay.SafeCancel();

        FirasEnigma.onEnigmaStep -= OnEnigmaActivated;
        FirasEnigma.onEnigmaFailed -= OnEnigmaFailed;
        FirasEnigma.onEnigmaCompleted -= OnEnigmaCompleted;

        base.OnDestroy();
    }

    protected override void ResetOnDeath()
    {
        base.ResetOnDeath();

        hoverSfxLoop.SafeStop();

        deactivateTimer.SafeCancel();
        broadcastDelay.SafeCancel();

        if (!FirasEnigma.wasDone)
        {
            wasDone = false;
            isAwaitingResult = false;

            this.Deactivate();

            if (statueAnim != null)
            {
                statueAnim.SetBool(START_ANIM_PARAM, false);
                statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
                statueAnim.SetBool(ACTIVE_ANIM_PARAM, false);
                statueAnim.SetBool(FAIL_ANIM_TRIGGER, false);
                statueAnim.SetBool(FINISHED_ANIM_PARAM, false);
            }
        }
        else
        {
            this.Deactivate();
        }
    }

    private void OnEnigmaActivated()
    {
        if (isAwaitingResult)
        {
            hoverSfxLoop.SafeStop();
        }

        // Pressed statues stay inactive for the rest of the attempt; only untouched statues that
        // are not already triggerable are enabled.
        if (!wasDone && !canTrigger)
        {
            this.Activate();
        }

        if (isAwaitingResult)
        {
            isAwaitingResult = false;
            
            if (statueAnim != null)
            {
                statueAnim.SetBool(ACTIVE_ANIM_PARAM, true);
            }
        }
    }

    private void OnEnigmaFailed()
    {
        // Runs before the riddle starts its new first step, so clearing wasDone here lets the
        // following onEnigmaStep enable this statue again.
        wasDone = false;

        if (statueAnim != null)
        {
            statueAnim.SetBool(ACTIVE_ANIM_PARAM, false);
        }

        if (isAwaitingResult)
        {
            isAwaitingResult = false;

            if (statueAnim != null)
            {
                statueAnim.SetTrigger(FAIL_ANIM_TRIGGER);
            }
        }
    }

    private void OnEnigmaCompleted()
    {
        // Removes its own handlers so no later riddle event can enable the statue again.
        FirasEnigma.onEnigmaStep -= OnEnigmaActivated;
        FirasEnigma.onEnigmaFailed -= OnEnigmaFailed;
        FirasEnigma.onEnigmaCompleted -= OnEnigmaCompleted;

        this.Deactivate();

        if (statueAnim != null)
        {
            statueAnim.SetBool(FINISHED_ANIM_PARAM, true);
        }
    }

    public override void Activate()
    {
        deactivateTimer.SafeCancel();

        // Checked before base.Activate changes canTrigger, so a player already standing on the
        // statue hears the hover sound when it becomes triggerable.
        if (!canTrigger && isHovering)
            this.PlayHoverSFX();

        base.Activate();

        if (statueAnim != null)
        {
            statueAnim.SetBool(START_ANIM_PARAM, true);
            statueAnim.SetBool(HOVERED_ANIM_PARAM, isHovering);
        }
    }

    public override void Deactivate()
    {
        base.Deactivate();

        hoverSfxLoop.SafeStop();

        if (statueAnim != null)
        {
            deactivateTimer.StartAutoTimer(ONE_FRAME_DELAY, () =>
            {
                statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
            }, /*autoRelease:*/ true, GameUpdate.ETimerType.Time);
        }
    }

    protected override void Hover()
    {
        // Only the first hover while triggerable starts the sound.
        if (canTrigger && !isHovering)
            this.PlayHoverSFX();

        base.Hover();
        
        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, canTrigger);
        }
    }

    protected override void StopHovering()
    {
        base.StopHovering();

        hoverSfxLoop.SafeStop();

        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
        }
    }

    protected override bool CanProcessTriggerEnter(Collider2D col)
    {
        // Accepts an entry only while the riddle is unfinished and the statue is either untouched
        // or still awaiting its result.
        return !FirasEnigma.wasDone && (!wasDone || isAwaitingResult) && col.CompareTag("Player");
    }

    protected override bool CanProcessTriggerExit(Collider2D col)
    {
        return col.CompareTag("Player");
    }

    protected override void OnInputTrigger()
    {
        if (!wasDone)
        {
            wasDone = true;
            isAwaitingResult = true;

            // Sent from a timer rather than directly, so onActivated and the riddle's reaction run
            // outside this input callback.
            broadcastDelay.StartAutoTimer(ONE_FRAME_DELAY, BroadcastActivationEvent,
            /*autoRelease:*/ true, GameUpdate.ETimerType.Time);
        }
    }

    private void PlayHoverSFX()
    {
        // The loop starts only when it is not already playing, while the one-shot trigger sound
        // plays on every call.
        if (!hoverSfxLoop.IsPlaysingSafe())
        {
            hoverSfxLoop = Singletons.audio.PlaySound("FirasEnigmaA3L04_Cog_Loop");
        }

        Singletons.audio.PlaySound("FirasEnigmaA3L04_Platform_Trigger");
    }

    private void BroadcastActivationEvent()
    {
        onActivated.SafeInvoke(this);
    }
}
