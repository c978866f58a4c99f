/*
 * Drives the player character's Animator from the character controller's physics state. Each
 * FixedUpdate, unless dead, it sets the running, sprint, wall-grab, jump, braking and facing
 * parameters in that order, with the input axis handler feeding Brake. Start caches parameter
 * hashes and the controller's speed caps and subscribes to death, respawn, recharge and input
 * events, which OnDestroy removes. On death it records every sprite renderer's enabled state,
 * disables them and plays the death effect; respawn restores the recorded states.
 */
using System;
using System.Collections.Generic;
using TelmeTra;
using UnityEngine;

public class NoxAnimations : MonoBehaviour
{
    public event Action onShown;
    public event Action onHidden;


    private const float WALL_JUMP_DISTANCE = 2;
    /// <summary>
    /// Minimum horizontal speed at which reversing input shows the brake animation.
    /// </summary>
    private const float MIN_VELOCITY_TO_START_BREAK = 10;
    /// <summary>
    /// Seconds the braking flag stays on once started.
    /// </summary>
    private const float BREAK_SHOW_DURATION = .3f;
    /// <summary>
    /// Floor for the animation speed multiplier, so slow movement still animates.
    /// </summary>
    private const float MIN_ANIM_SPEED_MODIFIER = .1f;
    /// <summary>
    /// Seconds after the last wall contact during which the character keeps facing that wall.
    /// </summary>
    private const float FACE_TOWARD_TOUCHED_WALL_DURATION = 0.1f;

    public NoxCharacterController noxController;
    public Animator anim;
    public Animator deathAnim;
    /// <summary>
    /// Below this speed the animation multiplier uses walk scaling; at or above it, max-speed
    /// scaling.
    /// </summary>
    public float moveSpeedToGoToRunAnim = 5;
    /// <summary>
    /// Speed at which the walk animation plays at 1x.
    /// </summary>
    public float walkAnimMoveSpeed = 2;

    private bool wantToGrabWwall;
    private Vector2 jumpWallDirection;

    /// <summary>
    /// Written by WallTouch and read by Orientation.
    /// </summary>
    private bool wasTouchedWallLeftSide;
    private bool faceTowardWall;
    /// <summary>
    /// Time.time of the last wall contact.
    /// </summary>
    private float lastWallTouch;

    /// <summary>
    /// Each sprite renderer under the animator's transform, mapped to its enabled state when last
    /// collected; respawn restores these values.
    /// </summary>
    private Dictionary<SpriteRenderer, bool> renderersEnabledState;

    private bool isDead;
    /// <summary>
    /// Gates the sprint trigger so it fires once per sprint; it reopens when sprinting stops.
    /// </summary>
    private bool canPlaySprintFx;
    /// <summary>
    /// Captured once in Start, so later changes to the controller's caps don't alter the
    /// multiplier.
    /// </summary>
    private float initialMaxSpeed, initialMaxSprintSpeed;
    private int hashRunSpeed, hashIsRunning, hashIsBreaking, hashIsJumpingUp, hashIsJumpingDown, hashIsGrabbingWall, hashMoveSpeedModifier, hashPrepSprint;
    /// <summary>
    /// The latest and previous MoveX readings; Brake compares their signs.
    /// </summary>
    private float curXInput, prevXInput;
    private float breakStartTime;


    private void Awake()
    {
        // Places the last touch in the past, so the 0.1 s facing window starts closed.
        lastWallTouch = -1;
    }
    private void Start()
    {
        isDead = false;
        canPlaySprintFx = true;
        wasTouchedWallLeftSide = false;
        faceTowardWall = false;
        initialMaxSpeed = Singletons.noxController.maxMovementSpeed;
        initialMaxSprintSpeed = Singletons.noxController.sprintMaxSpeed;
        // Hashing names once spares the accessors string lookups each tick.
        hashRunSpeed = Animator.StringToHash("runSpeed");
        hashIsRunning = Animator.StringToHash("isRunning");
        hashIsBreaking = Animator.StringToHash("isBreaking");
        hashIsJumpingUp = Animator.StringToHash("isJumpingUp");
        hashIsJumpingDown = Animator.StringToHash("isJumpingDown");
        hashIsGrabbingWall = Animator.StringToHash("isGrabbingWall");
        hashMoveSpeedModifier = Animator.StringToHash("MoveSpeedModifier");
        hashPrepSprint = Animator.StringToHash("WantsToSprint");

        CollectRendererInfo();
        deathAnim.gameObject.SetActive(false);

        Singletons.noxState.onDeath += OnDeath;
        Singletons.noxState.onRespawn += OnRespawn;
        Singletons.noxBlox.blox.onRecharge += OnBloxRecharge;

        // Supplies the MoveX readings that Brake uses.
        InputController.RegisterToAxisEvent(OnInputAxis, -1, 0);
    }
    private void OnDestroy()
    {
        // The null checks let teardown proceed when these singletons are already gone.
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= OnDeath;
            Singletons.noxState.onRespawn -= OnRespawn;
        }
        if (Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
        {
            Singletons.noxBlox.blox.onRecharge -= OnBloxRecharge;
        }

        InputController.UnregisterFromAxisEvent(OnInputAxis);
    }
    private void CollectRendererInfo()
    {
        renderersEnabledState = new Dictionary<SpriteRenderer, bool>();
        CollectRendererInfo(anim.transform);
    }
    /// <summary>
    /// Depth-first walk that adds each SpriteRenderer on this node or its descendants; each
    /// collection starts a fresh dictionary, so Add sees no duplicates.
    /// </summary>
    private void CollectRendererInfo(Transform from)
    {
        SpriteRenderer rend = from.GetComponent<SpriteRenderer>();
        if (rend != null)
        {
            renderersEnabledState.Add(rend, rend.enabled);
        }

        foreach (Transform child in from)
        {
            CollectRendererInfo(child);
        }
    }

