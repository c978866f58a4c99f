/*
 * A statue the player can trigger to make it talk, which then raises onActivated and goes
 * inactive. Its Interaction integer counts riddle steps. It plays a fail animation when the riddle
 * fails, and on completion it goes inactive in a finished state. A death while the riddle is
 * unfinished makes it triggerable again and clears its animator parameters, including the step
 * count.
 */
using UnityEngine;

public class FirasStatue : InputTrigger
{
    private const string HOVERED_ANIM_PARAM = "IsHovered";
    private const string TALK_ANIM_PARAM = "Talk";
    private const string INTERACTION_ANIM_PARAM = "Interaction";
    private const string FAIL_ANIM_TRIGGER = "Fail";
    private const string FINISHED_ANIM_PARAM = "IsFinished";

    public static event System.Action<FirasStatue> onActivated;

    public Animator statueAnim;

    protected override void Awake()
    {
        base.Awake();

        if (statueAnim == null)
            statueAnim = this.GetComponentInHierarchy<Animator>();
    }

    protected override void Start()
    {
        base.Start();

        FirasEnigma.onEnigmaStep += OnEnigmaStep;
        FirasEnigma.onEnigmaCompleted += OnEnigmaCompleted;
        FirasEnigma.onEnigmaFailed += OnEnigmaFailed;
    }

    protected override void OnDestroy()
    {
        FirasEnigma.onEnigmaStep -= OnEnigmaStep;
        FirasEnigma.onEnigmaCompleted -= OnEnigmaCompleted;
        FirasEnigma.onEnigmaFailed -= OnEnigmaFailed;

        base.OnDestroy();
    }

    protected override void ResetOnDeath()
    {
        base.ResetOnDeath();

        if (!FirasEnigma.wasDone)
        {
            // Makes the statue triggerable again after a death, even if it was already used.
            this.Activate();

            if (statueAnim != null)
            {
                statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
                statueAnim.SetBool(TALK_ANIM_PARAM, false);
                statueAnim.SetInteger(INTERACTION_ANIM_PARAM, 0);
                statueAnim.SetBool(FAIL_ANIM_TRIGGER, false);
                statueAnim.SetBool(FINISHED_ANIM_PARAM, false);
            }
        }
    }

    private void OnEnigmaStep()
    {
        if (statueAnim != null)
        {
            // Adds one per riddle step; a failure does not reset it, and only ResetOnDeath sets it
            // back to 0.
            statueAnim.SetInteger(INTERACTION_ANIM_PARAM, statueAnim.GetInteger(INTERACTION_ANIM_PARAM) + 1);
        }
    }

    private void OnEnigmaCompleted()
    {
        // Removes its own handlers so later riddle events no longer touch the animator.
        FirasEnigma.onEnigmaStep -= OnEnigmaStep;
        FirasEnigma.onEnigmaCompleted -= OnEnigmaCompleted;
        FirasEnigma.onEnigmaFailed -= OnEnigmaFailed;

        this.Deactivate();

        if (statueAnim != null)
        {
            statueAnim.SetBool(FINISHED_ANIM_PARAM, true);
        }
    }

    private void OnEnigmaFailed()
    {
        if (statueAnim != null)
        {
            statueAnim.SetTrigger(FAIL_ANIM_TRIGGER);
        }
    }

    public override void Activate()
    {
        base.Activate();

        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, isHovering);
        }
    }

    public override void Deactivate()
    {
        base.Deactivate();

        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
        }
    }

    protected override void Hover()
    {
        base.Hover();

        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, true);
        }
    }

    protected override void StopHovering()
    {
        base.StopHovering();

        if (statueAnim != null)
        {
            statueAnim.SetBool(HOVERED_ANIM_PARAM, false);
        }
    }

    protected override bool CanProcessTriggerEnter(Collider2D col)
    {
        // Refuses an entry only once the riddle is finished.
        return !FirasEnigma.wasDone && col.CompareTag("Player");
    }

    protected override bool CanProcessTriggerExit(Collider2D col)
    {
        return col.CompareTag("Player");
    }

    protected override void OnInputTrigger()
    {
        if (!FirasEnigma.wasDone)
        {
            if (statueAnim != null)
            {
                statueAnim.SetTrigger(TALK_ANIM_PARAM);
            }

            // Deactivated after one use; ResetOnDeath enables it again while the riddle is
            // unfinished.
            this.Deactivate();
            
            onActivated.SafeInvoke(this);
        }
    }
}
