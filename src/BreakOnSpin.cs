/*
 * A crystal the Blox breaks by spinning: each interaction step plays a partial-break sound and
 * sets the Interaction parameter on every breakable object's Animator, and the final Interact
 * disables the collider, plays the break sound and camera shake, and deactivates the breakable
 * objects either at once or after their Break state finishes. While an interaction runs, Blox
 * tilting is blocked, and while the Blox spin animation plays a solid collider is made a trigger.
 * DoReset and SetActive restore or hide everything, and the listeners subscribed in Start are
 * removed in OnDestroy.
 */
using UnityEngine;

public class BreakOnSpin : SpinInteractible
{
    #region Constants

    private const int ANIM_LAYER = 0;
    private const string BREAK_ANIM_STATE_NAME = "Break";
    /// <summary>
    /// Hashed once so each SetInteger call avoids a string lookup.
    /// </summary>
    private static readonly int INTERACTION_ANIM_PARAM = Animator.StringToHash("Interaction");

    #endregion Constants

    #region Public Data

    public event System.Action<BreakOnSpin> onInteract;
    public virtual EInteractionTarget interactionTargetType
    {
        get { return EInteractionTarget.Destructible_BlueCrystal; }
    }
    public UnityEngine.Collider2D cachedCollider
    {
        get;
        private set;
    }

    [SerializeField]
    private bool waitForBreakAnim = true;

    [SerializeField]
    private GameObject[] breakableObjects;

    [SerializeField]
    private ParticleSystem[] interactionParticles;

    /// <summary>
    /// Played when the crystal finally breaks and stopped by DoReset.
    /// </summary>
    public CameraShakeParams shake = new CameraShakeParams
    {
        doShake = true,
        delay = 0f,
        decreaseMultiplier = 1f,
        duration = 0.5f,
        intensity = 1f,
        numShakes = 4
    };

    public PlayAudioParams[] partialBreakSfx = new PlayAudioParams[0];
    public PlayAudioParams breakSfx = new PlayAudioParams();

    #endregion Public Data

    #region Private Data

    /// <summary>
    /// Parallel to breakableObjects: index i holds that object's Animator, or null when the object
    /// is null or has none.
    /// </summary>
    private Animator[] breakableAnimators;

    /// <summary>
    /// The collider's original isTrigger; true when there is no collider, so the spin handlers
    /// never touch a missing one.
    /// </summary>
    private bool wasTrigger;

    #endregion Private Data

    #region Unity Methods

    protected override void Start()
    {
        // base does some stuff, like getting the blox and registering us in the interaction dictionary
        base.Start();

        // error checking
        if (breakableObjects == null)
            breakableObjects = new GameObject[0];
        if (interactionParticles == null)
            interactionParticles = new UnityEngine.ParticleSystem[0];

        // get sub animators
        breakableAnimators = new Animator[breakableObjects.Length];
        for (int i = 0; i < breakableObjects.Length; i++)
        {
            breakableAnimators[i] = breakableObjects[i] != null ? breakableObjects[i].GetComponent<Animator>() : null;
        }

        cachedCollider = this.GetComponent<UnityEngine.Collider2D>();
        if (cachedCollider != null)
            wasTrigger = cachedCollider.isTrigger;
        else
            wasTrigger = true;

        Blox.onSpinAnimStarted += OnStartSpin;
        Blox.onSpinAnimFinished += OnFinishSpin;
    }

    protected override void OnDestroy()
    {
        // gameUpdate may already be gone during teardown, so removal is guarded.
        if (Singletons.gameUpdate != null)
        {
            // in case we where destroyed while still waiting, don't want to leak listeners
            Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;
        }

        Blox.onSpinAnimStarted -= OnStartSpin;
        Blox.onSpinAnimFinished -= OnFinishSpin;

        // stop sounds when we're destroyed
        if (breakSfx != null)
            breakSfx.Stop();
        if (partialBreakSfx != null)
        {
            for (int i = 0; i < partialBreakSfx.Length; ++i)
            {
                if (partialBreakSfx[i] != null)
                    partialBreakSfx[i].Stop();
            }
        }

        base.OnDestroy();
    }

