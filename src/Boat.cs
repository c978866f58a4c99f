/*
 * Moves a river boat that starts docked and is set afloat when the player or the blox touches it
 * or enters the dock trigger. Once afloat, motor spins add velocity that each tick moves the boat
 * sideways and decays toward zero. The boat's right edge is held at maxPositionX, and an optional
 * left limit also applies. Going afloat triggers the boat and dock animations, and the motor's
 * colliders turn on when the boat animation ends. Crash runs a geyser-driven crash animation when
 * the boat's right edge is on screen, and otherwise jumps straight to the crashed state. Loaded or
 * activated checkpoints outside Hard skip to the afloat or crashed state, and death teleports
 * reset the position, or the whole docked state on Hard.
 */
using System;
using System.Linq;
using TelmeTra;
using TelmeTra.CharacterNavigation;
using DarkTonic.MasterAudio;
using UnityEngine;
using Random = UnityEngine.Random;

public class Boat : MonoBehaviour {
    /// <summary>
    /// The trigger hashes drive the animated paths, while the state hashes are played directly by
    /// the no-animation paths and the Hard reset.
    /// </summary>
    private static readonly int BOAT_ANIM_TRIGGER = Animator.StringToHash("setAfloat");
    private static readonly int CRASH_ANIM_TRIGGER = Animator.StringToHash("crash");
    private static readonly int DOCK_ANIM_TRIGGER = Animator.StringToHash("setAffloat");
    private static readonly int BOAT_ANIM_NAME = Animator.StringToHash("RiverIdle");
    private static readonly int CRASH_ANIM_NAME = Animator.StringToHash("Crash");



    /// <summary>
    /// The force aplied to the boat per "tap" action
    /// </summary>
    public float forcePerHit;

    /// <summary>
    /// The decay speed of the velocity
    /// </summary>
    public float forceDecay;

    public float maxSpeed;



    public BoatMotor motor;

    public Animator anim;

    public Transform boatRespawnPosition;

    /// <summary>
    /// OnTick keeps the right edge of boatCollider's bounds from passing this x, and the crash
    /// paths use it to place the respawn point.
    /// </summary>
    public Transform maxPositionX;

    public AnimusGeyser geyser;


    public Animator dockAnim;


    public DynamicNavigationArea dockCollider;

    public DynamicNavigationArea boatCollider;

    public NavigationHitReceiver trigger;


    public CollisionProxy motorTrigger;
    public CollisionProxy dockSetAfloatTrigger;


    public float fallSfxDelay = 0.5f;

    public float stopSfxDelay = 0.5f;

    public float crashSfxDelay = 0.25f;

    public float setAfloatTriggerDelay = 0.1f;


    /// <summary>
    /// Inclusive range of checkpoint ids that set the boat afloat at boatRespawnPosition; ids at or
    /// above boatEndCheckpoint put it in the crashed state, and any other id changes nothing.
    /// </summary>
    public MinMaxInt boatCheckpoints = new MinMaxInt(2, 3);

    public int boatEndCheckpoint = 4;

    public Transform maxLeftPos;

    public string voUndock;
    public string voCrash;

    public BoatTutorial boatTuto;


    [HideInInspector]
    public Vector3 respawnPosition;

    /// <summary>
    /// The current velocity of the boat
    /// </summary>
    private float velocity;

    /// <summary>
    /// Captured in Start and replayed by ResetOnDeath on Hard to put the boat and dock back in
    /// their docked animation states.
    /// </summary>
    private int initialDockAnim;
    private int initialBoatAnim;

    /// <summary>
    /// CheckIfSetAfloatAnimsDone needs both flags set; SetAfloat sets isDockAnimDone itself, so on
    /// that path only the boat animation's end gates the motor.
    /// </summary>
    private bool isDockAnimDone;
    private bool isBoatAnimDone;


    public bool isAfloat { get; private set; }
    public bool hasCrashed { get; private set; }

    /// <summary>
    /// Nothing ever resets these flags, even on Hard, so each voice line plays at most once per
    /// Boat instance.
    /// </summary>
    private bool hasPlayedUndockVo;
    private bool hasPlayedCrasshVo;


    private PlaySoundResult moveSfx;

    private TimerWrapper fallSfxTimer;

    private TimerWrapper stopSfxTimer;

    private TimerWrapper crashSfxTimer;

    private TimerWrapper triggerAfloatTimer;


    private UnhandledOperation.Wrapper boatAnimWaitOp;

    private UnhandledOperation.Wrapper dockAnimWaitOp;

    private UnhandledOperation.Wrapper crashAnimWaitOp;


