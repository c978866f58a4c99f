/*
 * Activates one main AbstractActivable target and any additional targets when a trigger source
 * fires. The sources are a tagged collider entering this object's trigger or a proxy's trigger, an
 * animation component starting or finishing, a BreakOnSpin interaction, the end of the current
 * voice-over sequence, a checkpoint activation, the player's death, or Start. Every source funnels
 * into Activate, which sets wasActivated, can block player control and starts delayTimer. When the
 * timer ends, ActivateTarget releases control and activates each target. Handlers subscribed in
 * Start are removed in OnDestroy, where pending waits are also cancelled.
 */
using System;
using UnityEngine;

public class InteractiveActivator : MonoBehaviour
{
    public bool resetOnDeath;
    public bool activateOnDeath;
    public bool activateOnAnimStart;

    [Header("Activation")] 
    public bool activateOnStartAfterDelay;
    public float delay;
    public AnimateOnActivation animOnActivation;
    public AnimateOnContact animOnContact;
    public AnimateOnRespawn animOnRespawn;
    public BreakOnSpin breakOnSpin;
    public CollisionProxy collisionTrigger;
    public SubtitleTrigger subTrigger;
    public bool isCheckpointInitialActivationOnly;
    public Checkpoint checkpoint;

    [Header("Target")]
    public bool checkToggle; //Always evaluates for interactible toggles regardless of activation
    public AbstractActivable target;
    public TargetData[] additionalTargets;

    [Header("General")]
    public bool disableControls = true;
    public bool disableOnActivation = true;
    public string[] collisionTags = new[]{"Player"};
    public bool setToggleActive = true; //What to set interactible toggle's isActive. Not used if checkToggle is false.
    
    private bool checkCollisions;
    public bool wasActivated { get; private set; }
    private bool isBlockingControls;

    private TimerWrapper delayTimer;
    private UnhandledOperation.Wrapper subOp;

    private void Awake()
    {
        // Own trigger contacts count only when no animation component and no collisionTrigger
        // proxy is assigned; with a proxy set, contacts arrive only through its onTriggerEnter2D
        // event.
        checkCollisions = animOnActivation == null && animOnContact == null && animOnRespawn == null && collisionTrigger == null;
        isBlockingControls = false;
        delayTimer = new TimerWrapper();
        subOp = new UnhandledOperation.Wrapper();
    }
    
    private void Start()
    {
        if (activateOnStartAfterDelay)
        {
        	// Runs before the subscriptions below. The delay still applies through delayTimer, and
        	// Activate returns early if the component is not active and enabled.
        	Activate();
        }

        if (animOnActivation != null)
        {
            animOnActivation.onAnimate += OnAnimate;
            animOnActivation.onAnimationDone += OnAnimationDone;
        }
        if (animOnContact != null)
        {
            animOnContact.onAnimate += OnAnimate;
            animOnContact.onAnimationDone += OnAnimationDone;
        }
        if (animOnRespawn != null)
        {
            animOnRespawn.onAnimate += OnAnimate;
            animOnRespawn.onAnimationDone += OnAnimationDone;
        }
        if (breakOnSpin != null)
        {
            breakOnSpin.onInteract += OnBreakObject;
        }
        if (collisionTrigger != null)
        {
            collisionTrigger.onTriggerEnter2D += HandleCollisionEnter;
        }
        if (subTrigger != null)
        {
            subTrigger.onBeginVO += OnBeginVO;
        }
        if (checkpoint != null)
        {
            if (isCheckpointInitialActivationOnly)
            {
                // This event is static and shared by every checkpoint, so
                // OnCheckpointInitialActivation filters it down to the assigned checkpoint.
                Checkpoint.onInitialActivation += OnCheckpointInitialActivation;
            }
            else
            {
                checkpoint.onActivationClap += OnCheckpointActivation;
            }
        }

        Singletons.noxState.onDeath += OnPlayerDeath;
    }