    #endregion Unity Methods

    #region Interaction Methods

    override public void DoReset()
    {
        // After the base reset, the pending break wait is removed before objects are re-enabled so
        // it cannot hide them again on a later update.
        base.DoReset();

        // stop processing this stuff because we may have quit before the wait was up
        Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;

        EnableBreakableObjects();

        // stop any particles?
        for (int i = 0; i < interactionParticles.Length; ++i)
        {
            if (interactionParticles[i] != null && interactionParticles[i].isPlaying)
            {
                interactionParticles[i].Clear();
                interactionParticles[i].Stop();
            }
        }

        // stop sound effects?
        shake.Stop();
        breakSfx.Stop(false); // do not wait until sound is played
        for (int i = 0; i < partialBreakSfx.Length; ++i)
        {
            partialBreakSfx[i].Stop(false);
        }
    }

    override protected void OnStartInteraction()
    {
        // Adds one tilt blocker on BloxAsset; OnStopInteraction removes it, so the two must stay
        // paired or tilting stays blocked.
        Singletons.noxBlox.bloxAsset.canTilt = false;

        for (int i = 0; i < interactionParticles.Length; ++i)
        {
            if (interactionParticles[i] != null)
                interactionParticles[i].Play();
        }
    }

    override protected void OnStopInteraction()
    {
        Singletons.noxBlox.bloxAsset.canTilt = true;

        // stop any particles?
        for (int i = 0; i < interactionParticles.Length; ++i)
        {
            if (interactionParticles[i] != null)
            {
                interactionParticles[i].Clear();
                interactionParticles[i].Stop();
            }
        }
    }

    override protected void OnInteractionStep()
    {
        // play the interaction audio
        if (partialBreakSfx != null && partialBreakSfx.Length > 0)
        {
            // Step n plays sound n-1 when there are at least n sounds, otherwise the first.
            // Example: with 3 sounds, step 2 plays index 1 and step 4 plays index 0.
            PlayAudioParams audio = partialBreakSfx.Length >= currentInteractionStep ? 
                                                                    partialBreakSfx[currentInteractionStep - 1] : 
                                                                    partialBreakSfx[0];
            audio.PlayFromStart();
        }

        // this changes out the visuals without worrying about animator transitions
        for (int i = 0; i < breakableAnimators.Length; i++)
        {
            if (breakableAnimators[i] != null)
                breakableAnimators[i].SetInteger(INTERACTION_ANIM_PARAM, currentInteractionStep);
        }

        // Reported as an Attack for each partial step; the final break in Interact reports
        // Destroy.
        Blox.NotifyOfInteraction(this, interactionTargetType, EInteractionMode.Attack);
    }

    /// <summary>
    /// A disabled collider means the crystal already broke or was deactivated, so a second call
    /// plays nothing and notifies no one.
    /// </summary>
    override protected void Interact()
    {
        // not meant to interact, return here!
        if (cachedCollider != null && !cachedCollider.enabled)
            return;
        
        // trigger the break sound and shake
        breakSfx.PlayFromStart();
        shake.Start();

        // disable the collider since we no longer want to interact
        if (cachedCollider != null)
            cachedCollider.enabled = false;

        // finalize the animation to a broken state
        for (int i = 0; i < breakableAnimators.Length; i++)
        {
            // Setting the parameter to interactionSteps moves every animator to its final broken
            // value.
            if (breakableAnimators[i] != null)
                breakableAnimators[i].SetInteger(INTERACTION_ANIM_PARAM, interactionSteps);
        }

        // wait for the break to finish and then disable? otherwise just disable!
        if(waitForBreakAnim)
            Singletons.gameUpdate.onUpdate += DisableAfterAnimationFinish;
        else
            DisableBreakableObjects();

        // onInteract fires after the Destroy notification, whether or not the objects are hidden
        // yet.
        Blox.NotifyOfInteraction(this, interactionTargetType, EInteractionMode.Destroy);
        onInteract.SafeInvoke(this);
    }