    private void Awake() {
        isAfloat = false;
        hasCrashed = false;
        isDockAnimDone = false;
        isBoatAnimDone = false;
        hasPlayedUndockVo = false;
        hasPlayedCrasshVo = false;
        fallSfxTimer = new TimerWrapper();
        stopSfxTimer = new TimerWrapper();
        crashSfxTimer = new TimerWrapper();
        triggerAfloatTimer = new TimerWrapper();
        boatAnimWaitOp = new UnhandledOperation.Wrapper();
        dockAnimWaitOp = new UnhandledOperation.Wrapper();
        crashAnimWaitOp = new UnhandledOperation.Wrapper();
    }

    private void Start() {
        respawnPosition = transform.position;

        initialDockAnim = dockAnim.GetCurrentAnimatorStateInfo(0).fullPathHash;
        initialBoatAnim = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;


        if (Singletons.levelManager != null && Singletons.levelManager.loadData != null) {
            OnStartAtCheckpointId(Singletons.levelManager.loadData.checkpointId);
        }

        Checkpoint.onInitialActivation += OnCheckpointActivated;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;

        if (Singletons.noxBlox.blox.isFixedUpdate)
            Singletons.gameUpdate.onFixedUpdate += OnTick;
        else
            Singletons.gameUpdate.onUpdate += OnTick;


        if (trigger != null)
            trigger.onHit += OnTouchBoat;

        if (dockSetAfloatTrigger != null)
            dockSetAfloatTrigger.onTriggerEnter2D += OnEnterDockTrigger;

        if (motorTrigger != null)
            motorTrigger.onTriggerEnter2D += OnMotorTriggerEnter;
    }

    private void OnDestroy() {
        if (boatTuto != null)
            boatTuto.Deactivate();

        fallSfxTimer.SafeCancel();
        stopSfxTimer.SafeCancel();
        crashSfxTimer.SafeCancel();
        triggerAfloatTimer.SafeCancel();

        boatAnimWaitOp.SafeCancel();
        dockAnimWaitOp.SafeCancel();
        crashAnimWaitOp.SafeCancel();

        moveSfx.SafeStop();

        Checkpoint.onInitialActivation -= OnCheckpointActivated;

        if (Singletons.gameUpdate != null) {
            Singletons.gameUpdate.onFixedUpdate -= OnTick;
            Singletons.gameUpdate.onUpdate -= OnTick;
        }

        if (geyser != null)
            geyser.onBurst -= OnGeyserBurst;

        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;


        if (trigger != null)
            trigger.onHit -= OnTouchBoat;

        if (dockSetAfloatTrigger != null) {
            dockSetAfloatTrigger.onTriggerEnter2D -= OnEnterDockTrigger;
            if (motorTrigger != null)
                motorTrigger.onTriggerEnter2D -= OnMotorTriggerEnter;
        }
    }

    /// <summary>
    /// Each death zeroes velocity and moves the boat to respawnPosition. On Hard, checkpoints and
    /// crashes never change respawnPosition, so it keeps its Start value, and the branch below also
    /// restores the docked state.
    /// </summary>
    private void ResetOnDeath() {
        stopSfxTimer.SafeCancel();
        triggerAfloatTimer.SafeCancel();
        velocity = 0;
        transform.position = respawnPosition;

        if (Singletons.gameMode.difficulty == EDifficulty.Hard) {
            boatAnimWaitOp.SafeCancel();
            dockAnimWaitOp.SafeCancel();
            crashAnimWaitOp.SafeCancel();
            fallSfxTimer.SafeCancel();
            crashSfxTimer.SafeCancel();
            isAfloat = false;
            hasCrashed = false;
            isDockAnimDone = false;
            isBoatAnimDone = false;
            boatCollider.Deactivate();
            dockAnim.Play(initialDockAnim, 0, 0);
            dockCollider.Activate();
            anim.Play(initialBoatAnim);
        }
    }

    private void OnEnterDockTrigger(Collider2D col) {
        if (!col.CompareTag("Player") && !col.CompareTag("Blox")) return;

        SetAfloatAfterDelay();
    }

    /// <summary>
    /// The delayed call goes through PlayBoatAfloatAnim, which ignores it if the boat has gone
    /// afloat in the meantime.
    /// </summary>
    private void SetAfloatAfterDelay() {
        triggerAfloatTimer.StartAutoTimer(setAfloatTriggerDelay, PlayBoatAfloatAnim);
    }

    private void OnMotorTriggerEnter(Collider2D col) {
        if (!col.CompareTag("Blox")) return;

        PlayBoatAfloatAnim();
    }


    private void OnSetBoatAfloat(Collider2D col) {
        if (!col.CompareTag("Player")) return;

        PlayBoatAfloatAnim();
    }


    private void OnTouchBoat(AreaNavigator nav, AreaNavigator.SweepHitWrapper hit) {
        if (!nav.collider.CompareTag("Player")) return;

        PlayBoatAfloatAnim();
    }

