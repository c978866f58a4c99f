/*
 * An enemy run by a five-state machine that is stepped on every physics tick. It idles for
 * idleTime, walks to the other patrol point, and idles again. It aggroes when it is idle or
 * patrolling, aggro is allowed, and the player's bounds overlap a rectangle spanning both patrol
 * points with vertical padding. It then plays an anticipation animation and charges along the
 * patrol line until it leaves the rectangle or hits something. After that it fires its projectiles
 * and returns to idle. Leaving Firing blocks aggro for aggroCooldown seconds, and the player's
 * death teleport resets everything to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class Rhino : BasicAI {
    private const int RHINO_ANIM_LAYER = 0;
	private const string COLLISION_EVENT_NAME = "Collision";

	public enum RhinoState {
		Idle,
		Patrolling,
		Anticipating,
		Charging,
		Firing,
	}

    [SerializeField] private float idleTime = 2;
    [SerializeField] private float patrolSpeed = 5;
    [SerializeField] private string movementAnimParam = "IsMoving";
    [SerializeField] private float penOffsetTop = 5;
    [SerializeField] private float penOffsetBottom = 0.1f;
    [Header("Patrol")]
    [SerializeField] private Transform leftPatrolPoint;
    [SerializeField] private Transform rightPatrolPoint;

    [Header("Charge")]
    [SerializeField] private float chargeSpeed = 12;
    [SerializeField] private string chargeAnimParam = "IsCharging";

    [Header("Shoot")]
    [SerializeField] private ReusableProjectile[] projectiles = new ReusableProjectile[0];
    [SerializeField] private string fireAnimTrigger = "Fire";
    [SerializeField] private float fireDelay = 0.33f;

	private StateMachine stateMachine;
    [SerializeField] private float aggroCooldown = 5;

    public RhinoState state {
        get { return (RhinoState) stateMachine.state; }
        private set { stateMachine.ChangeState(value, false); }
    }

    public Animator cachedAnimator { get; private set; }

	/// <summary>
	/// Set by HandleCollisionEnter just before the collision event is raised, so the Charging
	/// handler reads the latest contact.
	/// </summary>
	private CollisionData lastCollision;
    /// <summary>
    /// Covers both patrol points. It serves as the aggro zone and also as the bounds that end a
    /// charge.
    /// </summary>
    private Rect aggroRect;
    private bool wasLastGoingLeft;
    /// <summary>
    /// Cleared when Firing ends, and set again by aggroTimer after aggroCooldown or at once by
    /// ResetOnDeath.
    /// </summary>
    private bool canAggro;
    private PlaySoundResult footstepLoopSfx;

    private TimerWrapper idleTimer;
    private Vector3 patrolTarget;
    private Vector3 patrolDirection;
    private Vector3 chargeDirection;
    private TimerWrapper fireTimer;
    private TimerWrapper aggroTimer;
    private bool hasFiredProjectiles;

    protected override void Awake() {
        base.Awake();

        idleTimer = new TimerWrapper();
        fireTimer = new TimerWrapper();
        aggroTimer = new TimerWrapper();
    }

    protected override void Start() {
        base.Start();

        cachedAnimator = transform.GetComponentInHierarchy<Animator>();

        // Must run before the first FixedUpdate, because CheckAggro reads this rectangle.
        AdjustAggroRect();

        wasLastGoingLeft = facesLeftByDefault;
        canAggro = true;

		// The lambda reads lastCollision when the event is raised, not when this table is built.
		// Only the Charging state gets this table.
		var messages = new Dictionary<string,Action> {
			{ COLLISION_EVENT_NAME, () => OnChargingCollision(lastCollision) }
		};

		stateMachine = new StateMachine();
        stateMachine.RegisterState(RhinoState.Idle, new StateMachine.StateCallbacks {
            onEnter = OnIdleEnter, onExit = OnIdleExit, onUpdate = OnIdleUpdate, customEvents = null
        }, false);
        stateMachine.RegisterState(RhinoState.Patrolling, new StateMachine.StateCallbacks {
            onEnter = OnPatrolEnter, onExit = OnPatrolExit, onUpdate = OnPatrolUpdate, customEvents = null
        }, false);
        stateMachine.RegisterState(RhinoState.Anticipating, new StateMachine.StateCallbacks {
            onEnter = OnAnticipationEnter, onExit = OnAnticipationExit, onUpdate = OnAnticipationUpdate, customEvents = null
        }, false);
        stateMachine.RegisterState(RhinoState.Charging, new StateMachine.StateCallbacks {
            onEnter = OnChargingEnter, onExit = OnChargingExit, onUpdate = OnChargingUpdate, customEvents = messages
        }, false);
        stateMachine.RegisterState(RhinoState.Firing, new StateMachine.StateCallbacks {
            onEnter = OnFiringEnter, onExit = OnFiringExit, onUpdate = OnFiringUpdate, customEvents = null
        }, false);

        stateMachine.Init(RhinoState.Idle, true);

        // Picks the nearer point as the current target. OnPatrolEnter then switches to the other
        // point, so the first patrol walks away from the nearer one.
        SetNearestPatrolPoint();

        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy() {
        idleTimer.SafeCancel();
        aggroTimer.SafeCancel();
        fireTimer.SafeCancel();
        footstepLoopSfx.SafeStop();

        Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    private void ResetOnDeath() {
        // The Idle enter callback starts the idle timer here, so that timer is cancelled before the
        // state change and the others after it, since leaving Firing starts the aggro cooldown.
        idleTimer.SafeCancel();
        stateMachine.ChangeState(RhinoState.Idle, true);
        aggroTimer.SafeCancel();
        fireTimer.SafeCancel();
        footstepLoopSfx.SafeStop();

        canAggro = true;
    }

    private void FixedUpdate() {
        // CheckAggro passes only in Idle or Patrolling, so this cannot restart an anticipation or
        // a charge that is already under way.
        if (CheckAggro()) {
            state = RhinoState.Anticipating;
        }

        // Facing is corrected by negating the x scale whenever it disagrees with the direction
        // from IsGoingLeft.
        if (IsGoingLeft()) {
            if (!IsFacingLeft()) {
                Vector3 newScale = transform.localScale;
                newScale.x = -newScale.x;
                transform.localScale = newScale;
            }
        } else {
            if (!IsFacingRight()) {
                Vector3 newScale = transform.localScale;
                newScale.x = -newScale.x;
                transform.localScale = newScale;
            }
        }

        stateMachine.Update(Time.fixedDeltaTime);
    }

    protected override bool IsGoingLeft() {
        // Idle and Firing keep the last facing. Patrol and charge take it from their direction
        // vectors, where an x of zero counts as right.
        if (state == RhinoState.Patrolling) {
            wasLastGoingLeft = patrolDirection.x < 0;
        } else if (state == RhinoState.Anticipating ||
                   state == RhinoState.Charging) {
            wasLastGoingLeft = chargeDirection.x < 0;
        }

        return wasLastGoingLeft;
    }

    private void SetNearestPatrolPoint() {
        if (transform.position.SqDistanceXY(leftPatrolPoint.position) <
            transform.position.SqDistanceXY(rightPatrolPoint.position)) {
            patrolTarget = leftPatrolPoint.position;
        } else {
            patrolTarget = rightPatrolPoint.position;
        }
    }

    private void AdjustPatrolPoints() {
        // Swaps the points when they are placed in reverse x order, then rebuilds the aggro
        // rectangle, whose width is measured from the left point.
        if (rightPatrolPoint.position.x < leftPatrolPoint.position.x) {
            Transform temp = leftPatrolPoint;
            leftPatrolPoint = rightPatrolPoint;
            rightPatrolPoint = temp;

            AdjustAggroRect();
        }
    }

    private void AdjustAggroRect() {
        // Example: left point (0,2), right point (10,4), penOffsetBottom 0.1 and penOffsetTop 5
        // give a rectangle starting at (0,1.9) with size 10 by 7.1, so y runs from 1.9 to 9.
        Vector2 newPos = new Vector2(
            leftPatrolPoint.position.x,
            Mathf.Min(leftPatrolPoint.position.y, rightPatrolPoint.position.y)
        );
        Vector2 size = new Vector2(
            rightPatrolPoint.position.x - newPos.x,
            Mathf.Max(leftPatrolPoint.position.y, rightPatrolPoint.position.y) - newPos.y
        );

        newPos.y -= penOffsetBottom;
        size.y += penOffsetBottom + penOffsetTop;

        aggroRect = new Rect(newPos, size);
    }

    private bool CheckAggro() {
        if (canAggro &&
            (state == RhinoState.Idle || state == RhinoState.Patrolling) &&
            !Singletons.noxState.isDead) {
            // Without a player collider, the player counts as a zero-size rectangle at its
            // position, so only that point is tested for overlap.
            Rect noxRect =
                Singletons.noxController.cachedCollider != null
                    ? Singletons.noxController.cachedCollider.bounds.ToRect()
                    : new Rect(
                        Singletons.noxController.transform.position.ToVector2(),
                        Vector2.zero
                    );

            return aggroRect.Overlaps(noxRect);
        }

        return false;
    }

    private bool ShouldProjectileBeDestroyed(Collider2D col) {
        // Passed to each projectile when it fires. It returns false for the Rhino's own collider
        // and for death zones.
        if (col == cachedCollider) {
            return false;
        }

        if (col.CompareTag("DeathZone")) {
            return false;
        }

        return true;
    }

    private void OnTriggerEnter2D(Collider2D col) {
        // Trigger contacts have no Collision2D, so only the collider is passed and the collision
        // is null.
        HandleCollisionEnter(null, col);
    }

    private void OnCollisionEnter2D(Collision2D col) {
        HandleCollisionEnter(col, col.collider);
    }

	private void HandleCollisionEnter(Collision2D col, Collider2D other) {
		lastCollision = new CollisionData{ collision = col, collider = other };
		// Raised in every state, but only Charging registers a handler for this event.
		stateMachine.CustomStateEvent(COLLISION_EVENT_NAME);
	}

    private void OnIdleEnter() {
        // OnIdleExit cancels this timer, so if aggro interrupts the wait, the timer does not later
        // force Patrolling.
        idleTimer.StartAutoTimer(idleTime, () => state = RhinoState.Patrolling);
    }

    private void OnIdleUpdate(float deltaTime) { }

    private void OnIdleExit() {
        idleTimer.SafeCancel();
    }

    private void OnPatrolEnter() {
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(movementAnimParam, true);
        }

        // Alternates between the two points. The direction is flattened to XY and normalised, so
        // patrolSpeed is in units per second.
        if (patrolTarget.IsApproxEqual(leftPatrolPoint.position)) {
            patrolTarget = rightPatrolPoint.position;
        } else {
            patrolTarget = leftPatrolPoint.position;
        }

        patrolDirection = patrolTarget - transform.position;
        patrolDirection.z = 0;
        patrolDirection.Normalize();
    }

    private void OnPatrolUpdate(float deltaTime) {
        transform.position += patrolDirection * patrolSpeed * deltaTime;
        patrolTarget.z = transform.position.z;

        if (IsAtAlongLine(patrolTarget, patrolDirection)) {
            state = RhinoState.Idle;
        }
    }

    private void OnPatrolExit() {
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(movementAnimParam, false);
        }
    }

    private void OnAnticipationEnter() {
        Singletons.audio.PlaySound("Rhino_Charging");

        if (cachedAnimator != null) {
            // Only the x sign is set here, for facing during anticipation; the full direction is
            // computed on entering Charging.
            chargeDirection.x = Mathf.Sign(
                (Singletons.noxController.transform.position - transform.position).x
            );

            cachedAnimator.WaitForNextAnimation(RHINO_ANIM_LAYER,
                                                onExit: () => {
                                                    // Skips the switch if the state changed while the
                                                    // animation played, for example after a death reset
                                                    // to Idle.
                                                    if (state == RhinoState.Anticipating) {
                                                        state = RhinoState.Charging;
                                                    }
                                                });
            cachedAnimator.SetBool(chargeAnimParam, true);
        } else {
            state = RhinoState.Charging;
        }
    }

    private void OnAnticipationUpdate(float deltaTime) { }

    private void OnAnticipationExit() {
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(chargeAnimParam, false);
        }
    }

    private void OnChargingEnter() {
        footstepLoopSfx = Singletons.audio.PlaySound("Rhino_Footstep_Loop");
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(chargeAnimParam, true);
        }

        // The charge follows the patrol line toward the player's side, not straight at the player.
        // For example, with points (0,0) and (10,2) and the player on the left, the direction is
        // (-10,-2) normalised.
        if (Singletons.noxController.transform.position.x < transform.position.x) {
            chargeDirection = leftPatrolPoint.position - rightPatrolPoint.position;
        } else {
            chargeDirection = rightPatrolPoint.position - leftPatrolPoint.position;
        }

        chargeDirection.z = 0;
        chargeDirection.Normalize();
    }

    private void OnChargingUpdate(float deltaTime) {
        // Leaving the rectangle ends the charge: each axis past an edge is moved back inside by
        // one tick of charge distance. Example: with x from 0 to 10, chargeSpeed 12 and deltaTime
        // 0.02, an x of 10.1 becomes 9.76.
        if (!aggroRect.Contains(transform.position.ToVector2())) {
            Vector3 validPos = transform.position;

            if (transform.position.x.IsApproxOrLess(aggroRect.x)) {
                validPos.x = aggroRect.x + chargeSpeed * deltaTime;
            } else {
                float maxX = aggroRect.xMax;
                if (transform.position.x.IsApproxOrMore(maxX)) {
                    validPos.x = maxX - chargeSpeed * deltaTime;
                }
            }

            if (transform.position.y.IsApproxOrLess(aggroRect.y)) {
                validPos.y = aggroRect.y + chargeSpeed * deltaTime;
            } else {
                float maxY = aggroRect.yMax;
                if (transform.position.y.IsApproxOrMore(maxY)) {
                    validPos.y = maxY - chargeSpeed * deltaTime;
                }
            }

            transform.position = validPos;
            state = RhinoState.Firing;
			Singletons.audio.PlaySound("Rhino_Hit");
        } else {
            transform.position += chargeDirection * chargeSpeed * deltaTime;
        }
    }

    private void OnChargingExit() {
        footstepLoopSfx.SafeStop();
        if (cachedAnimator != null) {
            cachedAnimator.SetBool(chargeAnimParam, false);
        }

        // Re-picks the nearer point, so the next patrol, which switches targets, heads away from
        // where the charge ended.
        SetNearestPatrolPoint();
    }

    private void OnChargingCollision(CollisionData col) {
        // A charge ends on solid colliders, on the player even as a trigger, and on a Blox only
        // while it spins. Death zones, other triggers and a still Blox are ignored.
        if (col == null || col.collider == null) {
            return;
        }

        if (col.collider.CompareTag("DeathZone")) {
            return;
        }
        
        bool isBlox = col.collider.CompareTag("Blox");
        if (isBlox && !Singletons.noxBlox.blox.IsBloxInstanceSpinning(col.collider)) {
            return;
        }

        if (col.collider.isTrigger && !isBlox && !col.collider.CompareTag("Player")) {
            return;
        }

        if (isBlox) {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Rhino, EInteractionMode.Attack);
        }

        // Steps back by one tick of charge distance to move off the contact before firing.
        transform.position -= chargeDirection * chargeSpeed * Time.fixedDeltaTime;
        state = RhinoState.Firing;
		Singletons.audio.PlaySound("Rhino_Hit");
    }

    private void OnFiringEnter() {
        hasFiredProjectiles = false;
        // Projectiles fire after fireDelay, or from OnFiringExit if the state ends first;
        // hasFiredProjectiles limits this to one volley per Firing.
        fireTimer.StartAutoTimer(fireDelay, FireProjectiles);

        if (cachedAnimator != null) {
            // Returns to Idle when the fire animation finishes, or at once without an Animator.
            cachedAnimator.WaitForNextAnimation(RHINO_ANIM_LAYER,
                                                onExit: OnFiringAnimFinished);
            cachedAnimator.SetTrigger(fireAnimTrigger);
        } else {
            OnFiringAnimFinished();
        }
    }

    private void OnFiringUpdate(float deltaTime) { }

    private void OnFiringExit() {
        canAggro = false;
        // With aggroCooldown 5, the Rhino cannot aggro again until 5 seconds after leaving Firing.
        aggroTimer.StartAutoTimer(aggroCooldown, () => canAggro = true);
        fireTimer.SafeCancel();
        FireProjectiles();
    }

    private void FireProjectiles() {
        if (hasFiredProjectiles) {
            return;
        }

        hasFiredProjectiles = true;

        for (var i = 0; i < projectiles.Length; i++) {
            if (projectiles[i] != null) {
                // A projectile still active from an earlier volley is reset first, so it can be
                // fired again.
                if (projectiles[i].IsActive()) {
                    projectiles[i].Reset();
                }
                projectiles[i]
                    .Activate(ShouldProjectileBeDestroyed, true,
                              true);
            }
        }
    }

    private void OnFiringAnimFinished() {
        state = RhinoState.Idle;
    }
}