    private void OnDestroy()
    {
        delayTimer.SafeCancel();
        subOp.SafeCancel();

        if (isBlockingControls)
        {
            isBlockingControls = false;
            Singletons.noxController.RestoreControl(PreventNoxControlSource.Interactible);
        }

        if (animOnActivation != null)
        {
            animOnActivation.onAnimate -= OnAnimate;
            animOnActivation.onAnimationDone -= OnAnimationDone;
        }
        if (animOnContact != null)
        {
            animOnContact.onAnimate -= OnAnimate;
            animOnContact.onAnimationDone -= OnAnimationDone;
        }
        if (animOnRespawn != null)
        {
            animOnRespawn.onAnimate -= OnAnimate;
            animOnRespawn.onAnimationDone -= OnAnimationDone;
        }
        if (breakOnSpin != null)
        {
            breakOnSpin.onInteract -= OnBreakObject;
        }
        if (collisionTrigger != null)
        {
            collisionTrigger.onTriggerEnter2D -= HandleCollisionEnter;
        }
        if (subTrigger != null)
        {
            subTrigger.onBeginVO -= OnBeginVO;
        }
        // Removed without a check, since removing a handler that was never added leaves a C# event
        // unchanged.
        Checkpoint.onInitialActivation -= OnCheckpointInitialActivation;
        if (checkpoint != null)
        {
            checkpoint.onActivationClap -= OnCheckpointActivation;
        }

        // Skipped when noxState is null, avoiding a null dereference during teardown.
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= OnPlayerDeath;
        }
    }

    /// <summary>
    /// A full reset happens when resetOnDeath is set or the difficulty is Hard. Otherwise only the
    /// control lock is released and wasActivated stays true, so with disableOnActivation this
    /// activator will not fire again. activateOnDeath then calls Activate after any reset.
    /// </summary>
    private void OnPlayerDeath()
    {
        if (resetOnDeath == true)
        {
            DoReset();
        }
        else if(Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            DoReset();
        }
        else if (isBlockingControls)
        {
            isBlockingControls = false;
            Singletons.noxController.RestoreControl(PreventNoxControlSource.Interactible);
        }

        if (activateOnDeath)
        {
            Activate();
        }
    }

    /// <summary>
    /// Cancels a pending delayed activation and voice-over wait so no target fires after the reset.
    /// RestoreControl is called even when nothing was blocking, and only InteractibleToggle targets
    /// are reset.
    /// </summary>
    public void DoReset()
    {
        delayTimer.SafeCancel();
        subOp.SafeCancel();

        isBlockingControls = false;
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Interactible);
        wasActivated = false;
        ResetToggle(target);
        if (additionalTargets != null)
        {
            for (var i = 0; i < additionalTargets.Length; ++i)
            {
                ResetToggle(additionalTargets[i].target);
            }
        }
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (checkCollisions)
        {
            HandleCollisionEnter(col);
        }
    }

    private void HandleCollisionEnter(Collider2D col)
    {
        if (IsValidCollider(col))
        {
            Activate();
        }
    }

    /// <summary>
    /// A null or empty tag list accepts any collider, even null. Otherwise null is rejected and the
    /// tag must match one entry; with the default {"Player"}, only Player colliders pass.
    /// </summary>
    private bool IsValidCollider(Collider2D col)
    {
        if (collisionTags != null && collisionTags.Length > 0)
        {
            if (col == null)
            {
                return false;
            }
            for (var i = 0; i < collisionTags.Length; ++i)
            {
                if (col.CompareTag(collisionTags[i]))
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
        // activateOnAnimStart picks which of the two animation events activates: OnAnimate when
        // true, OnAnimationDone when false, never both.
        if (activateOnAnimStart)
        {
            Activate();
        }
    }

    private void OnAnimationDone()
    {
        if (!activateOnAnimStart)
        {
            Activate();
        }
    }

    private void OnBreakObject(BreakOnSpin obj)
    {
        Activate();
    }

    private void OnBeginVO()
    {
        // Cancelling the previous wait means overlapping voice-over starts lead to a single
        // Activate after the current sequence ends.
        subOp.SafeCancel();
        subOp.operation = Singletons.voiceOverPlayer.WaitForCurrentSequence(Activate);
    }

    private void OnCheckpointInitialActivation(Checkpoint cp)
    {
        if (checkpoint != null && cp == checkpoint)
        {
            OnCheckpointActivation();
        }
    }

    private void OnCheckpointActivation()
    {
        Activate();
    }

    public void Activate()
    {
        if (isActiveAndEnabled == false)
            return;
        
        // With disableOnActivation false, repeat calls pass this check and call StartAutoTimer
        // again.
        if (wasActivated == true && disableOnActivation == true)
            return;

        wasActivated = true;

        // prevent control while animation is playing
        if (enabled && disableControls && isBlockingControls == false)
        {
            // The flag keeps PreventControl from being called twice before the matching
            // RestoreControl.
            isBlockingControls = true;
            Singletons.noxController.PreventControl(PreventNoxControlSource.Interactible);
        }

        // Delay the activation if needed
        delayTimer.StartAutoTimer(delay, ActivateTarget);
    }

    private void ActivateTarget()
    {
        // restore control after delay
        if (isBlockingControls == true)
        {
            isBlockingControls = false;
            Singletons.noxController.RestoreControl(PreventNoxControlSource.Interactible);
        }

        // The main target is wrapped in a TargetData built from this component's checkToggle and
        // setToggleActive fields.
        ActivateTarget(new TargetData(checkToggle, setToggleActive, target));
        if (additionalTargets != null && additionalTargets.Length > 0)
        {
            for (var i = 0; i < additionalTargets.Length; ++i)
            {
                ActivateTarget(additionalTargets[i]);
            }
        }
    }

    private void ActivateTarget(TargetData data)
    {
        if (data != null && data.target != null)
        {
            if (data.checkToggle == true)
            {
                var toggle = data.target as InteractibleToggle;
                if (toggle != null)
                {
                    // A toggle is activated only when its state differs from the wanted one. For
                    // example, with setToggleActive true and the toggle already interacting,
                    // nothing happens. Targets that are not toggles are always activated.
                    if (toggle.isInteracting != data.setToggleActive)
                    {
                        toggle.Activate();
                    }
                }
                else
                {
                    data.target.Activate();
                }
            }
            else
            {
                data.target.Activate();
            }
        }
    }

    private void ResetToggle(AbstractActivable obj)
    {
        if (obj != null)
        {
            var toggle = obj as InteractibleToggle;
            if (toggle != null)
            {
                toggle.DoReset();
            }
        }
    }

    /// <summary>
    /// Per-target settings for additionalTargets, mirroring the component's own checkToggle and
    /// setToggleActive. [Serializable] lets Unity store these arrays on the component.
    /// </summary>
    [Serializable]
    public class TargetData
    {
        public bool checkToggle;
        public bool setToggleActive = true;
        public AbstractActivable target;

        public TargetData(bool checkToggle, bool setToggleActive, AbstractActivable target)
        {
            this.checkToggle = checkToggle;
            this.setToggleActive = setToggleActive;
            this.target = target;
        }
    }
}