    private void PlayBoatAfloatAnim() {
        // Touches after the boat is afloat do nothing; cancelling the timer stops a pending
        // dock-trigger call from firing later.
        if (isAfloat) return;

        triggerAfloatTimer.SafeCancel();

        fallSfxTimer.StartAutoTimer(fallSfxDelay, () => {
            Singletons.audio.PlaySound("Boat_Fall");

            if (!hasPlayedUndockVo) {
                hasPlayedUndockVo = true;
                if (!string.IsNullOrEmpty(voUndock))
                    Singletons.voiceOverPlayer.PlaySequence(voUndock);
            }
        });

        SetAfloat();
    }

    public void SetAfloat() {
        isAfloat = true;
        boatCollider.Activate();

        // The wait is registered before the triggers are set; when the boat's animation finishes,
        // OnBoatAfloatAnimFinished runs.
        boatAnimWaitOp = anim.WaitForNextAnimation(0, null, OnBoatAfloatAnimFinished);

        isDockAnimDone = true;

        anim.SetTrigger(BOAT_ANIM_TRIGGER);
        dockAnim.SetTrigger(DOCK_ANIM_TRIGGER);
        dockCollider.Deactivate();
    }

    private void OnBoatAfloatAnimFinished() {
        isBoatAnimDone = true;
        CheckIfSetAfloatAnimsDone();
    }

    private void OnDockAfloatAnimFinished() {
        isDockAnimDone = true;
        CheckIfSetAfloatAnimsDone();
    }

    /// <summary>
    /// Called after an animation ends; the motor's colliders and the tutorial are enabled only once
    /// both flags are true.
    /// </summary>
    private void CheckIfSetAfloatAnimsDone() {
        if (isDockAnimDone && isBoatAnimDone) {
            motor.SetAfloat();

            if (boatTuto != null)
                boatTuto.Activate();
        }
    }

    /// <summary>
    /// Clockwise spins push right and counterclockwise spins push left, with the speed capped at
    /// maxSpeed. With forcePerHit 1 and maxSpeed 3, a velocity of 2.5 becomes 3, not 3.5. The loop
    /// sound starts only if it isn't already playing, and each hit schedules OnStopMotorSfx again
    /// on the same timer.
    /// </summary>
    public void AddForce(bool isGoingRight) {
        if (isGoingRight) {
            velocity += forcePerHit;
            velocity = Mathf.Min(maxSpeed, velocity);
        } else {
            velocity -= forcePerHit;
            velocity = Mathf.Max(-maxSpeed, velocity);
        }

        if (!moveSfx.IsPlaysingSafe())
            moveSfx = Singletons.audio.PlaySound("Boat_Move_Loop");

        stopSfxTimer.StartAutoTimer(stopSfxDelay, OnStopMotorSfx);
    }

    public void OnStopMotorSfx() {
        moveSfx.SafeStop();
        Singletons.audio.PlaySound("Boat_Stop");
    }

    private void OnTick(float dt) {
        // This local shadows the field and holds this tick's step, while the field keeps the
        // unscaled speed that the decay below acts on.
        var velocity = this.velocity * ApplicationData.FIXED_DELTA_TIME_MODIFIER;
        var pos = transform.position + Vector3.right * velocity;

        // Example: with a step of 2, a right edge at 9 and a limit of 10, the predicted edge is
        // 11, which is 1 too far. pos.x is pulled back by 1, so the edge lands exactly on the
        // limit.
        var xMax = boatCollider.area.GetBounds().xMax + velocity;
        if (xMax >= maxPositionX.position.x) {
            pos.x -= (xMax - maxPositionX.position.x);
        }

        if (maxLeftPos != null) {
            if (maxLeftPos.position.x > pos.x)
                pos.x = maxLeftPos.position.x;
        }

        transform.position = pos;

        // Decay moves velocity toward zero without flipping its sign: -0.3 with a decay of 0.5
        // gives 0.2, which is clamped to 0. A velocity of zero takes the else branch and stays at
        // 0.
        var force = forceDecay * ApplicationData.FIXED_DELTA_TIME_MODIFIER;
        if (this.velocity < 0) {
            this.velocity += force;
            this.velocity = Math.Min(0, this.velocity);
        } else {
            this.velocity -= force;
            this.velocity = Mathf.Max(0, this.velocity);
        }
    }

    /// <summary>
    /// Ids below boatCheckpoints.min return at once. The active checkpoint is used if its id
    /// matches; otherwise the scene's Checkpoints are searched for that id, and if none is found
    /// nothing happens. The position is applied at the end of the frame, after
    /// OnCheckpointActivated may have moved respawnPosition.
    /// </summary>
    private void OnStartAtCheckpointId(int id) {
        if (id < boatCheckpoints.min)
            return;

        var checkpoint = Singletons.noxState.GetActiveCheckpoint();
        if (checkpoint == null || checkpoint.id != id) {
            var checkpoints = FindObjectsOfType<Checkpoint>();
            if (checkpoints != null && checkpoints.Length > 0) {
                var index = checkpoints.FirstIndex(obj => obj.id == id);
                if (index >= 0)
                    checkpoint = checkpoints[index];
            }
        }

        if (checkpoint != null) {
            OnCheckpointActivated(checkpoint);
            Singletons.gameUpdate.DoAtEndOfFrame(SetPositionToInitialCheckpoint);
        }
    }