    /// <summary>
    /// Yaw 0 faces right and 180 faces left, as Orientation uses them.
    /// </summary>
    private float rotationY { set { anim.transform.rotation = Quaternion.Euler(0, value, 0); } }

    /// <summary>
    /// These properties read and write animator parameters directly, so the animator holds this
    /// state.
    /// </summary>
    public bool isRunning { get { return anim.GetBool(hashIsRunning); } private set { anim.SetBool(hashIsRunning, value); } }
    public bool isJumpingUp { get { return anim.GetBool(hashIsJumpingUp); } private set { anim.SetBool(hashIsJumpingUp, value); } }
    public bool isJumpingDown { get { return anim.GetBool(hashIsJumpingDown); } private set { anim.SetBool(hashIsJumpingDown, value); } }
    public bool isGrabbingWall { get { return anim.GetBool(hashIsGrabbingWall); } private set { anim.SetBool(hashIsGrabbingWall, value); } }
    public float runSpeed
    {
        get { return anim.GetFloat(hashRunSpeed); }
        private set 
        { 
            anim.SetFloat(hashRunSpeed, value);

            float modifier;
            // With the default values, a speed of 3 gives 3/2 = 1.5, and a speed of 0.1 gives
            // 0.05, raised to the 0.1 floor. At 5 or more, speed is divided by the cached sprint
            // or normal max speed, depending on whether the controller is sprinting.
            if (value < moveSpeedToGoToRunAnim)
            {
                modifier = Mathf.Max(value / walkAnimMoveSpeed, MIN_ANIM_SPEED_MODIFIER);
            }
            else
            {
                modifier = Mathf.Max(value / (Singletons.noxController.isSprinting ? initialMaxSprintSpeed : initialMaxSpeed), MIN_ANIM_SPEED_MODIFIER);
            }
            anim.SetFloat(hashMoveSpeedModifier, modifier);
        } 
    }
    public bool isBraking { get { return anim.GetBool(hashIsBreaking); } private set { anim.SetBool(hashIsBreaking, value); } }
    public void PlayAnim(string animationName)
    {
        anim.Play(animationName);
    }
    public void Hide()
    {
        RendererUtil.SetAllRenderersVisibility(transform, false);

        if (onHidden != null) { onHidden(); }
    }
    public void Show()
    {
        RendererUtil.SetAllRenderersVisibility(transform, true);

        if (onShown != null) { onShown(); }
    }

    public void PlayDeathFX()
    {
        deathAnim.gameObject.SetActive(true);
        deathAnim.Play("ndActivate");
    }

