/*
 * Runs a patrolling drone that moves between patrol points, detects Nox, and then either chases
 * Nox to disable its Blox or triggers a set of activable objects. FixedUpdate checks detection,
 * flips the sprite to match the travel direction, and then steps a four-state machine whose
 * callbacks pass control between Idle, Patrolling, ChasingNox and Interacting. The states share
 * target and dir: they set them on entry or update, movement and facing read them, and exits clear
 * them. canInteract gates detection and comes back either through the cooldown timer after an
 * interaction or at once when a chase is lost.
 */
using UnityEngine;

public class PatrolDrone : BasicAI {

  #region data types

  public enum EState {
    Idle,
    Patrolling,
    ChasingNox,
    Interacting,
  }

  public enum EInteractionMode {
    ChaseAndDisableBlox,
    ActivateInteractibleObject
  }

  [System.Serializable]
  public struct ActivateObjectParams {
    public AbstractActivable[] objects;
  }

  [System.Serializable]
  public struct ChaseAndDisableParams {
    public GameObject bloxDisablerPrefab;
    public float disableZoneDuration;
    public float interactionDistance;

    /// <summary>
    /// At most one disabler zone exists per drone: a new one replaces the old, and its timer,
    /// OnDestroy or ResetOnDeath destroy it.
    /// </summary>
    [System.NonSerialized] internal GameObject currentInstance;
    [System.NonSerialized] internal TimerWrapper instanceLifetime;
  }

  #endregion
  private const int ANIM_LAYER = 0;

  #region fields
  [Header("AI")]
  public float moveSpeed = 15f;
  public float turnSpeed = 225f;
  /// <summary>
  /// Angles are in degrees, since they are compared with Mathf.Acos results converted by Rad2Deg.
  /// </summary>
  public float detectionAngle = 30f;
  public float detectionDistance = 10f;
  public float loseSightAngle = 45f;
  public float loseSightDistance = 15f;
  /// <summary>
  /// Extra margin, in world units, added around the patrol points' box when the leash is built in
  /// UpdateLeash.
  /// </summary>
  public float leashRange = 10f;
  public float idleDuration = 2f;
  [SerializeField] private Transform[] patrolPoints = new Transform[0];
  public float interactionCooldown = 5f;

  [Header("Interaction")]
  [SerializeField] EInteractionMode interaction;

  [Header("Animation")]
  [SerializeField] string movingAnimParam = "IsMoving";
  [SerializeField] string interactAnimTrigger = "Interact";

  #endregion
  #region fields
  [SerializeField] ChaseAndDisableParams chaseParams = new ChaseAndDisableParams();

  [SerializeField] ActivateObjectParams activateParams = new ActivateObjectParams();

  #endregion

  #region fields
  private StateMachine stateMachine;
  private Animator cachedAnimator;
  private TransformData initialTransform;
  private Vector2 dir;
  private Transform target;
  private bool wasLastGoingLeft = false;
  private bool canInteract = false;
  private TimerWrapper interactionTimer;
  private Bounds leash;
  private TimerWrapper idleTimer;
  private UnhandledOperation.Wrapper interactionAnimOp;
  #endregion

  #region properties

  /// <summary>
  /// Every assignment goes through the state machine, and the getter casts the machine's stored
  /// state back to EState.
  /// </summary>
  public EState state {
    get { return (EState)this.stateMachine.state; }
    private set { this.stateMachine.ChangeState(value); }
  }

  #endregion

  #region lifecycle
  protected override void Awake() {
    base.Awake();
    this.stateMachine = new StateMachine();
    this.initialTransform = new TransformData();
    this.interactionTimer = new TimerWrapper();
    this.idleTimer = new TimerWrapper();
    this.interactionAnimOp = new UnhandledOperation.Wrapper();
    // chaseParams is a struct, but it is reached as a field here, so this writes into the stored
    // value rather than a copy.
    this.chaseParams.instanceLifetime = new TimerWrapper();
  }