    /// <summary>
    /// With the default range 2 to 3 and end checkpoint 4, id 3 sets the boat afloat without
    /// animation and moves the respawn point. Id 5 crashes the boat at the end of the frame unless
    /// it has already crashed, and id 1 does nothing.
    /// </summary>
    private void OnCheckpointActivated(Checkpoint cp) {
        if (Singletons.gameMode.difficulty == EDifficulty.Hard)
            return;

        if (cp.id >= boatCheckpoints.min && cp.id <= boatCheckpoints.max) {
            respawnPosition = boatRespawnPosition.position;
            if (!isAfloat)
                SetAfloatNoAnim();
        } else if (cp.id >= boatEndCheckpoint) {
            Singletons.gameUpdate.DoAtEndOfFrame(() => {
                if (!hasCrashed)
                    CrashNoAnim();
            });
        }
    }

    /// <summary>
    /// Jumps to the afloat end state: the boat's river state plays from its start and the motor's
    /// colliders turn on at once, not after any animation; the tutorial is deactivated rather than
    /// activated.
    /// </summary>
    private void SetAfloatNoAnim() {
        isAfloat = true;

        if (boatTuto != null)
            boatTuto.Deactivate();

        boatCollider.Activate();
        anim.Play(BOAT_ANIM_NAME, 0, 0);

        dockAnim.SetTrigger(DOCK_ANIM_TRIGGER);
        dockCollider.Deactivate();
        motor.SetAfloat();
    }

    /// <summary>
    /// The crash state is played at normalized time 1, its final frame, and the motor is unsnapped
    /// and disabled immediately.
    /// </summary>
    private void CrashNoAnim() {
        hasCrashed = true;

        if (boatTuto != null)
            boatTuto.Deactivate();

        if (Singletons.gameMode.difficulty != EDifficulty.Hard) {
            // Places the respawn point so the right edge meets maxPositionX. Example: with the
            // limit at 10, the boat at x 6 and its edge at 8, the offset is 2, so the respawn x is
            // 8.
            respawnPosition = new Vector3(
                maxPositionX.position.x - (boatCollider.area.GetBounds().xMax - transform.position.x),
                transform.position.y, transform.position.z);
        }

        anim.Play(CRASH_ANIM_NAME, 0, 1);
        motor.OnBoatCrashed();
    }

    private void SetPositionToInitialCheckpoint() {
        transform.position = respawnPosition;
    }

    public void Crash(bool playSfx = true) {
        hasCrashed = true;

        if (boatTuto != null)
            boatTuto.Deactivate();

        var xMax = boatCollider.area.GetBounds().xMax;

        if (Singletons.gameMode.difficulty != EDifficulty.Hard) {
            respawnPosition = new Vector3(maxPositionX.position.x - (xMax - transform.position.x),
                transform.position.y, transform.position.z);
        }

        // If the boat's right edge is horizontally off-screen, the crash skips to its end state.
        // Otherwise the sound is delayed by crashSfxDelay, the motor is released, and the crash
        // animation waits for the geyser's burst.
        var camRect = AnimationEventUtility.GetCameraRect();
        if (!camRect.ContainsHorizontally(xMax, transform.position.y)) {
            CrashNoAnim();
        } else {
            if (playSfx) {
                crashSfxTimer.StartAutoTimer(crashSfxDelay, () => { Singletons.audio.PlaySound("Boat_Crash"); });
                if (!hasPlayedCrasshVo) {
                    hasPlayedCrasshVo = true;
                    if (!string.IsNullOrEmpty(voCrash))
                        Singletons.voiceOverPlayer.PlaySequence(voCrash);
                }
            }

            motor.UnsnapAndDisable();
            // The handler is subscribed before the geyser is turned on, so a burst raised during
            // that call is still handled.
            geyser.onBurst += OnGeyserBurst;
            geyser.TurnOnWithoutPlayingSFX(null);
        }
    }

    private void OnGeyserBurst() {
        // Unsubscribes first so the handler runs once per Crash, then waits for the crash
        // animation so that motor.OnBoatCrashed runs when it ends.
        geyser.onBurst -= OnGeyserBurst;
        crashAnimWaitOp.SafeCancel();
        crashAnimWaitOp = anim.WaitForNextAnimation(0, null, motor.OnBoatCrashed);
        anim.SetTrigger(CRASH_ANIM_TRIGGER);
    }
}
