/*
 * Turns player input and navigation events into movement for a character driven by a
 * navigation-based controller. Axis, jump and sprint handlers call MoveNox and Jump, while the
 * overridden speed, acceleration, gravity and friction getters pick their values from the sprint,
 * airborne, wall-grab and slope-slide flags. Navigator callbacks for ground, wall, hit and release
 * keep those flags current and start or cancel the timers that drive jump bursts, wall sticking
 * and the jump input buffers. Wall grabs go through an async operation, then a stick timer, then a
 * falling phase that advances curve time on each update. Spawn enables movement processing and Die
 * disables it again.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;

/// <summary>
/// Adds IMovingCharacter on top of the navigation controller so other systems can read the
/// transform, position and velocity through one interface.
/// </summary>
public class NoxCharacterController : CharacterNavigationController, IMovingCharacter
{
    public static readonly System.Type SURFACE_TYPE_ENUM_TYPE = typeof(ESurfaceType);

    /// <summary>
    /// Used for every input registration in Start and as the priority passed when axis inputs are
    /// consumed.
    /// </summary>
    public const int INPUT_PRIORITY = -1;
    public const int INPUT_PLAYER_ID = 0;
    /// <summary>
    /// Horizontal axis values between -0.2 and 0.2 count as no input: 0.15 moves with None, 0.25
    /// moves Right and -0.3 moves Left.
    /// </summary>
    public const float INPUT_DEAD_ZONE = 0.2f;

    public const float STATIC_VELOCITY_TOLERANCE = 0.1f;

    public const ESurfaceType DEFAULT_SURFACE_TYPE = ESurfaceType.Blox;
    /// <summary>
    /// Key looked up first in a navigation area's metadata and then in the nav point's own
    /// metadata, and read back as a single byte.
    /// </summary>
    public const string SURFACE_TYPE_META_KEY = "Surface";
    /// <summary>
    /// These one-byte tables are returned by GetBytesForSurface. They are shared static arrays, so
    /// a caller that writes into a returned array changes it for every later caller.
    /// </summary>
    private static readonly byte[] SURFACE_BLOX = new byte[1] { 0 };
    private static readonly byte[] SURFACE_CELESTIAL_PALACE = new byte[1] { (int)ESurfaceType.CelestialPalace };
    private static readonly byte[] SURFACE_GRASS = new byte[1] { (int)ESurfaceType.Grass };
    private static readonly byte[] SURFACE_METAL = new byte[1] { (int)ESurfaceType.Metal };
    private static readonly byte[] SURFACE_ROCK = new byte[1] { (int)ESurfaceType.Rock };
    private static readonly byte[] SURFACE_WATER = new byte[1] { (int)ESurfaceType.Water };
    private static readonly byte[] SURFACE_WATER_LILY = new byte[1] { (int)ESurfaceType.WaterLily };
    private static readonly byte[] SURFACE_WOOD = new byte[1] { (int)ESurfaceType.Wood };


    /// <summary>
    /// Forces carrying this tag are removed whenever ground or a wall is touched, so a pad launch
    /// stops adding force at the first contact.
    /// </summary>
    public const string JUMP_PAD_FORCE_TAG = "JumpPad";
    /// <summary>
    /// Returned as the friction during the wall stick time, together with zero gravity, so the
    /// character stays pinned where it grabbed.
    /// </summary>
    private const float LARGE_FRICTION = 100000;

    /// <summary>
    /// Raised from OnNavigationHit whenever the hit area's "IsBlox" metadata reads true, including
    /// repeated hits on the same blox.
    /// </summary>
    public event System.Action onTouchBlox;

    public NoxFootstepLightFX footstepLight { get; private set; }
    public Camera2D.Actor actor { get; private set; }
    public bool isSprinting { get; private set; }
    /// <summary>
    /// Set by Jump and cleared only by LandFromAirborne. While it is true, CanJump refuses any
    /// further jump.
    /// </summary>
    public bool isJumping { get; private set; }

    public bool isWallJump { get; private set; }
    /// <summary>
    /// Starts true in Start and Spawn, so the first ground contact goes through the landing path in
    /// LandFromAirborne.
    /// </summary>
    public bool isAirborne { get; private set; }
    public bool isGrabbingWall { get; private set; }
    /// <summary>
    /// Negates axis input before any direction test, so on the ground a push to the left moves the
    /// character right.
    /// </summary>
    public bool isMovementInverted { get; set; }
    /// <summary>
    /// Recomputed by RefreshSlopeSlidingState on every MoveNox call. While it is true,
    /// GetGravityScale reads slopeSlidingGravity.
    /// </summary>
    public bool isSlidingOnSlope { get; private set; }

    [Header("Jump")]
    public float[] jumpForceBursts = new float[3] { 13.5f, 7.5f, 6f };
    public float jumpBurstsDelay = 0.1f;
    /// <summary>
    /// If the absolute speed along the right axis is at least this value on an ascending surface,
    /// the first burst adds groundJumpNormalForce scaled by how far the ground normal points along
    /// right.
    /// </summary>
    public float groundJumpSpeedForNormal = 8.0f;
    public float groundJumpNormalForce = 12.0f;
    /// <summary>
    /// At or above this absolute speed on an ascending surface, a non-zero
    /// ascendingSlopeJumpVelocityLoss adds a force along left that is proportional to the velocity.
    /// With a velocity of 18 and a loss of 0.5, the force is 9 along left, so it works against
    /// rightward motion. A negative velocity flips the force to the right, so it still opposes the
    /// motion.
    /// </summary>
    public float ascendingSlopeSpeed = 16.0f;
    public float wallJumpNormalForce = 8.0f;
    public float ascendingSlopeJumpVelocityLoss;
    /// <summary>
    /// Width in seconds of both jump buffers: the early window in which a press made just before a
    /// jump is possible still counts, and the late timer in which jumping stays possible after
    /// leaving ground or a grabbed wall.
    /// </summary>
    public float jumpInputBuffer = 0.15f;

    [Header("Wall")]
    public float wallStickTime = 0.33f;
    public bool stopJumpOnWallHit;
    public bool releaseWallGrabOnDown = true;
    /// <summary>
    /// Magnitude of downward stick input that sets wantsToFallFaster and, with
    /// releaseWallGrabOnDown, ends the stick time early.
    /// </summary>
    public float downInputThreshold = 0.5f;
    public bool releaseWallGrabOnOpposite;
    /// <summary>
    /// Time the stick must be held away from the wall before the release timer fires.
    /// oppositeDirectionPushForce then pushes along the wall normal, or the grab is released
    /// outright when the force is zero or less.
    /// </summary>
    public float oppositeDirHoldTimeToRelease = .5f;
    public float oppositeDirectionPushForce = 3f;
    /// <summary>
    /// Both wall curves are evaluated at currentWallAnimTime. Each needs at least one key, because
    /// StartFallingFromWall reads the time of its last key.
    /// </summary>
    public AnimationCurve wallFriction = new AnimationCurve();
    public AnimationCurve wallGravity = new AnimationCurve();

    [Header("Ground Movement")]
    public float sprintAccel = 32.0f;
    public float sprintDecel = 40.0f;
    public float sprintMaxSpeed = 20.0f;
    public float xReachTolerance = .1f;
    /// <summary>
    /// Input-loop times of the last unused jump press and the last press routed through the blox.
    /// CheckForEarlyJump compares each of them with the current time against jumpInputBuffer.
    /// </summary>
    private float lastJumpInputTime, lastJumpFromBloxInputTime;
    private bool isEarlyInputJump;

    /// <summary>
    /// Time along the wall curves, advanced by UpdateWallFalling and capped at the later of the two
    /// curves' last key times.
    /// </summary>
    private float currentWallAnimTime, maxWallAnimTime;
    private float currentSlideAnimTime, maxSlideAnimTime;
    /// <summary>
    /// Stays true from a grab until the next ground touch or navigator release, so sliding down the
    /// same wall cannot start a new grab and a new stick time.
    /// </summary>
    private bool hasGrabbedWall;

    [Header("Slopes")]
    public AnimationCurve slopeSlidingGravity = new AnimationCurve();

    [Header("Aerial Movement")]
    public float sprintAirAccel = 20;
    public float sprintAirDecel = 40;
    public float airAccel = 12f;
    public float airDecel = 28f;

    [Header("Unity Physics")]
    public CollisionProxy triggerCollider;
    public Collider2D physicsCollider;

    /// <summary>
    /// While set, CanControl is false and UpdateMovement walks toward xToReach instead of using
    /// player input.
    /// </summary>
    private bool isReachingX;
    private float xToReach;

    /// <summary>
    /// When set, the three overridden values replace every speed, acceleration and deceleration
    /// choice, including sprinting.
    /// </summary>
    private bool isOverridingSpeed;
    private float overriddenMaxSpeed;
    private float overriddenAccel;
    private float overriddenDecel;

    /// <summary>
    /// Prevents UpdateGroundTouch from being subscribed more than once while a ground contact is
    /// being deferred.
    /// </summary>
    private bool isWaitingForGroundTouch;

    private bool isFallingAlongWall;
    private bool wantsToFallFaster;

    /// <summary>
    /// False until Spawn and again after Die. While it is false, OnTick skips UpdateMovement and
    /// CanControl returns false.
    /// </summary>
    private bool processMovement;
    /// <summary>
    /// Reused by the ghost footstep overlap test so that repeated calls do not allocate new lists.
    /// </summary>
    private List<int> ghostGridCellsBuffer;
    private List<NavPoint> ghostPointsBuffer;
    private List<NavAABBOverlapHit> ghostHitsBuffer;

    /// <summary>
    /// Each PreventControl call adds an entry, and duplicates are allowed, so a source added twice
    /// needs two plain removes or one remove-all before control returns.
    /// </summary>
    private List<PreventNoxControlSource> controlBlockers;

    /// <summary>
    /// Recorded on every ground or wall contact. Jump reads the blox flag when no navigation data
    /// is left, and OnNavigatorReleasedControl uses the ground flag to decide on the late jump
    /// buffer.
    /// </summary>
    private bool wasLastNavDataBlox, wasLastNavDataGround;

    private TimerWrapper jumpDelayTimer, jumpBufferTimer, wallFallTimer, releaseWallGrabTimer;
    private AsyncOperation grabWallOp;

    // ===================================================================
    //
    // MonoBehaviour Messages
    //
    // ===================================================================

    protected override void Awake() 
    {
        base.Awake();
        footstepLight = this.GetComponentInHierarchy<NoxFootstepLightFX>();
        actor = this.GetComponentInHierarchy<Camera2D.Actor>();

        isEarlyInputJump = false;
        isFallingAlongWall = false;

        processMovement = false;
        ghostGridCellsBuffer = new List<int>();
        ghostPointsBuffer = new List<NavPoint>();
        ghostHitsBuffer = new List<NavAABBOverlapHit>();

        controlBlockers = new List<PreventNoxControlSource>();

        jumpDelayTimer = new TimerWrapper();
        jumpBufferTimer = new TimerWrapper();
        wallFallTimer = new TimerWrapper();
        releaseWallGrabTimer = new TimerWrapper();

        // GrabWallIfPossible and TickAttemptToGrabWall are handed to the operation. The tick
        // returns isGrabbingWall, so repeated ticks keep trying until a grab succeeds.
        grabWallOp = new AsyncOperation(GrabWallIfPossible, TickAttemptToGrabWall, null, isFixedUpdate, true);
    }

    protected override void Start()
    {
        base.Start();

        // Treats the character as airborne from the start, so its first ground contact runs the
        // landing path.
        isAirborne = true;

        // Physics stays off until Spawn turns it on.
        DisablePhysics();

        // Lets the character let go of a blox surface when the blox disappears.
        Singletons.noxBlox.blox.onUnspawn += OnBloxDespawned;

        // All four handlers are registered for player 0 at INPUT_PRIORITY. OnDestroy removes the
        // same four.
        TelmeTra.InputController.RegisterToAxisEvent(OnInputAxis, INPUT_PRIORITY, INPUT_PLAYER_ID);
        TelmeTra.InputController.RegisterToSingleButtonEvent("Jump", OnInputJump, INPUT_PRIORITY, INPUT_PLAYER_ID);
        TelmeTra.InputController.RegisterToSingleButtonEvent("Sprint", OnInputSprint, INPUT_PRIORITY, INPUT_PLAYER_ID);
        TelmeTra.InputController.RegisterToPreInputUpdate(OnPreInputUpdate, INPUT_PRIORITY, INPUT_PLAYER_ID);
    }

    protected override void OnDestroy()
    {
        // Cancels every timer and the grab operation so that none of their callbacks run on a
        // destroyed controller.
        jumpDelayTimer.SafeCancel();
        jumpBufferTimer.SafeCancel();
        wallFallTimer.SafeCancel();
        releaseWallGrabTimer.SafeCancel();
        grabWallOp.SafeCancel();

        // Removes the deferred ground-touch and wall-falling subscriptions from both update loops.
        // Removing a delegate that was never added leaves a C# event unchanged.
        LateUpdater.onFixedUpdate -= UpdateGroundTouch;
        LateUpdater.onUpdate -= UpdateGroundTouch;
        // The shared singletons are null-checked before unsubscribing from them.
        if (Singletons.gameUpdate != null)
        {
            Singletons.gameUpdate.onFixedUpdate -= UpdateWallFalling;
            Singletons.gameUpdate.onUpdate -= UpdateWallFalling;
        }

        if (Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
        {
            Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawned;
        }

        TelmeTra.InputController.UnregisterFromAxisEvent(OnInputAxis);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent("Jump", OnInputJump);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent("Sprint", OnInputSprint);
        TelmeTra.InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);

        base.OnDestroy();
    }

    // ===================================================================
    //
    // IMovingCharacter Implementation
    //
    // ===================================================================

    #region IMovingCharacter

    public virtual Transform GetTransform()
    {
        return transform;
    }

    public virtual Vector2 GetPosition()
    {
        return transform.position.ToVector2();
    }

    public virtual Vector2 GetVelocity()
    {
        return velocity;
    }

    #endregion

    // ===================================================================
    //
    // Physics Properties
    //
    // ===================================================================

    public override float GetMaxSpeed()
    {
        // Priority order: an active override wins, then the sprint maximum, then the base value.
        // The acceleration and deceleration getters below follow the same order.
        if (isOverridingSpeed)
        {
            return overriddenMaxSpeed;
        }

        if (isSprinting)
        {
            return sprintMaxSpeed;
        }

        return base.GetMaxSpeed();
    }

    /// <summary>
    /// For example, a sprinting airborne character gets sprintAirAccel (20), a walking airborne one
    /// gets airAccel (12), and a walking grounded one gets the base acceleration.
    /// </summary>
    public override float GetAcceleration()
    {
        if (isOverridingSpeed)
        {
            return overriddenAccel;
        }

        if (isSprinting)
        {
            return isAirborne ? sprintAirAccel : sprintAccel;
        }
        else
        {
            return isAirborne ? airAccel : base.GetAcceleration();
        }
    }

    public override float GetDeceleration()
    {
        if (isOverridingSpeed)
        {
            return overriddenDecel;
        }

        if (isSprinting)
        {
            return isAirborne ? sprintAirDecel : sprintDecel;
        }
        else
        {
            return isAirborne ? airDecel : base.GetDeceleration();
        }
    }

    /// <summary>
    /// During the stick time gravity is 0. After that it comes from wallGravity, and a faster-fall
    /// request raises it to at least 0.5 and multiplies it by a factor. The factor is 3 at or below
    /// 1, 1.5 at or above 3, and linear in between. Examples: 2 gives t = 0.5, a factor of 2.25 and
    /// a result of 4.5; 0.2 is raised to 0.5 and becomes 1.5; 4 becomes 6.
    /// </summary>
    public override float GetGravityScale()
    {
        if (isGrabbingWall)
        {
            if (wallFallTimer.IsRunningSafe())
            {
                return 0;
            }

            float gravity = wallGravity.Evaluate(currentWallAnimTime);
            if (isFallingAlongWall && wantsToFallFaster)
            {
                if (gravity < 0.5f)
                {
                    gravity = 0.5f;
                }

                float factor;
                if (LightfallUtilities.IsApproxOrLess(gravity, 1.0f))
                {
                    factor = 3.0f; // The lower the more impact
                }
                else if (LightfallUtilities.IsApproxOrMore(gravity, 3.0f))
                {
                    factor = 1.5f; // The lower the more impact
                }
                else
                {
                    float t = 1 - Mathf.Clamp01((gravity - 1.0f) / 2.0f);
                    factor = 1.5f + ((3.0f - 1.5f) * t);
                }

                gravity *= factor;
            }
            return gravity;
        }
        else if (isSlidingOnSlope)
        {
            return slopeSlidingGravity.Evaluate(currentSlideAnimTime);
        }
        return base.GetGravityScale();
    }

    /// <summary>
    /// Wall friction follows the same phases as wall gravity: effectively immovable during the
    /// stick time, then the wallFriction curve at the current wall time.
    /// </summary>
    public override float GetFriction()
    {
        if (isGrabbingWall)
        {
            if (wallFallTimer.IsRunningSafe())
            {
                return LARGE_FRICTION;
            }

            return wallFriction.Evaluate(currentWallAnimTime);
        }

        return base.GetFriction();
    }

    public override float GetImpulseReduction()
    {
        return base.GetImpulseReduction();
    }

    public bool isHyperspeed { get; set; }

    // ===================================================================
    // Time Type
    // ===================================================================

    public GameUpdate.ETimerType GetTimeType()
    {
        // Matches the timer clock to the loop the controller moves in, so jump bursts and wall
        // timers run at the same rate as movement.
        return isFixedUpdate ? GameUpdate.ETimerType.FixedTime : GameUpdate.ETimerType.Time;
    }

    // ===================================================================
    // Life
    // ===================================================================

    public void Spawn()
    {
        // Turns physics and movement processing back on. If the character spawns already attached
        // to navigation, control is released so that it starts airborne and falls to a fresh
        // contact.
        EnablePhysics();

        processMovement = true;
        isAirborne = true;

        if (navigator.currentNavigationData != null)
        {
            navigator.ReleaseControl(); // Will override movement in case we were spawned inside some movable platform-type obj
        }

        if (triggerCollider != null)
        {
            triggerCollider.gameObject.SetActive(true);
        }

        if (physicsCollider != null)
        {
            physicsCollider.enabled = true;
        }
    }

    /// <summary>
    /// Clears velocity before turning physics off, so nothing carries over into the next Spawn. The
    /// trigger and physics colliders are disabled so the dead character touches nothing.
    /// </summary>
    public void Die()
    {
        ResetVelocity();
        DisablePhysics();

        processMovement = false;

        if (triggerCollider != null)
        {
            triggerCollider.gameObject.SetActive(false);
        }

        if (physicsCollider != null)
        {
            physicsCollider.enabled = false;
        }
    }

    // ==================
    // Tick
    // ==================

    protected override void OnTick(float dt)
    {
        // OnTick only drives movement while control is taken away. With control, movement comes
        // from the input handlers.
        if (!processMovement)
        {
            return;
        }

        UpdateMovement(dt);
    }

    // ==================
    // Can player control
    // ==================

    public bool CanControl()
    {
        // The player has control only when no ReachX walk is active, movement is processed, no
        // blocker is registered and the blox is not in FreeControl mode.
        return !isReachingX &&
            processMovement &&
            controlBlockers.Count < 1 &&
            Singletons.noxBlox.blox.controlMode != BloxControlMode.FreeControl;
    }

    public void PreventControl(PreventNoxControlSource source)
    {
        controlBlockers.Add(source);
    }

    public void RestoreControl(PreventNoxControlSource source, bool removeAllFromSource = false)
    {
        if (!removeAllFromSource)
        {
            // List.Remove drops only the first matching entry, so a source registered twice still
            // blocks control after one plain restore.
            controlBlockers.Remove(source);
        }
        else
        {
            controlBlockers.RemoveAll(s => s == source);
        }
    }

    public void ReachX(float x)
    {
        // Takes control away until UpdateMovement reaches the target, or until StopReaching is
        // called.
        xToReach = x;
        isReachingX = true;
    }

    public void StopReaching()
    {
        isReachingX = false;
    }

    // ===================================================================
    // Movement Updates
    // ===================================================================

    /// <summary>
    /// Updates the movement while the player has no control,
    /// either walking towards the X to reach or standing still.
    /// </summary>
    /// <param name="deltaTime"></param>
    private void UpdateMovement(float deltaTime)
    {
        // Runs from OnTick and does work only when the player lacks control, so it never competes
        // with the input handlers. Sprinting and faster falling are cleared because no input can
        // hold them.
        if (!CanControl())
        {
            StopSprinting();
            wantsToFallFaster = false;

            // Reaching X
            if (isReachingX)
            {
                // Example: with xToReach at 10 and the character at 12, it moves Left each tick
                // until its x is at or below 10, within the 0.1 tolerance. The walk then ends and
                // control can return.
                bool isTargetLeft = xToReach < transform.position.x;
                if (isTargetLeft)
                {
                    MoveNox(EDirection.Left, deltaTime);
                }
                else
                {
                    MoveNox(EDirection.Right, deltaTime);
                }

                if (isTargetLeft)
                {
                    if (LightfallUtilities.IsApproxOrLess(transform.position.x, xToReach, xReachTolerance))
                    {
                        isReachingX = false;
                    }
                }
                else
                {
                    if (LightfallUtilities.IsApproxOrMore(transform.position.x, xToReach, xReachTolerance))
                    {
                        isReachingX = false;
                    }
                }
            }
            // Normal movement
            else
            {
                MoveNox(EDirection.None, deltaTime);
            }
        }
    }

    // ===================================================================
    // Input
    // ===================================================================

    private void OnInputAxis(TelmeTra.AxisInputEvent e)
    {
        // Two paths follow. Against a wall, the stick only controls falling faster and letting go,
        // and no horizontal move is made. Anywhere else, the X axis picks Left, Right or None
        // outside the dead zone.
        if (!CanControl()) { return; }

        if (IsTouchingWall())
        {
            if (isGrabbingWall)
            {
                TelmeTra.AxisInputData inputMoveX = e.GetInput(EInputMapCategory.Default, "MoveX");
                TelmeTra.AxisInputData inputMoveY = e.GetInput(EInputMapCategory.Default, "MoveY");

                if (inputMoveX != null && inputMoveY != null)
                {
                    // Pushing down past the threshold makes GetGravityScale use the faster-fall
                    // factor once the stick time is over.
                    wantsToFallFaster = LightfallUtilities.IsApproxOrMore(-inputMoveY.value, downInputThreshold);

                    Vector2 dir = new Vector2(inputMoveX.value, inputMoveY.value);
                    if (isMovementInverted) { dir = -dir; }

                    // Pushing down only acts during the stick time: it cancels the stick timer and
                    // starts falling at once instead of waiting for wallStickTime.
                    if (releaseWallGrabOnDown && LightfallUtilities.IsApproxOrMore(-dir.y, downInputThreshold))
                    {
                        if (wallFallTimer.IsRunningSafe())
                        {
                            wallFallTimer.SafeCancel();
                            StartFallingFromWall();
                        }
                    }
                    else if (releaseWallGrabOnOpposite && !LightfallUtilities.IsApproxEqual(dir.x, 0, INPUT_DEAD_ZONE))
                    {
                        Vector2 wallNormal = navigator.currentNavigationData.hit.hit.normal;
                        if (!LightfallUtilities.IsApproxEqual(wallNormal.x, 0))
                        {
                            // The condition holds when the input points the same way as the wall
                            // normal, which is away from the wall. A wall on the character's left
                            // has a normal pointing right, so pushing right matches. The timer
                            // starts once and is not restarted while held; pointing back toward
                            // the wall or releasing the stick cancels it.
                            if ((dir.x < 0) == (wallNormal.x < 0)) // opposite dir pressed
                            {
                                if (!releaseWallGrabTimer.IsRunningSafe())
                                {
                                    releaseWallGrabTimer.StartAutoTimer(oppositeDirHoldTimeToRelease,
                                        () => {
                                            if (LightfallUtilities.IsApproxOrLess(oppositeDirectionPushForce, 0))
                                            {
                                                ReleaseWallGrab();
                                            }
                                            else
                                            {
                                                AddForce(wallNormal * oppositeDirectionPushForce,
                                                    CharacterNavigationController.EForceType.Impulse, true);
                                            }
                                        }, true, Singletons.inputController.IsFixedUpdate() ?
                                            GameUpdate.ETimerType.FixedTime : GameUpdate.ETimerType.Time);
                                }
                            }
                            else
                            {
                                releaseWallGrabTimer.SafeCancel();
                            }
                        }
                        else
                        {
                            releaseWallGrabTimer.SafeCancel();
                        }
                    }
                    else
                    {
                        wantsToFallFaster = false;
                        releaseWallGrabTimer.SafeCancel();
                    }
                }
            }
            else
            {
                wantsToFallFaster = false;
            }

            // Against a wall no horizontal direction is applied, so the slide comes only from the
            // wall gravity and friction getters.
            MoveNox(EDirection.None, Singletons.inputController.GetDeltaTime());
        }
        else
        {
            wantsToFallFaster = false;

            TelmeTra.AxisInputData inputMoveX = e.GetInput(EInputMapCategory.Default, "MoveX");
            if (inputMoveX != null)
            {
                float dir = inputMoveX.value;
                if (isMovementInverted) { dir = -dir; }

                if (dir < -INPUT_DEAD_ZONE)
                {
                    MoveNox(EDirection.Left, Singletons.inputController.GetDeltaTime());
                }
                else if (dir > INPUT_DEAD_ZONE)
                {
                    MoveNox(EDirection.Right, Singletons.inputController.GetDeltaTime());
                }
                else
                {
                    MoveNox(EDirection.None, Singletons.inputController.GetDeltaTime());
                }
            }
            else
            {
                MoveNox(EDirection.None, Singletons.inputController.GetDeltaTime());
            }
        }

        // The axis inputs are consumed at this controller's priority only after they are handled.
        // The early return on lost control leaves them unconsumed.
        e.ConsumeAllInputs(INPUT_PRIORITY, false, true, false);
    }

    /// <summary>
    /// On press, the controller either jumps at once or records the press time for the early
    /// buffer. Releasing the button cancels the remaining bursts, so a short tap gives a lower jump
    /// than a held press.
    /// </summary>
    private void OnInputJump(TelmeTra.SingleButtonInputEvent e)
    {
        if (!CanControl()) { return; }

        EInputMode inputMode = Singletons.inputController.GetInputMode(e.localPlayerId);
        if (e.IsButtonDown())
        {
            if (CanJump())
            {
                Jump();
                e.Consume(false); // In case there are other scripts listening to this button press. Forced Update to false in case input mode is mouse.
                // The spawn input is consumed along with the jump except in keyboard-and-mouse
                // mode.
                if (inputMode != EInputMode.KeyboardMouse)
                {
                    ConsumeBloxPlatformInput(e); // platform input is only relevant if we are not using mouse
                }
            }
            else
            {
                RefreshEarlyJumpInputBuffer();
            }
        }
        else if (e.IsButtonUp())
        {
            jumpDelayTimer.SafeCancel();
            e.Consume(true);
        }
    }

    /// <summary>
    /// Runs before each input loop and resets the sprint state from the setting: with inverted
    /// sprint the character sprints by default, and OnInputSprint stops it while the button is
    /// held.
    /// </summary>
    private void OnPreInputUpdate(TelmeTra.InputController.InputLoopEventData e)
    {
        if (!CanControl()) { return; }

        if (Singletons.saveGame != null && Singletons.saveGame.isReady && Singletons.saveGame.settings.IsSprintInverted())
        {
            StartSprinting();
        }
        else
        {
            StopSprinting();
        }
    }

    /// <summary>
    /// Runs after OnPreInputUpdate has set the default, so a held button flips the default for the
    /// current loop.
    /// </summary>
    private void OnInputSprint(TelmeTra.SingleButtonInputEvent e)
    {
        if (!CanControl()) { return; }

        if (Singletons.saveGame != null && Singletons.saveGame.isReady && Singletons.saveGame.settings.IsSprintInverted())
        {
            if (e.IsButtonCurrentlyPressed())
            {
                StopSprinting();
                e.Consume(false); // In case there are other scripts listening to this button press. Forced Update to false in case input mode is mouse.
            }
            else if (e.IsButtonUp())
            {
                e.Consume(true);
            }
        }
        else
        {
            if (e.IsButtonCurrentlyPressed())
            {
                StartSprinting();
                e.Consume(false); // In case there are other scripts listening to this button press. Forced Update to false in case input mode is mouse.
            }
            else if (e.IsButtonUp())
            {
                e.Consume(true);
            }
        }
    }

    private void ConsumeBloxPlatformInput(TelmeTra.SingleButtonInputEvent e)
    {
        // Consumes the "SpawnBlox" button in the same event, so one press does not both jump and
        // spawn a blox.
        TelmeTra.ButtonInputData buttonData = e.currentEvent.GetInput(EInputMapCategory.Default, "SpawnBlox");
        if (buttonData != null)
        {
            buttonData.Consume();
        }
    }

    private void OnBloxDespawned()
    {
        // Only contact with a blox surface is released, and the release path then marks the
        // character airborne.
        if (IsTouchingBlox())
        {
            navigator.ReleaseControl();
        }
    }

    // ===================================================================
    // Speed Overriding
    // ===================================================================

    /// <summary>
    /// Using this will override all other physics (except for gravity if
    /// does not defines <see cref="CharacterNavigationController.EForceType.World"/>).
    /// This should only used during cutscenes, or other occasions where
    /// <b>no player input</b> should move the character.
    /// </summary>
    /// <param name="speed"></param>
    public void OverrideMaxSpeed(float speed)
    {
        // Derives acceleration and deceleration from the target speed, but never below the normal
        // values: walk values if the speed is within maxMovementSpeed, sprint values otherwise.
        // Example: with a speed of 12 above maxMovementSpeed, accel = max(12 × 1.667 ≈ 20, 32) =
        // 32 and decel = max(24, 40) = 40.
        bool isWalkSpeed = LightfallUtilities.IsApproxOrLess(speed, maxMovementSpeed);
        float accel = Mathf.Max(speed * 1.667f, isWalkSpeed ? acceleration : sprintAccel);
        float decal = Mathf.Max(speed * 2, isWalkSpeed ? deceleration : sprintDecel);

        OverrideMaxSpeed(speed, accel, decal);
    }

    /// <summary>
    /// Using this will override all other physics (except for gravity if
    /// does not defines <see cref="CharacterNavigationController.EForceType.World"/>).
    /// This should only used during cutscenes, or other occasions where
    /// <b>no player input</b> should move the character.
    /// </summary>
    /// <param name="speed"></param>
    public void OverrideMaxSpeed(float speed, float accel, float decel)
    {
        isOverridingSpeed = true;
        overriddenMaxSpeed = speed;
        overriddenAccel = accel;
        overriddenDecel = decel;
    }

    public void ResetMaxSpeed()
    {
        // Only the flag is cleared. The stored override values stay until the next override call.
        isOverridingSpeed = false;
    }

    // ===================================================================
    // Sprint
    // ===================================================================

    private void StartSprinting()
    {
        isSprinting = true;
    }

    private void StopSprinting()
    {
        isSprinting = false;
    }

    // ==================
    // Jump
    // ==================

    public bool CanJump()
    {
        // A jump is allowed when none is already in progress, and either the late buffer is
        // running or the character is grounded on ground or on a wall it is grabbing or trying to
        // grab.
        return !isJumping && (jumpBufferTimer.IsRunningSafe() || // Allow jump from buffer, in case we have just fallen
            (!isAirborne && (IsTouchingGround() || CanJumpFromCurrentWall())));
    }

    private bool CanJumpFromCurrentWall()
    {
        return IsTouchingWall() && (isGrabbingWall || grabWallOp.IsRunningSafe());
    }

    public bool IsAddingJumpForce()
    {
        return jumpDelayTimer.IsRunningSafe();
    }

    /// <summary>
    /// Each jump freezes the blox into a static block, clears both jump buffers and records whether
    /// it leaves a wall. It then runs a burst closure that adds one upward force per entry in
    /// jumpForceBursts and reschedules itself with jumpDelayTimer, so cancelling that timer ends
    /// the jump's rise.
    /// </summary>
    public void Jump(bool isCalledFromEarlyInput = false)
    {
        Singletons.noxBlox.blox.MakeIntoStaticBlock();

        ResetEarlyJumpInputBuffers();
        jumpBufferTimer.SafeCancel(); // The several ways to jump also allow this feature

        isJumping = true;
        isEarlyInputJump = isCalledFromEarlyInput;
        isWallJump = navigator.currentNavigationData != null ?
            navigator.currentNavigationData.hit.type == AreaNavigator.EHitType.Wall : false;

        // The closure captures this counter, so the index keeps advancing across timer callbacks.
        int currentBurst = 0;
        System.Action burst = null;
        burst = () =>
        {
            // The first burst alone updates the blox jump stats and adds the slope or wall side
            // forces.
            if (currentBurst == 0)
            {
                if (IsTouchingBlox() ||
                    (navigator.currentNavigationData == null && wasLastNavDataBlox))
                {
                    if (isWallJump) { Singletons.saveGame.stats.GetBloxStats().AddWallJump(); }
                    else { Singletons.saveGame.stats.GetBloxStats().AddPlatformJump(); }
                }

                if (IsTouchingGround())
                {
                    // Signed speed along the right axis: positive when moving right. Both slope
                    // checks below compare its absolute value.
                    float velocity = Vector2.Dot(rawVelocity, navigator.config.right);
                    float absVelocity = Mathf.Abs(velocity);
                    if (absVelocity >= groundJumpSpeedForNormal && navigator.currentNavigationData.isAscending)
                    {
                        float dot = Vector2.Dot(
                            navigator.currentNavigationData.hit.hit.normal, navigator.config.right);

                        AddForce(navigator.config.right * dot * groundJumpNormalForce,
                            EForceType.Movement);
                    }

                    if (absVelocity >= ascendingSlopeSpeed && navigator.currentNavigationData.isAscending &&
                        !LightfallUtilities.IsApproxEqual(ascendingSlopeJumpVelocityLoss, 0))
                    {
                        AddForce(navigator.config.left * velocity * ascendingSlopeJumpVelocityLoss, EForceType.Movement);
                    }
                }
                else if (IsTouchingWall())
                {
                    // A wall jump zeroes vertical velocity first, so a fall along the wall does
                    // not weaken the jump. It then pushes out along the wall normal.
                    ResetVerticalVelocity(true);
                    AddForce(navigator.currentNavigationData.hit.hit.normal * wallJumpNormalForce, EForceType.Movement);
                }
            }
            else if (isEarlyInputJump)
            {
                // Early input jumps only keep adding force while the jump button is held.
                if (!(Singletons.inputController.GetRawData(0, out InputPoller _, out TelmeTra.AxisInputEvent ___,
                        out TelmeTra.ButtonInputEvent buttonJumpEvent) &&
                    (buttonJumpEvent.GetInput(EInputMapCategory.Default, "Jump") is TelmeTra.ButtonInputData buttonJump &&
                        buttonJump.isPressed)))
                {
                    // Returning here also skips scheduling the next burst, so releasing the button
                    // ends an early-input jump's remaining bursts.
                    return;
                }
            }

            AddForce(navigator.config.up * jumpForceBursts[currentBurst], EForceType.GravityRelated, currentBurst == 0);

            // With three entries, bursts 0, 1 and 2 are applied and the timer is not started again
            // after the last one.
            if (++currentBurst < jumpForceBursts.Length)
            {
                jumpDelayTimer.StartAutoTimer(jumpBurstsDelay, burst, true, GetTimeType());
            }
        };

        burst();
    }

    private void GoAirborne()
    {
        isAirborne = true;
    }

    /// <summary>
    /// Called on ground landing and on wall grab attempts to honour a press made shortly before
    /// jumping became possible. With a buffer of 0.15 and a press at 5.00, a landing at 5.10 jumps
    /// because 0.10 &lt; 0.15, while a landing at 5.20 does not. A press routed through the blox is
    /// checked separately.
    /// </summary>
    private void CheckForEarlyJump()
    {
        float inputTime = Singletons.inputController.GetTime();

        // If the jump input came shortly before we could jump, jump now
        if (inputTime - lastJumpInputTime < jumpInputBuffer && CanJump())
        {
            if (CanJump())
            {
                Jump(true);
            }
        }
        else if (inputTime - lastJumpFromBloxInputTime < jumpInputBuffer && CanJump())
        {
            // If the early jump input was on platform, we need to check things differently, and
            // we need to restore the input, in case not allowed -> input was too early and needs to be ignored
            if (IsTouchingBlox() && IsTouchingGround()) // Extra condition to prevent weird stuff on sharp corners of the platform near world geometry
            {
                // Jump and spawn pressed together while touching a blox:
                // the input was used to spawn the blox, so don't jump.
                if (LightfallUtilities.IsApproxEqual(Singletons.noxBlox.blox.GetLastSpawnTime(), lastJumpFromBloxInputTime))
                {
                    return;
                }
            }
            else
            {
                Singletons.noxBlox.blox.RefundOneChargeOnEarlyJump(lastJumpFromBloxInputTime);
            }

            Jump(true);
        }
    }

    /// <summary>
    /// Starts the late buffer when leaving ground or a grabbed wall, unless the character is still
    /// in a jump. CanJump accepts jumps while it runs.
    /// </summary>
    private void RefreshLateJumpInputBuffer()
    {
        if (!isJumping && !IsAddingJumpForce())
        {
            jumpBufferTimer.StartAutoTimer(jumpInputBuffer, null, true, GetTimeType());
        }
    }

    private void RefreshEarlyJumpInputBuffer()
    {
        lastJumpInputTime = Singletons.inputController.GetTime();
    }

    /// <summary>
    /// Clears the jumping state. A real landing from the air plays the landing sound on ground and,
    /// when requested, cancels bursts and resets vertical velocity and gravity. Without a change of
    /// airborne state it only stops the bursts.
    /// </summary>
    private void LandFromAirborne(bool stopFurtherJumpBursts = true)
    {
        jumpBufferTimer.SafeCancel();
        isJumping = false;

        if (isAirborne)
        {
            isAirborne = false;

            if (IsTouchingGround())
            {
                PlayLandingSFX();
            }

            if (stopFurtherJumpBursts)
            {
                jumpDelayTimer.SafeCancel();
                ResetVerticalVelocity(false);
                ResetGravity();
            }
        }
        else if (stopFurtherJumpBursts)
        {
            StopFurtherJumpBursts();
        }
    }

    private void StopFurtherJumpBursts()
    {
        jumpDelayTimer.SafeCancel();

        // ensure gravity is not negative
        if (Vector2.Dot(Physics2D.gravity, gravityForce) < 0)
        {
            ResetGravity();
        }
    }

    public void RegisterBloxInputToEarlyJumpInputBuffer()
    {
        lastJumpFromBloxInputTime = Singletons.inputController.GetTime();
    }

    private void ResetEarlyJumpInputBuffers()
    {
        // Puts the stored time far enough in the past that the window test fails. With a buffer of
        // 0.15 the value is -1.15, and even at time 0 the difference of 1.15 exceeds 0.15.
        lastJumpInputTime = -jumpInputBuffer - 1; // make sure buffer doesn't activate on next jump
        ResetBloxInputEarlyJumpBuffer();
    }

    private void ResetBloxInputEarlyJumpBuffer()
    {
        lastJumpFromBloxInputTime = -jumpInputBuffer - 1;
    }

    // ===================================================
    // Grab wall
    // ===================================================

    private bool TickAttemptToGrabWall(float deltaTime)
    {
        GrabWallIfPossible();
        return isGrabbingWall;
    }

    private void GrabWallIfPossible()
    {
        // Only one grab per stay in the air: hasGrabbedWall is cleared only by a ground touch or a
        // navigator release.
        if (isGrabbingWall || hasGrabbedWall)
        {
            return;
        }

        // While still moving upward, no grab happens, but a buffered jump press can still fire.
        if (rawVelocity.y > 0.001f)
        {
            CheckForEarlyJump();
            return;
        }

        hasGrabbedWall = true;
        isGrabbingWall = true;
        isFallingAlongWall = false;

        PlayWallGrabSFX();

        // Velocity is cleared on the grab, and the stick timer starts StartFallingFromWall once
        // wallStickTime has elapsed.
        ResetVelocity();

        wallFallTimer.StartAutoTimer(wallStickTime, StartFallingFromWall, true, GetTimeType());

        InvokeOnGrabWall();

        CheckForEarlyJump();
    }

    /// <summary>
    /// Cancels every wall-related timer and the grab operation, and removes the falling update from
    /// both loops. Calling it when no grab is active only repeats those cancellations.
    /// </summary>
    private void ReleaseWallGrab()
    {
        isGrabbingWall = false;
        grabWallOp.SafeCancel();
        releaseWallGrabTimer.SafeCancel();
        wallFallTimer.SafeCancel();

        Singletons.gameUpdate.onFixedUpdate -= UpdateWallFalling;
        Singletons.gameUpdate.onUpdate -= UpdateWallFalling;
    }

    /// <summary>
    /// Starts the curve phase at time 0. Its length is the later of the two curves' last key times;
    /// for example, if they end at 1.0 and 0.8 the phase runs for 1.0 s. The handler is removed
    /// from both loops before being added to one, so it never runs twice per tick.
    /// </summary>
    private void StartFallingFromWall()
    {
        PlaySlidingSFX();
        isFallingAlongWall = true;

        currentWallAnimTime = 0;
        maxWallAnimTime = Mathf.Max(wallGravity.keys[wallGravity.length - 1].time,
            wallFriction.keys[wallFriction.length - 1].time);

        Singletons.gameUpdate.onFixedUpdate -= UpdateWallFalling;
        Singletons.gameUpdate.onUpdate -= UpdateWallFalling;
        if (isFixedUpdate)
        {
            Singletons.gameUpdate.onFixedUpdate += UpdateWallFalling;
        }
        else
        {
            Singletons.gameUpdate.onUpdate += UpdateWallFalling;
        }
    }

    /// <summary>
    /// Advances wall curve time and, once the time passes the end, clamps it and unsubscribes.
    /// After that the last curve values stay in effect until the grab ends.
    /// </summary>
    private void UpdateWallFalling(float deltaTime)
    {
        currentWallAnimTime += deltaTime;
        if (currentWallAnimTime > maxWallAnimTime)
        {
            Singletons.gameUpdate.onFixedUpdate -= UpdateWallFalling;
            Singletons.gameUpdate.onUpdate -= UpdateWallFalling;
            currentWallAnimTime = maxWallAnimTime;
        }
    }

    // ===================================================
    // Movement Sub Updates
    // ===================================================

    private void MoveNox(CharacterNavigationController.EDirection dir, float dt)
    {
        // The slide state is refreshed before Move, so the gravity getter reads this tick's slide
        // time.
        RefreshSlopeSlidingState(dt);
        Move(dir, dt);
    }

    /// <summary>
    /// On entering a slide, the time restarts at 0. While the slide continues, it advances by dt up
    /// to the curve's last key time. Leaving the slide does not clear the time; the next entry
    /// resets it.
    /// </summary>
    private void RefreshSlopeSlidingState(float dt)
    {
        bool wasSlidingOnSlope = isSlidingOnSlope;
        isSlidingOnSlope = IsOnDownwardUngrabbableWall();

        if (isSlidingOnSlope)
        {
            if (!wasSlidingOnSlope)
            {
                currentSlideAnimTime = 0;
                maxSlideAnimTime = slopeSlidingGravity.keys[slopeSlidingGravity.length - 1].time;
            }
            else
            {
                currentSlideAnimTime += dt;
                if (currentSlideAnimTime > maxSlideAnimTime)
                {
                    currentSlideAnimTime = maxSlideAnimTime;
                }
            }
        }
    }

    // ===================================================
    // Test
    // ===================================================

    public bool IsTouchingBlox()
    {
        // The flag is read only from the current navigation area's "IsBlox" metadata; no
        // navigation data or no hit gives false.
        if (navigator.currentNavigationData != null)
        {
            if (navigator.currentNavigationData.hit.hit.hasHit)
            {
                byte[] metaData = navigator.currentNavigationData.hit.hit.nav.area.GetMetaData("IsBlox");
                return LightfallUtilities.BytesToBool(metaData);
            }
        }
        return false;
    }

    /// <summary>
    /// True only on a wall that cannot be grabbed, whose normal has an upward component, while the
    /// velocity has a downward component or is close to zero. Downward-facing and vertical surfaces
    /// never count.
    /// </summary>
    public bool IsOnDownwardUngrabbableWall()
    {
        return navigator.currentNavigationData != null &&
            navigator.currentNavigationData.hit.hit.hasHit &&
            navigator.currentNavigationData.isWall &&
            !navigator.currentNavigationData.hit.canGrabWall &&
            !LightfallUtilities.IsApproxOrLess(
                Vector2.Dot(navigator.currentNavigationData.hit.hit.normal, navigator.config.up), 0) &&
            LightfallUtilities.IsApproxOrMore(
                Vector2.Dot(rawVelocity, navigator.config.down), 0);
    }

    // ===================================================
    // Navigation Movement Overrides
    // ===================================================

    protected override bool CanMove()
    {
        // Directional movement is blocked during the wall stick time.
        return base.CanMove() && !wallFallTimer.IsRunningSafe();
    }

    protected override bool CanNavigatorProcessMovement()
    {
        return base.CanNavigatorProcessMovement() && !Singletons.gameMode.isPaused;
    }

    /// <summary>
    /// If the velocity still points away from the surface, landing is deferred: UpdateGroundTouch
    /// re-runs this check in each late update while ground contact lasts. Otherwise the character
    /// lands: jump pad forces, wall grab, bursts and buffers are cleared before a buffered jump is
    /// checked.
    /// </summary>
    protected override void OnTouchGround()
    {
        float velocityDot = Vector2.Dot(velocity, navigator.currentNavigationData.hit.hit.normal);
        float rawVelocityDot = Vector2.Dot(rawVelocity, navigator.currentNavigationData.hit.hit.normal);
        if (!LightfallUtilities.IsApproxOrLess(velocityDot, 0) || !LightfallUtilities.IsApproxOrLess(rawVelocityDot, 0))
        {
            if (!isWaitingForGroundTouch)
            {
                isWaitingForGroundTouch = true;
                if (isFixedUpdate)
                {
                    LateUpdater.onFixedUpdate += UpdateGroundTouch;
                }
                else
                {
                    LateUpdater.onUpdate += UpdateGroundTouch;
                }
            }
        }
        else
        {
            isWaitingForGroundTouch = false;
            LateUpdater.onFixedUpdate -= UpdateGroundTouch;
            LateUpdater.onUpdate -= UpdateGroundTouch;

            wasLastNavDataBlox = IsTouchingBlox();
            wasLastNavDataGround = true;
            RemoveTaggedForces(JUMP_PAD_FORCE_TAG);
            ReleaseWallGrab();
            // Vertical velocity and gravity are reset here only for a character that was already
            // grounded. An airborne character gets the same resets inside LandFromAirborne.
            if (!isAirborne)
            {
                ResetVerticalVelocity(false);
                ResetGravity();
            }
            LandFromAirborne(true);

            isFallingAlongWall = false;
            hasGrabbedWall = false;

            InvokeOnTouchGround();

            CheckForEarlyJump();
        }
    }

    protected override void OnTouchWall()
    {
        wasLastNavDataBlox = IsTouchingBlox();
        wasLastNavDataGround = false;
        RemoveTaggedForces(JUMP_PAD_FORCE_TAG);
        // Touching a wall ends the jump state, but the remaining bursts stop only when
        // stopJumpOnWallHit is set.
        LandFromAirborne(stopJumpOnWallHit);

        base.OnTouchWall();
    }

    /// <summary>
    /// Horizontal velocity is cleared and the grab operation is restarted from the beginning on
    /// each call.
    /// </summary>
    protected override void OnGrabWall()
    {
        ResetHorizontalVelocity(false);
        grabWallOp.SafeReset();
        grabWallOp.Run();
    }

    protected override void OnNavigationHit(AreaNavigator.SweepHitWrapper hit)
    {
        // A navigation transform tagged "DeathZone" kills the character and skips the rest of the
        // hit handling.
        if (hit.hit.nav.transform != null && hit.hit.nav.transform.CompareTag("DeathZone"))
        {
            Singletons.noxState.Kill();
            return;
        }

        jumpBufferTimer.SafeCancel();

        // Ceilings always stop the remaining bursts. Walls stop them only with stopJumpOnWallHit,
        // and only when the hit nav point differs from the current one, so staying against the
        // same wall does not cut a jump twice.
        if (hit.type == AreaNavigator.EHitType.Ceiling || // Always stop further bursts if we hit a ceiling
            (hit.type == AreaNavigator.EHitType.Wall && stopJumpOnWallHit && // Only stop accelerating if we are touching a new wall
            (navigator.currentNavigationData == null || navigator.currentNavigationData.hit.hit.nav != hit.hit.nav)))
        {
            StopFurtherJumpBursts();
        }

        byte[] metaData = hit.hit.nav.area.GetMetaData("IsBlox");
        if (LightfallUtilities.BytesToBool(metaData))
        {
            onTouchBlox.SafeInvoke();
        }

        base.OnNavigationHit(hit);
    }

    protected override void OnResolvedOverlaps(Vector2 offset)
    {
        base.OnResolvedOverlaps(offset);
    }

    protected override void OnFailedToResolveOverlaps(List<NavAABBOverlapHit> overlaps)
    {
        base.OnFailedToResolveOverlaps(overlaps);
    }

    protected override void OnResolvedContainment(Vector2 offset)
    {
        base.OnResolvedContainment(offset);
    }

    protected override void OnFailedToResolveContainment(ContainmentHit hit)
    {
        base.OnFailedToResolveContainment(hit);

        // When containment cannot be resolved, the kill is passed through the navigator's
        // SafeAction.
        navigator.SafeAction(Singletons.noxState.Kill);
    }

    protected override void OnLedge(Vector2 dir, float distanceLeft)
    {
        base.OnLedge(dir, distanceLeft);
    }

    /// <summary>
    /// Leaving navigation clears any deferred ground check. If the character left ground or a
    /// grabbed wall, the late jump buffer starts before the grab is released, so a jump just after
    /// walking off an edge or letting go of a wall still works.
    /// </summary>
    protected override void OnNavigatorReleasedControl()
    {
        base.OnNavigatorReleasedControl();

        isWaitingForGroundTouch = false;
        LateUpdater.onFixedUpdate -= UpdateGroundTouch;
        LateUpdater.onUpdate -= UpdateGroundTouch;
        if (isGrabbingWall || wasLastNavDataGround)
        {
            RefreshLateJumpInputBuffer();
        }
        ReleaseWallGrab();
        GoAirborne();

        isFallingAlongWall = false;
        hasGrabbedWall = false;
    }

    protected override void OnHookToMovableNavigation()
    {
        base.OnHookToMovableNavigation();
        // When hooked to a blox, the character detaches unless the blox is a static blox that can
        // be moved while static and is in none of the listed control modes. Only then does it ride
        // along.
        if (IsTouchingBlox() && (!Singletons.noxBlox.blox.canBeMovedWhileStatic || // Is static blox player does not want to be frozen
            Singletons.noxBlox.blox.controlMode == BloxControlMode.FreeControl || // Or is free control
            Singletons.noxBlox.blox.controlMode == BloxControlMode.Platform || // Or no need to spawn
            Singletons.noxBlox.blox.controlMode == BloxControlMode.Shield ||
            Singletons.noxBlox.blox.controlMode == BloxControlMode.Snapping
            ))
        {
            navigator.DetachFromMovableNavigation();
        }
    }

    protected override bool CanNavigatorLeaveNavigation(float distanceLeft, out Vector2 movementOffNavigation)
    {
        return base.CanNavigatorLeaveNavigation(distanceLeft, out movementOffNavigation);
    }

    protected override void OnOutOfBounds(LightFallRect bounds)
    {
        base.OnOutOfBounds(bounds);
        // Leaving the level bounds kills the character after the base handling.
        Singletons.noxState.Kill();
    }

    protected override void OnSurfaceTypeChanged(AreaNavigator.NavigationMovementData data)
    {
        base.OnSurfaceTypeChanged(data);
    }

    /// <summary>
    /// Repeats the ground touch while contact lasts. If contact is gone, the deferred check is
    /// dropped and unsubscribed from both loops.
    /// </summary>
    private void UpdateGroundTouch(float deltaTime)
    {
        if (IsTouchingGround())
        {
            OnTouchGround();
        }
        else
        {
            isWaitingForGroundTouch = false;
            LateUpdater.onFixedUpdate -= UpdateGroundTouch;
            LateUpdater.onUpdate -= UpdateGroundTouch;
        }
    }

    private void UpdateWallTouch(float deltaTime)
    {
        if (IsTouchingWall())
        {
            OnTouchWall();
        }
        else
        {
            LateUpdater.onFixedUpdate -= UpdateWallTouch;
            LateUpdater.onUpdate -= UpdateWallTouch;
        }
    }

    #region SFX

    /// <summary>
    /// Plays only while touching ground, using the current surface and velocity.
    /// </summary>
    public void PlayFootstepSFX()
    {
        if (!IsTouchingGround())
        {
            return;
        }

        PlayFootstepSFX_Internal(GetSurfaceForCurrentNavigation(), velocity);
    }

    private void PlayLandingSFX()
    {
        string sfx;
        // Rock and Metal share one landing sound, and Water and WaterLily share another. Blox,
        // CelestialPalace and any other unmatched surface use the default landing sound.
        switch (GetSurfaceForCurrentNavigation())
        {
            default: sfx = "Nox_Landing_Blox"; break;

            case ESurfaceType.Rock:
            case ESurfaceType.Metal: sfx = "Nox_Landing_Rock"; break;

            case ESurfaceType.Grass: sfx = "Nox_Landing_Grass"; break;

            case ESurfaceType.Wood: sfx = "Nox_Landing_Wood"; break;

            case ESurfaceType.Water:
            case ESurfaceType.WaterLily: sfx = "Nox_Footstep_WaterLily"; break;

            case ESurfaceType.Slime: sfx = "Nox_Landing_Slime"; break;
        }

        Singletons.audio.PlaySound(sfx);
    }

    private void PlaySlidingSFX()
    {
        Singletons.audio.PlaySound("Nox_WallSlide_Grass");
    }

    private void PlayWallGrabSFX()
    {
        Singletons.audio.PlaySound("Nox_GrabWall");
    }

    /// <summary>
    /// Chooses a footstep surface for an arbitrary rectangle: the first nav hit from the overlap
    /// test, otherwise the current level's default surface. If neither gives a surface, Grass is
    /// used.
    /// </summary>
    public void PlayGhostFoostepSFX(LightFallRect ghost, Vector2 avgVelocity, bool doDraw = false)
    {
        bool hitFound = false;
        ESurfaceType surface = ESurfaceType.Grass;

        var test = NavData.Instance.AABBOverlapTest(ghost, ref ghostGridCellsBuffer, ref ghostPointsBuffer, ref ghostHitsBuffer, 0, doDraw);
        if (test)
        {
            for (int i = 0; i < ghostHitsBuffer.Count; ++i)
            {
                if (ghostHitsBuffer[i].hasHit)
                {
                    hitFound = true;
                    surface = GetSurfaceForNavigation(ghostHitsBuffer[i].nav);
                    break;
                }
            }
        }

        if (!hitFound)
        {
            var currentLevel = ELevelsMap.GetData(Singletons.levelManager.currentLevel);
            if (currentLevel != null)
            {
                hitFound = true;
                surface = currentLevel.DefaultSurface();
            }
        }

        PlayFootstepSFX_Internal(surface, avgVelocity);
    }

    /// <summary>
    /// For most surfaces, the running sound plays when the absolute horizontal speed reaches the
    /// animator's run threshold, and the walking sound plays below it. The water surfaces and Slime
    /// have a single sound.
    /// </summary>
    private void PlayFootstepSFX_Internal(ESurfaceType surface, Vector2 currentVelocity)
    {
        string sfx;
        switch (surface)
        {
            default:
            case ESurfaceType.Blox: // default sound for blox is single rock, for now
                sfx = LightfallUtilities.IsApproxOrMore(Mathf.Abs(currentVelocity.x), Singletons.noxAnim.moveSpeedToGoToRunAnim) ?
                    "Nox_FootstepRunning_Rock" : "Nox_FootstepWalking_Rock";
                break;
            case ESurfaceType.Grass:
                sfx = LightfallUtilities.IsApproxOrMore(Mathf.Abs(currentVelocity.x), Singletons.noxAnim.moveSpeedToGoToRunAnim) ?
                    "Nox_FootstepRunning_Grass" : "Nox_FootstepWalking_Grass";
                break;
            case ESurfaceType.Wood:
                sfx = LightfallUtilities.IsApproxOrMore(Mathf.Abs(currentVelocity.x), Singletons.noxAnim.moveSpeedToGoToRunAnim) ?
                    "Nox_FootstepRunning_Wood" : "Nox_FootstepWalking_Wood";
                break;
            case ESurfaceType.Water:
            case ESurfaceType.WaterLily:
                sfx = "Nox_Footstep_WaterLily";
                break;
            case ESurfaceType.CelestialPalace:
                sfx = LightfallUtilities.IsApproxOrMore(Mathf.Abs(currentVelocity.x), Singletons.noxAnim.moveSpeedToGoToRunAnim) ?
                    "Nox_FootstepRunning_Rock" : "Nox_FootstepWalking_Rock";
                break;

            case ESurfaceType.Slime:
                sfx = "Nox_Footstep_Slime";
                break;
        }

        Singletons.audio.PlaySound(sfx);
    }

    #endregion

    /// <summary>
    /// Returns one of the shared static tables. Unmatched surfaces fall through to the Blox table.
    /// </summary>
    public static byte[] GetBytesForSurface(ESurfaceType surface)
    {
        switch (surface)
        {
            default:
            case ESurfaceType.Blox: return SURFACE_BLOX;
            case ESurfaceType.Rock: return SURFACE_ROCK;
            case ESurfaceType.Grass: return SURFACE_GRASS;
            case ESurfaceType.Wood: return SURFACE_WOOD;
            case ESurfaceType.Metal: return SURFACE_METAL;
            case ESurfaceType.WaterLily: return SURFACE_WATER_LILY;
            case ESurfaceType.Water: return SURFACE_WATER;
            case ESurfaceType.CelestialPalace: return SURFACE_CELESTIAL_PALACE;
        }
    }

    /// <summary>
    /// Writes the surface into the caller's array when it has at least one slot, so a buffer can be
    /// reused; otherwise a new one-byte array is made. Only index 0 is written.
    /// </summary>
    public static byte[] GetNewtBytesFromSurface(ESurfaceType surface, byte[] preAlloc = null)
    {
        if (preAlloc == null || preAlloc.Length < 1)
        {
            preAlloc = new byte[1];
        }

        preAlloc[0] = (byte)surface;

        return preAlloc;
    }

    public ESurfaceType GetSurfaceForCurrentNavigation()
    {
        return GetSurfaceForNavigation(
            navigator.currentNavigationData != null ?
            navigator.currentNavigationData.hit.hit.nav :
            null);
    }

    /// <summary>
    /// Metadata on the navigation area takes precedence over the nav point's own metadata. Its
    /// first byte is cast back to a surface type. A null point, missing metadata or an empty array
    /// falls back to the current level's default surface.
    /// </summary>
    public static ESurfaceType GetSurfaceForNavigation(NavPoint navPoint)
    {
        var levelData = ELevelsMap.GetData(Singletons.levelManager.currentLevel);

        if (navPoint == null)
        {
            return levelData.DefaultSurface();
        }

        byte[] bytes = navPoint.area.GetMetaData(SURFACE_TYPE_META_KEY);

        if (bytes == null)
        {
            bytes = navPoint.GetMetaData(SURFACE_TYPE_META_KEY);
        }

        return bytes != null && bytes.Length > 0 ?
            (ESurfaceType)bytes[0] :
            levelData.DefaultSurface();
    }
}