  protected override void Start() {
    base.Start();
    // The drone is placed on the first patrol point with that point as its target, so the first
    // entry into Patrolling advances to the second point.
    if (this.patrolPoints.Length > 0) {
      this.transform.position = this.patrolPoints[0].position;
      this.target = this.patrolPoints[0];
    }

    // The spawn pose is recorded after that move, so ResetOnDeath returns the drone to the first
    // patrol point rather than its scene position.
    this.initialTransform.SetFromTransform(this.transform, true, true, true);

    this.cachedAnimator = this.GetComponentInHierarchy<Animator>();
    this.wasLastGoingLeft = this.facesLeftByDefault;
    this.canInteract = true;

    this.stateMachine.RegisterState(EState.Idle, new StateMachine.StateCallbacks() {
      onEnter = OnIdleEnter,
      onUpdate = OnIdleUpdate,
      onExit = OnIdleExit
    });
    this.stateMachine.RegisterState(EState.Patrolling, new StateMachine.StateCallbacks() {
      onEnter = OnPatrolEnter,
      onUpdate = OnPatrolUpdate,
      onExit = OnPatrolExit
    });
    this.stateMachine.RegisterState(EState.ChasingNox, new StateMachine.StateCallbacks() {
      onEnter = OnChaseEnter,
      onUpdate = OnChaseUpdate,
      onExit = OnChaseExit
    });
    this.stateMachine.RegisterState(EState.Interacting, new StateMachine.StateCallbacks() {
      onEnter = OnInteractionEnter,
      onUpdate = OnInteractionUpdate,
      onExit = OnInteractionExit
    });

    // All four states are registered before Init so the initial Idle entry can find its callbacks.
    this.stateMachine.Init(EState.Idle);

    this.UpdateLeash();
    Singletons.noxState.onDeathTeleport += this.ResetOnDeath;
  }

  private void OnDestroy() {
    this.interactionTimer.SafeCancel();
    this.idleTimer.SafeCancel();
    this.interactionAnimOp.SafeCancel();

    this.chaseParams.instanceLifetime.SafeCancel();
    // Instantiate gave the zone no parent, so destroying the drone would leave it behind unless it
    // is destroyed here.
    if (this.chaseParams.currentInstance != null) {
      Destroy(this.chaseParams.currentInstance);
      this.chaseParams.currentInstance = null;
    }

    Singletons.noxState.onDeathTeleport -= this.ResetOnDeath;
  }

  private void ResetOnDeath() {
    this.interactionTimer.SafeCancel();
    this.idleTimer.SafeCancel();
    this.interactionAnimOp.SafeCancel();

    this.chaseParams.instanceLifetime.SafeCancel();
    if (this.chaseParams.currentInstance != null) {
      Destroy(this.chaseParams.currentInstance);
      this.chaseParams.currentInstance = null;
    }
    this.target = null;
    // Pending timers and the animation wait are cancelled before this change so their callbacks
    // don't change state or spawn zones after the reset.
    this.stateMachine.ChangeState(EState.Idle, true);
    this.initialTransform.ApplyToTransform(this.transform);
    this.wasLastGoingLeft = this.facesLeftByDefault;
    this.canInteract = true;
  }

  private void FixedUpdate() {
    // detect nox
    if (this.DetectNox()) {
      this.StartInteracting();
    }
    // The sprite is mirrored by negating localScale.x only when the facing reported by
    // IsFacingLeft or IsFacingRight disagrees with IsGoingLeft, so the flip happens once per
    // change of direction.
    if (this.IsGoingLeft()) {
      if (!this.IsFacingLeft()) {
        var scale = this.transform.localScale;
        scale.x = -scale.x;
        this.transform.localScale = scale;
      }
    }
    else {
      if (!this.IsFacingRight()) {
        var scale = this.transform.localScale;
        scale.x = -scale.x;
        this.transform.localScale = scale;
      }
    }

    stateMachine.Update(Time.fixedDeltaTime);
  }

  #endregion

  #region private methods

  protected override bool IsGoingLeft() {
    // Facing is updated only while patrolling or chasing with a non-zero dir; when idle or
    // interacting the drone keeps its last facing.
    if (!LightfallUtilities.IsApproxEqual(this.dir, Vector2.zero)) {
      if (this.state == EState.Patrolling) {
        this.wasLastGoingLeft = this.dir.x < 0;
      }
      else if (this.state == EState.ChasingNox) {
        this.wasLastGoingLeft = this.dir.x < 0;
      }
    }

    return this.wasLastGoingLeft;
  }