    private void Run()
    {
        // Uses the full velocity magnitude, so vertical motion also raises runSpeed, while
        // isRunning needs horizontal speed of at least 0.1 and being grounded.
        runSpeed = noxController.velocity.magnitude;

        if (Mathf.Abs(noxController.velocity.x) < 0.1f)
        {
            isRunning = false;
        }
        else
        {
            if (Singletons.noxController.isAirborne == false)
            {
                isRunning = true;
            }
            else
            {
                isRunning = false;
            }
        }
    }
    private void Sprint()
    {
        // Plays the sprint trigger on animator layer 1; WantsToSprint is set only if the
        // controller currently accepts control.
        if (canPlaySprintFx && noxController.isSprinting)
        {
            canPlaySprintFx = false;
            anim.Play("nbTrigger_Sprint", 1);
            anim.SetBool(hashPrepSprint, noxController.CanControl());

            Singletons.noxParticles.StartSprinting();
        }

        // Runs on every non-sprinting tick, reopening the gate and stopping the sprint particles.
        if (noxController.isSprinting == false)
        {
            canPlaySprintFx = true;

            anim.SetBool(hashPrepSprint, false);

            Singletons.noxParticles.StopSprinting();
        }
    }
    private void Jump()
    {
        // Grabbing a wall counts as not jumping, which is why WallTouch runs before Jump. In the
        // air, zero vertical velocity counts as falling.
        if (noxController.IsTouchingGround() || isGrabbingWall)
        {
            isJumpingUp = false;
            isJumpingDown = false;
        }
        else // If in the air
        {
            if (noxController.velocity.y > 0)
            {
                isJumpingUp = true;
                isJumpingDown = false;
            }
            else
            {
                isJumpingDown = true;
                isJumpingUp = false;
            }
        }
    }
    private void WallTouch()
    {
        bool isLeftSide;
        // Each contact refreshes the facing window and records the side.
        if (noxController.IsTouchingWall(out isLeftSide))
        {
            faceTowardWall = true;
            lastWallTouch = Time.time;
            wasTouchedWallLeftSide = isLeftSide;

            // Only sets grabbing here; while contact lasts, a set flag stays on until the wall is
            // no longer touched.
            if (isGrabbingWall == false)
            {
                isGrabbingWall = noxController.isGrabbingWall;
            }
        }
        else
        {
            isGrabbingWall = false;
        }
    }
    private void OnInputAxis(AxisInputEvent e)
    {
        AxisInputData data = e.GetInput(EInputMapCategory.Default, "MoveX");
        // Events without a MoveX reading leave the stored pair unchanged.
        if (data == null) return;

        prevXInput = curXInput;
        curXInput = data.value;
    }
    private void Brake()
    {
        // Braking shows only on the ground, and leaving the ground cancels it at once.
        if (noxController.IsTouchingGround() == false)
        {
            isBraking = false;
            return;
        }

        float horVelocity = Mathf.Abs(noxController.velocity.x);
        // For example, a brake started at 10.0 s clears on the first tick after 10.3 s.
        if (isBraking && Time.time - breakStartTime > BREAK_SHOW_DURATION)
        {
            isBraking = false;
            return;
        }

        if (horVelocity < MIN_VELOCITY_TO_START_BREAK) { return; }


        float curInput = Mathf.Abs(curXInput);
        if (curInput < 0.2f) { return; }


        // A sign flip between the last two readings at speed starts a brake, e.g. prev 0.8 and cur
        // -0.5 at speed 12. Unity's Mathf.Sign returns 1 for 0, so going from no input to a
        // leftward reading also counts.
        float curInputSign = Mathf.Sign(curXInput);
        float prevInputSign = Mathf.Sign(prevXInput);
        if (curInputSign != prevInputSign)
        {
            isBraking = true;
            breakStartTime = Time.time;
        }
    }
    private void Orientation()
    {
        // Keeps facing the touched wall during a wall jump or within 0.1 s, with 0.001 tolerance,
        // of the last contact.
        if (faceTowardWall && ((noxController.isJumping && noxController.isWallJump) || LightfallUtilities.IsApproxOrLess(Time.time - lastWallTouch, FACE_TOWARD_TOUCHED_WALL_DURATION, 0.001f)))
        {
            float curInput = Singletons.inputController.GetRawInputQuick().GetAxisRaw("MoveX");
            // Negated under inverted movement so the sign compares with velocity as below.
            if (noxController.isMovementInverted) { curInput = -curInput; }

            if (wasTouchedWallLeftSide) // Face left, toward the wall
            {
                rotationY = 180;

                // Stop forcing the rotation toward the wall if we are now trying to move away from it
                if (curInput > 0.2f) // Trying to move right
                {
                    if (noxController.velocity.x > 0.1f) // Character kept moving right
                    {
                        faceTowardWall = false;
                    }
                }
            }
            else // Face right, toward the wall
            {
                rotationY = 0;

                // Stop forcing the rotation toward the wall if we are now trying to move away from it
                if (curInput < -0.2f) // Trying to move left
                {
                    if (noxController.velocity.x < -0.1f) // Character kept moving left
                    {
                        faceTowardWall = false;
                    }
                }
            }
        }
        else
        {
            // Between -0.1 and 0.1 the facing stays as it was; inverted movement swaps the yaw
            // each direction uses.
            if (noxController.velocity.x < -0.1f)
            {
                rotationY = noxController.isMovementInverted ? 0 : 180;
            }
            else if (noxController.velocity.x > 0.1f)
            {
                rotationY = noxController.isMovementInverted ? 180 : 0;
            }
        }
    }

    private void OnDeath()
    {
        isDead = true;
        // Recollecting just before disabling captures the states in effect at death, so respawn
        // restores those rather than the ones from Start.
        CollectRendererInfo();
        DisableAllRenderers(anim.transform);
        PlayDeathFX();
        isRunning = false;
    }
    private void OnRespawn()
    {
        isDead = false;
        SetAllRenderersToDefault();
    }
    private void OnBloxRecharge()
    {
        // Uses animator layer 1, the same layer as the sprint trigger.
        anim.Play("nbTrigger_Reload", 1);
    }

    private void SetAllRenderersToDefault()
    {
        foreach (var pair in renderersEnabledState)
        {
            pair.Key.enabled = pair.Value;
        }
    }
    private void DisableAllRenderers(Transform from)
    {
        SpriteRenderer rend = from.GetComponent<SpriteRenderer>();
        if (rend != null)
        {
            rend.enabled = false;
        }

        foreach (Transform child in from)
        {
            DisableAllRenderers(child);
        }
    }

    private void FixedUpdate()
    {
        // While dead no parameters update; OnDeath has already cleared isRunning.
        if (isDead) { return; }


        Run();
        Sprint();
        // WallTouch must precede Jump and Orientation, which read the grab flag and the wall
        // facing state it sets.
        WallTouch();
        Jump();
        Brake();
        Orientation();
    }
}