    /// <summary>
    /// Only a collider that was solid at Start is switched, becoming a trigger for the spin and
    /// solid again in OnFinishSpin; original triggers are left alone.
    /// </summary>
    private void OnStartSpin(bool isClockwise)
    {
        if (!wasTrigger)
        {
            cachedCollider.isTrigger = true;
        }
    }

    private void OnFinishSpin(bool wasClockwise)
    {
        if (!wasTrigger)
        {
            cachedCollider.isTrigger = false;
        }
    }

    #endregion Interaction Methods

    public void Activate()
    {
        SetActive(true);
    }

    public void Deactivate()
    {
        SetActive(false);
    }

    /// <summary>
    /// Disabling also turns the collider off, which makes a later Interact return early until
    /// EnableBreakableObjects re-enables it.
    /// </summary>
    public void SetActive(bool enable)
    {
        if (enable)
        {
            EnableBreakableObjects();
        }
        else
        {
            if (cachedCollider != null)
            {
                cachedCollider.enabled = false;
            }
            DisableBreakableObjects();
        }
    }

    // called from animation event
    public void OnDisableCollider(AnimationEvent animEvent)
    {
        if (cachedCollider != null)
            cachedCollider.enabled = false;
    }

    // checks for animation finished and stops progressive break
    private void DisableAfterAnimationFinish(float deltaTime)
    {
        bool animsFinished = true;
        // Null, inactive or uninitialized animators are skipped, so if all are skipped the objects
        // are disabled on the first update.
        for (int i = 0; i < breakableAnimators.Length; i++)
        {
            // may not have broken obj for whatever reason, we don't need to check animation
            if (breakableAnimators[i] == null || !breakableAnimators[i].isActiveAndEnabled || !breakableAnimators[i].isInitialized)
                continue;

            // An animator counts as finished only when its layer 0 state is LayerName.Break and
            // normalizedTime is not approximately at or below 1; at 0.8, or in any other state,
            // the wait continues next frame.
            string fullName = breakableAnimators[i].GetLayerName(ANIM_LAYER) + "." + BREAK_ANIM_STATE_NAME;
            AnimatorStateInfo stateInfo = breakableAnimators[i].GetCurrentAnimatorStateInfo(ANIM_LAYER);
            if (!stateInfo.IsName(fullName) || LightfallUtilities.IsApproxOrLess(stateInfo.normalizedTime, 1f))
            {
                // if any of the animations aren't finished state, then we didn't make it here yet
                animsFinished = false;
                break;
            }
        }

        // Unregistering before disabling ensures this runs once per break.
        if (animsFinished)
        {
            // unregister callback immediately
            Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;

            DisableBreakableObjects();
        }
    }

    private void DisableBreakableObjects()
    {
        // Null entries are skipped; the GameObjects are deactivated, not destroyed, so
        // EnableBreakableObjects can bring them back.
        for (int i = 0; i < breakableObjects.Length; i++)
        {
            if (breakableObjects[i] != null)
                breakableObjects[i].SetActive(false);
        }
    }

    /// <summary>
    /// Reactivates this GameObject and component first, then the collider and objects, and resets
    /// Interaction to 0 so animators start from the unbroken state.
    /// </summary>
    private void EnableBreakableObjects()
    {
        // you have to do all of these checks unity ...

        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

        if (!this.isActiveAndEnabled)
            this.enabled = true;

        if (cachedCollider != null)
            cachedCollider.enabled = true;

        for (int i = 0; i < breakableObjects.Length; i++)
        {
            if (breakableObjects[i] == null)
                continue;

            if (!breakableObjects[i].activeSelf)
                breakableObjects[i].SetActive(true);
        }

        for (int i = 0; i < breakableAnimators.Length; i++)
        {
            if (breakableAnimators[i] != null)
                breakableAnimators[i].SetInteger(INTERACTION_ANIM_PARAM, 0);
        }
    }
}