  bool DetectNox() {
    switch (this.state) {
      case EState.Idle:
      case EState.Patrolling:
        // Detection works only in Idle or Patrolling, needs canInteract and line of sight, and
        // then checks distance and angle.
        if (canInteract && HasLineOfSigntOnNox(out var noxDirection)) {
          var distance = noxDirection.magnitude;
          if (distance <= this.detectionDistance) {
            // Example: dir (1,0) and Nox at offset (3,4) give distance 5, dot 3 and an angle of
            // about 53 degrees, outside a 30-degree cone. In Idle, dir is zero, so dot is zero and
            // the angle is 0: the drone detects in every direction within detectionDistance.
            float dot = Vector2.Dot(noxDirection, this.dir);
            // Both detection and losing sight use this angle test against detectionAngle and
            // loseSightAngle. An idle drone has a zero direction, which has no heading to measure
            // against.
            float angle = LightfallUtilities.IsApproxEqual(this.dir, Vector2.zero) ? 0f : Mathf.Acos(dot / (distance * this.dir.magnitude)) * Mathf.Rad2Deg;
            // Acos already returns more than 90 degrees here, so adding 90 puts any target behind
            // the heading above 180, past every threshold up to 180.
            if (dot < 0f) {
              angle += 90f;
            }
            if (angle <= this.detectionAngle) {
              return true;
            }
          }
        }
        return false;
      case EState.ChasingNox:
      case EState.Interacting:
        return false;
    }

    return false;
  }

  void StartInteracting() {
    if (!this.canInteract) {
      return;
    }
    // Cleared at once so detection on later frames can't restart the interaction before the
    // cooldown or a lost chase restores it.
    this.canInteract = false;


    switch (this.interaction) {
      // Activating objects needs no approach, so the drone goes straight to Interacting, while the
      // Blox mode chases first.
      case EInteractionMode.ActivateInteractibleObject:
        this.state = EState.Interacting;
        break;
      case EInteractionMode.ChaseAndDisableBlox:
      default:
        this.state = EState.ChasingNox;
        break;
    }

  }

  void UpdateDirection() {
    this.dir = (this.target.position - this.transform.position).ToVector2();
    // Normalizing makes moveSpeed a speed in units per second; a target at the drone's own
    // position leaves dir zero.
    this.dir.Normalize();
  }

  void UpdatePositionAndRotation(float deltaTime) {
    // Example: moveSpeed 15 with a fixed step of 0.02 moves 0.3 units per step, and turnSpeed 225
    // turns at most 4.5 degrees per step.
    this.transform.position += this.dir.ToVector3() * this.moveSpeed * deltaTime;
    this.transform.rotation = Quaternion.RotateTowards(this.transform.rotation, dir.DirectionToUpDownRotation(), this.turnSpeed * deltaTime);
  }

  internal void UpdateLeash() {
    // The box starts as a unit cube on the first non-null point and grows to enclose the rest;
    // with no usable point the leash is left as it was.
    var bounds = new Bounds();

    bool hasInitialized = false;
    for (var i = 0; i < this.patrolPoints.Length; i++) {
      if (this.patrolPoints[i] == null) {
        continue;
      }
      if (!hasInitialized) {
        hasInitialized = true;
        bounds.center = this.patrolPoints[i].position;
        bounds.size = Vector3.one;
      }
      else {
        bounds.Encapsulate(this.patrolPoints[i].position);
      }
    }

    if (!hasInitialized) {
      return;
    }

    // Bounds is a struct, so leash is a copy and the Encapsulate calls below leave bounds as the
    // box of the points, whose extents are used for both axes.
    this.leash = bounds;

    {
      // Example: points at (0,0) and (10,0) give a box centred at x 4.75 with extents (5.25, 0.5);
      // with leashRange 10 the leash spans x from -10.5 to 20 and y from -10.5 to 10.5.
      var y = bounds.extents.y + this.leashRange;
      var p = bounds.center;
      p.y += y;
      var n = bounds.center;
      n.y -= y;
      this.leash.Encapsulate(p);
      this.leash.Encapsulate(n);
    }
    {
      var x = bounds.extents.x + this.leashRange;
      var p = bounds.center; p.x += x;
      var n = bounds.center; n.x -= x;
      this.leash.Encapsulate(p);
      this.leash.Encapsulate(n);

      // Depth is padded by 100 units each way so the z position doesn't take the drone out of the
      // leash.
      const float FAR = 100f;
      var pz = bounds.center; pz.z -= FAR;
      var nz = bounds.center; nz.z += FAR;
      this.leash.Encapsulate(pz);
      this.leash.Encapsulate(nz);
    }
  }

  #region states

  void OnIdleEnter() {
    // After idleDuration the drone resumes patrolling, which picks or advances its target in
    // OnPatrolEnter.
    this.idleTimer.StartAutoTimer(this.idleDuration, () => {
      this.state = EState.Patrolling;
    });
  }

  void OnIdleUpdate(float deltaTime) {
  }

  void OnIdleExit() {
  }

  void OnPatrolEnter() {
    if (this.cachedAnimator != null) {
      this.cachedAnimator.SetBool(this.movingAnimParam, true);
    }

    bool hasReachedTarget = false;
    // The test compares the current target with the points, not the drone's position, so whenever
    // the target is a patrol point the first matching point is found and the next one, wrapping to
    // index 0, becomes the target. With three points and the target at index 2, ++i gives 3, so
    // index 0 is chosen.
    if (this.target != null) {
      for (var i = 0; i < this.patrolPoints.Length; i++) {
        if (this.patrolPoints[i] == null) {
          continue;
        }
        if (LightfallUtilities.IsApproxEqual(this.target.position.ToVector2(), this.patrolPoints[i].position.ToVector2(), this.closeEnoughDistance)) {
          hasReachedTarget = true;
          this.target = ++i >= this.patrolPoints.Length ? this.patrolPoints[0] : this.patrolPoints[i];

          break;
        }
      }
    }
    if (hasReachedTarget) {
      // During the cooldown the drone goes back to Idle with the advanced target and does not
      // move.
      if (!this.canInteract) {
        this.state = EState.Idle;
        return;
      }
    }
    else {
      // A null target, as after a chase, makes the drone head to the point chosen by Nearest; with
      // none it stays idle.
      this.target = Nearest(this.patrolPoints);

      if (this.target == null) {
        this.state = EState.Idle;
        return;
      }
    }

    this.UpdateDirection();
  }

  void OnPatrolUpdate(float deltaTime) {
    if (this.target == null) {
      this.state = EState.Idle;
      return;
    }
    if (this.IsAtAlongLine(this.target.position, this.dir.ToVector3())) {
      // Arrival switches to Idle, so the drone pauses idleDuration at each point before moving on.
      this.state = EState.Idle;
    }
    else {
      this.UpdatePositionAndRotation(deltaTime);
    }
  }

  void OnPatrolExit() {
    if (this.cachedAnimator != null) {
      this.cachedAnimator.SetBool(this.movingAnimParam, false);
    }
    // Clearing dir keeps the last facing in IsGoingLeft and gives Idle detection its all-round
    // angle of 0.
    this.dir = Vector2.zero;
  }

  void OnChaseEnter() {
    if (this.cachedAnimator != null) {
      this.cachedAnimator.SetBool(this.movingAnimParam, true);
    }
    this.target = Singletons.noxController.transform;
  }

  void OnChaseUpdate(float deltaTime) {
    // The check runs before UpdateDirection, so on the first update dir is still the value left by
    // the previous state.
    if (LoseAggro()) {
      this.state = EState.Idle;
      // A lost chase restores canInteract without any cooldown.
      this.canInteract = true;
      return;
    }

    this.UpdateDirection();

    // Within interactionDistance of Nox the drone stops and interacts; otherwise it keeps closing
    // in along the fresh dir.
    if (this.IsAt(this.target.position, this.chaseParams.interactionDistance)) {
      this.state = EState.Interacting;
    }
    else {
      this.UpdatePositionAndRotation(deltaTime);
    }
  }

  void OnChaseExit() {
    if (this.cachedAnimator != null) {
      this.cachedAnimator.SetBool(this.movingAnimParam, false);
    }
    // Nulling target makes the next OnPatrolEnter choose a patrol point through Nearest.
    this.target = null;
    this.dir = Vector2.zero;
  }

  bool LoseAggro() {
    // Aggro is lost when the drone leaves the leash, when Nox is farther than loseSightDistance,
    // or when Nox falls outside loseSightAngle of the heading.
    if (!this.leash.Contains(this.transform.position)) {
      return true;
    }

    HasLineOfSigntOnNox(out var noxDir);
    var distance = noxDir.magnitude;
    if (distance > this.loseSightDistance) {
      return true;
    }
    // Dividing only by distance relies on dir being unit length, as UpdateDirection leaves it.
    // Example: dir (1,0) and Nox at (0,5) give dot 0 and 90 degrees, past a 45-degree limit.
    float dot = Vector2.Dot(noxDir, this.dir);
    // The chase starts with a zero direction, which has no heading to measure against.
    float angle = LightfallUtilities.IsApproxEqual(this.dir, Vector2.zero) ? 0f : Mathf.Acos(dot / distance) * Mathf.Rad2Deg;
    if (dot < 0f) {
      angle += 90f;
    }
    if (angle > this.loseSightAngle) {
      return true;
    }


    return false;
  }

  void OnInteractionEnter() {
    if (this.cachedAnimator != null) {
      // The wait is registered before the trigger is set so it is already in place when the
      // animation starts; without an animator the effect runs at once.
      this.interactionAnimOp.SafeCancel();
      this.interactionAnimOp = this.cachedAnimator.WaitForNextAnimation(ANIM_LAYER, onExit: OnInteractionAnimFinished);
      this.cachedAnimator.SetTrigger(this.interactAnimTrigger);
    }
    else {
      OnInteractionAnimFinished();
    }
  }

  /// <summary>
  /// The state waits here until OnInteractionAnimFinished moves it to Idle; DetectNox returns false
  /// meanwhile.
  /// </summary>
  void OnInteractionUpdate(float deltaTime) {

  }

  void OnInteractionExit() {

  }

  void OnInteractionAnimFinished() {
    switch (this.interaction) {
      case EInteractionMode.ActivateInteractibleObject:
        // Null array entries are skipped, and an unassigned array activates nothing.
        if (this.activateParams.objects != null) {
          for (var i = 0; i < this.activateParams.objects.Length; i++) {
            if (this.activateParams.objects[i] != null) {
              this.activateParams.objects[i].Activate();
            }
          }
        }
        break;
      case EInteractionMode.ChaseAndDisableBlox:
      default:
        // Disable Blox
        if (this.chaseParams.bloxDisablerPrefab != null && this.chaseParams.disableZoneDuration > 0f) {
          if (this.chaseParams.currentInstance != null) {
            Destroy(this.chaseParams.currentInstance);
          }
          this.chaseParams.currentInstance = Instantiate(this.chaseParams.bloxDisablerPrefab);
          this.chaseParams.currentInstance.transform.position = Singletons.noxController.transform.position;
          // The zone is placed at Nox's position at the end of the animation, not where the drone
          // met Nox.
          this.chaseParams.instanceLifetime.StartAutoTimer(this.chaseParams.disableZoneDuration, () => {
            Destroy(this.chaseParams.currentInstance);
            this.chaseParams.currentInstance = null;
          });
        }
        else {
          Singletons.noxBlox.blox.UnSpawn();
        }
        break;
    }


    // go on the cooldown, even if nothing happens
    this.interactionTimer.StartAutoTimer(this.interactionCooldown, () => {
      this.canInteract = true;
    });

    // Idle here plus the cooldown above means the drone patrols on but can't detect again until
    // interactionCooldown has passed.
    this.state = EState.Idle;
  }
  # endregion

  #endregion

}
