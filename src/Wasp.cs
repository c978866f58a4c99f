/*
 * Runs a Unity enemy that wanders around a nest, charges at the player character when the player
 * comes within range of the nest, then dies or explodes and later respawns at the nest. Start
 * registers six states on a StateMachine, and FixedUpdate advances it each physics step. Before
 * each update, FixedUpdate checks aggro and leash, lets the wasp dodge the spinning Blox, and
 * flips the sprite to match the direction of travel. The phases are chained by timers and
 * animation waits: idle delays start wander tweens, the end of the charge anticipation computes a
 * trajectory, and the death or explosion animations lead to WaitAndRespawn, whose timer calls
 * Respawn. Shared flags such as isDead, isRespawning and hasExitCharge let late callbacks see that
 * the state has already moved on. Events from Blox and the player state turn dodging on and off,
 * hide the wasp when the player dies, and reset it when the player respawns.
 */
using System;
using System.Collections.Generic;
using Rewired;
using DarkTonic.MasterAudio;
using UnityEngine;
using NAV = TelmeTra.CharacterNavigation.NavData;
using TelmeTra.CharacterNavigation;

/// <summary>
/// Enemy built on BasicAI; it relies on that base for cachedCollider, visionMask, MoveTo, IsAt and
/// the facing helpers.
/// </summary>
public class Wasp : BasicAI {
	/// <summary>
	/// Animator layer index used for every animation query and wait in this class.
	/// </summary>
	private const int WASP_ANIM_LAYER = 0;

	/// <summary>
	/// Appended to the layer name in Start to build the full state path that is hashed for the
	/// charge anticipation wait.
	/// </summary>
	private const string WASP_ANIM_ANTICIPATE_STATE_NAME = "WaspAnticipate";

	/// <summary>
	/// Added to the nest's z only when the wasp respawns. Start places the wasp at the nest's own
	/// z, so a nest at z 0 gives a respawned wasp at z -5.
	/// </summary>
	private const float WASP_Z_OFFSET_FROM_NEST = -5f;

	private const string COLLISION_EVENT_NAME = "Collision";

	#region Enums

	/// <summary>
	/// The state property casts stateMachine.state back to this enum, so every state must be
	/// registered under one of these values.
	/// </summary>
	public enum WaspState {
		Idle,
		GoToNest,
		Charging,
		DieNoExplosion,
		Exploding,
		WaitAndRespawn
	}

	#endregion

	#region Nest Members

	[Header("Nest")]

	[SerializeField, Tooltip("Nest the wasp goes back to / spawns at.")]

	private WaspNest nest;

	#endregion

	#region Ambience Members

	[SerializeField]
	private AmbientAudioSource ambience;

	#endregion

	#region Projectile Members

	[SerializeField, Tooltip("Projectiles to active when the explosion animation event is triggered.")]

	private ReusableProjectile[] projectiles;

	#endregion

	#region Dodging Member

	[Header("Dodge")]
	[SerializeField]
	private bool doEnableDodge;

	#endregion

	#region Booleans

	/// <summary>
	/// isDead and isRespawning stop pending idle callbacks. hasExitCharge makes a late anticipation
	/// callback do nothing. hasFiredProjectiles makes each explosion fire its projectiles only
	/// once.
	/// </summary>
	private bool isDead,
				isRespawning,
				canDodgeBlox,
				wasLastGoingLeft,
				hasChargeHit,
				canProcessCharge,
				hasExitCharge,
				hasReachedIdleDestination,
				isIdleDestinationToTheLeft,
				hasFiredProjectiles,
				isRespawnFromResetOnDeath;

	#endregion

	#region Precalculated / Cached Members

	private StateMachine stateMachine;
	private Animator cachedAnimator;

	private UnityEngine.Transform initialParent;

	private PlaySoundResult attackSound;

	private Vector3 initialNestPos;

	private Vector2 chargeDirection;
	private Quaternion chargeTargetRotation;

	/// <summary>
	/// -1 means no idle tween is running; CancelCurrentIdleTween only stops ids of 0 or more.
	/// </summary>
	private int idleTweenId;

	private int anticipateAnimHash;

	/// <summary>
	/// Reused result list, passed by ref to the navigation circle casts and raycasts, so each cast
	/// overwrites the previous results.
	/// </summary>
	private List<NavRaycastHit> hits;

	private TimerWrapper idleTimer, deathTimer, explosionTimer, waitAndRespawnTimer;

	/// <summary>
	/// Each wrapper holds one pending animation wait, so the wait can be cancelled before it is
	/// replaced or when the wasp is torn down.
	/// </summary>
	private UnhandledOperation.Wrapper idleMoveWaitOp, respawnWaitOp, deathWaitOp;

	#endregion

	#region Properties

	public WaspState state {
		get { return (WaspState)stateMachine.state; }
	}

	#endregion

	#region Wandering Members

	/// <summary>
	/// All three ranges are measured in XY from initialNestPos, not from the wasp. With the
	/// defaults, the wasp charges once the player is within 10 of the nest, and it is stopped once
	/// it is 20 or more from the nest.
	/// </summary>
	[SerializeField, Tooltip("Radius around the nest that the wasp can wander in.")]
	private float wanderingRadius = 5f;

	[SerializeField, Tooltip("Aggro range (from the nest's position) for the wasp to charge.")]
	private float aggroRange = 10f;

	[SerializeField, Tooltip("Leash reange (from the nest's position) for the wasp to return to the nest.")]
	private float leashRange = 20f;

	#endregion

	#region Idle Phase Members

	[Header("Idle")]

	[SerializeField, Tooltip("Amount of time spent not moving at all after wandering around the nest, and before starting another random movement.")]
	private MinMax idleTime = new MinMax(0.25f, 0.5f);

	[SerializeField, Tooltip("Movement speed when wandering around the nest.")]
	private float wanderingSpeed = 5f;

	[SerializeField, Tooltip("Layer mask for the wasp's movement.")]
	private LayerMask movementMask = Physics2D.AllLayers;

	[SerializeField]
	private string idleAnimStateName = "Idle";

	[SerializeField]
	private ETweenFunctions idleMvtTween = ETweenFunctions.QuadEaseInOut;

	[SerializeField]
	private float ambienceVolWhenOutOfIdle = 0.5f;

	#endregion

	#region Charge Phase Members

	[Header("Charge")]

	[SerializeField]
	private bool dieOutOfLeashRange = true;

	[SerializeField, Tooltip("Name of the animator bool for when the wasp is charging.")]
	private string chargeAnimParam = "IsCharging";

	[SerializeField, Tooltip("name of the animator bool for when the wasp is stuck on a surface.")]
	private string stuckAnimParam = "IsStuck";

	[SerializeField, Tooltip("Movement speed when charging.")]
	private float chargeSpeed = 20f;

	[SerializeField, Tooltip("Turn speed when charging.")]
	private float chargeTurnSpeed = 720f;

	/// <summary>
	/// Scales the player's velocity times the estimated time to hit in OnAnticipationFinished. 0
	/// aims straight at the player's current position.
	/// </summary>
	[SerializeField, Tooltip("Movement prediction modifier (0 - 1) to apply to Nox's velocity when charging at him.")]
	private float movementPrediction = 0.75f;

	/// <summary>
	/// Fraction of chargeTurnSpeed allowed for mid-flight steering. With 720 and a 0.02 s step,
	/// that is 0.72 degrees per step.
	/// </summary>
	[SerializeField, Tooltip("Amount of Nox's velocity change to apply to modify the trajectory mid-flight.")]
	private float movementAdjustment = 0.05f;

	#endregion

	#region Death Phase Members

	[Header("Die")]

	[SerializeField]
	private bool doExplode = true;

	[SerializeField]
	private float deathDelay = 0.33f;

	[SerializeField]
	private string deathAnimTrigger = "Die";

	[SerializeField]
	private string deathAnimStateName = "Death.Die";

	#endregion

	#region Explosion Phase Members

	[Header("Explosion")]

	[SerializeField, Tooltip("Name of the trigger in the animator to play the explosion animation.")]
	private string explosionAnimTrigger = "Explode";

	[SerializeField, Tooltip("Name of the state in the animator for the explosion animation in the given layer.")]
	private string explosionAnimStateName = "Death.Explode";

	[SerializeField, Tooltip("Whether to wait for an animation event (FireExplosionProjectiles) to fire the projectiles or not.")]
	private bool useAnimEventForDamage = true;

	[SerializeField, Tooltip("Delay before playing the explosion animation ")]
	private float explosionDelay = 0.33f;

	#endregion

	#region Respawn Phase Members

	[Header("Respawn")]

	[SerializeField, Tooltip("Amount of time after exploding before a wasp respawns automatically.")]
	private float respawnTime = 3f;

	[SerializeField, Tooltip("Name of the animator trigger for the respawn animation.")]
	private string respawnAnimTrigger = "Respawn";

	[SerializeField]
	private string respawnAnimStateName = "Death.Respawn";

	[SerializeField]
	private string dodgeAnimTrigger = "Dodge";

	#endregion

	#region MonoBehaviour Functions

	/// <summary>
	/// Timers and wait wrappers are created here so that OnDestroy and Respawn can always call
	/// SafeCancel on them.
	/// </summary>
	protected override void Awake() {
		base.Awake();

		cachedAnimator = GetComponent<Animator>();

		idleTimer = new TimerWrapper();
		deathTimer = new TimerWrapper();
		explosionTimer = new TimerWrapper();
		waitAndRespawnTimer = new TimerWrapper();
		idleMoveWaitOp = new UnhandledOperation.Wrapper();
		respawnWaitOp = new UnhandledOperation.Wrapper();
		deathWaitOp = new UnhandledOperation.Wrapper();
	}

	protected override void Start() {
		base.Start();

		// Stored so Respawn can reattach the wasp under its original parent.
		initialParent = transform.parent;

		// The nest position is captured once. Wandering, aggro, leash and respawn all use this
		// snapshot, even if the nest moves later.
		initialNestPos = (nest != null)? nest.transform.position : transform.position;

		isRespawning = false;
		wasLastGoingLeft = facesLeftByDefault;

		canDodgeBlox = false;

		hasExitCharge = true;

		isRespawnFromResetOnDeath = false;

		// Builds a full path of the form "Layer.WaspAnticipate" and hashes it for the
		// WaitForAnimation call in OnChargingEnter.
		string animLayerName = cachedAnimator.GetLayerName(WASP_ANIM_LAYER);
		animLayerName += "." + WASP_ANIM_ANTICIPATE_STATE_NAME;

		anticipateAnimHash = Animator.StringToHash(animLayerName);

		// An empty array lets the projectile loops skip a null check on the array itself.
		if (projectiles == null) {
			projectiles = new ReusableProjectile[0];
		}

		// Snaps the wasp onto the nest position, keeping the nest's z.
		Vector3 newPos = initialNestPos;
		newPos.z = GetZPosition();
		transform.position = newPos;

		// Every state must be registered before Init, because ChangeState and the state property
		// rely on these entries.
		stateMachine = new StateMachine();
		stateMachine.RegisterState(WaspState.Idle, new StateMachine.StateCallbacks { onEnter = OnIdleEnter, onUpdate = OnIdleUpdate, onExit = OnIdleExit }, false);
		stateMachine.RegisterState(WaspState.GoToNest, new StateMachine.StateCallbacks { onEnter = OnGoToNestEnter, onUpdate = OnGoToNestUpdate, onExit = OnGoToNestExit }, false);
		stateMachine.RegisterState(WaspState.Charging, new StateMachine.StateCallbacks { onEnter = OnChargingEnter, onUpdate = OnChargingUpdate, onExit = OnChargingExit }, false);
		stateMachine.RegisterState(WaspState.DieNoExplosion, new StateMachine.StateCallbacks { onEnter = OnDieNoExplosionEnter, onUpdate = OnDieNoExplosionUpdate, onExit = OnDieNoExplosionExit }, false);
		stateMachine.RegisterState(WaspState.Exploding, new StateMachine.StateCallbacks { onEnter = OnExplodingEnter, onUpdate = OnExplodingUpdate, onExit = OnExplodingExit }, false);
		stateMachine.RegisterState(WaspState.WaitAndRespawn, new StateMachine.StateCallbacks { onEnter = OnWaitAndRespawnEnter, onUpdate = OnWaitAndRespawnUpdate, onExit = OnWaitAndRespawnExit }, false);

		stateMachine.Init(WaspState.Idle, true);

		// Each subscription made here is removed in OnDestroy.
		Blox.onSpinAnimStarted += OnBloxStartedSpinning;
		Blox.onSpinAnimFinished += OnBloxStoppedSpinning;
		Singletons.noxBlox.blox.onUnspawn += DisableDodgingBlox;
		Singletons.noxState.onDeathTeleport += MakeInvisibleOnDeath;
		Singletons.noxState.onRespawn += ResetOnSpawn;
	}

	/// <summary>
	/// Setting isDead first makes any idle callback that still fires bail out. The rest cancels
	/// pending work and unsubscribes from the static and singleton events.
	/// </summary>
	private void OnDestroy() {
		isDead = true;

		idleTimer.SafeCancel();
		deathTimer.SafeCancel();
		explosionTimer.SafeCancel();
		waitAndRespawnTimer.SafeCancel();
		respawnWaitOp.SafeCancel();
		deathWaitOp.SafeCancel();

		CancelCurrentIdleTween();
		idleTimer.SafeCancel();

		(attackSound as PlaySoundResult).SafeStop();

		Blox.onSpinAnimStarted -= OnBloxStartedSpinning;
		Blox.onSpinAnimFinished -= OnBloxStoppedSpinning;
		if (Singletons.noxBlox.blox != null) {
			Singletons.noxBlox.blox.onUnspawn -= DisableDodgingBlox;
		}
		if (Singletons.noxState != null) {
			Singletons.noxState.onDeathTeleport -= MakeInvisibleOnDeath;
			Singletons.noxState.onRespawn -= ResetOnSpawn;
		}
	}

	/// <summary>
	/// Called when the player dies. It cancels the death, explosion and respawn timers and forces
	/// Idle before deactivating, so no phase resumes while the wasp is hidden.
	/// </summary>
	private void MakeInvisibleOnDeath() {
		deathTimer.SafeCancel();
		explosionTimer.SafeCancel();
		waitAndRespawnTimer.SafeCancel();

		(attackSound as PlaySoundResult).SafeStop();

		stateMachine.ChangeState(WaspState.Idle, true);

		gameObject.SetActive(false);
	}

	/// <summary>
	/// Called when the player respawns. The flag set here makes Respawn skip its respawn sound. A
	/// living nest plays its animation first and then calls Respawn.
	/// </summary>
	private void ResetOnSpawn() {
		isRespawnFromResetOnDeath = true;

		if (nest != null) {
			if (nest.isAlive) {
				nest.PlayRespawnAnimation(Respawn, false);
			} else {
				Respawn();
			}
		} else {
			Respawn();
		}
	}

	#endregion

	#region Functions

	/// <summary>
	/// Does nothing while the respawn animation plays, so the wasp cannot aggro, leash or move
	/// mid-animation. The leash is checked only if aggro did not just start a charge.
	/// </summary>
	private void FixedUpdate() {
		if (cachedAnimator != null && cachedAnimator.IsAnimationPlaying(respawnAnimStateName, WASP_ANIM_LAYER)) {
			return;
		}

		if (!CheckAggro()) {
			CheckLeash();
		}

		if (state == WaspState.Idle || state == WaspState.GoToNest) {
			DodgeOnCollisionWithBlox();
		}

		// The sprite is flipped by negating the x scale, and only when the facing differs from the
		// direction of travel.
		if (IsGoingLeft()) {
			if (!IsFacingLeft()) {
				Vector3 scale = transform.localScale;
				scale.x = -scale.x;
				transform.localScale = scale;
			}
		} else if (!IsFacingRight()) {
			Vector3 scale = transform.localScale;
			scale.x = -scale.x;
			transform.localScale = scale;
		}

		// Uses the fixed step, so all speeds in the state updates are per second of physics time.
		stateMachine.Update(Time.fixedDeltaTime);
	}

	/// <summary>
	/// The direction comes from the current state: the idle destination, the side the nest is on,
	/// or the charge direction. After a charge hit it returns the last value, so a stuck wasp does
	/// not flip.
	/// </summary>
	protected override bool IsGoingLeft() {
		if (state == WaspState.Idle) {
			wasLastGoingLeft = isIdleDestinationToTheLeft;
			return wasLastGoingLeft;
		} else if (state == WaspState.GoToNest) {
			wasLastGoingLeft = initialNestPos.x < transform.position.x;
			return wasLastGoingLeft;
		} else if (state == WaspState.Charging) {
			if (hasChargeHit) {
				return wasLastGoingLeft;
			}

			wasLastGoingLeft = chargeDirection.x < 0f;
			return wasLastGoingLeft;
		}
		return IsFacingLeft();
	}

	/// <summary>
	/// Returns the first hit that is not this wasp, not a trigger, and not the nest's collider.
	/// Returns a default hit with no collider when nothing qualifies or when hits is null.
	/// </summary>
	protected override RaycastHit2D FindNonSelfHit(RaycastHit2D[] hits) {
		if (hits != null) {
			RaycastHit2D hit;
			Collider2D col;
			for (int i = 0; i < hits.Length; ++i) {
				hit = hits[i];
				col = hit.collider;
				if (col != null && col != cachedCollider && !col.isTrigger) {
					if (nest == null || col != nest.cachedCollider) {
						return hit;
					}
				}
			}
		}
		return default(RaycastHit2D);
	}

	/// <summary>
	/// Physics hits are filtered as in the array overload. Non-physics hits are skipped when they
	/// belong to the wasp's own transform hierarchy.
	/// </summary>
	protected override NavRaycastHit FindNonSelfHit(List<NavRaycastHit> allHits) {
		if (allHits != null) {
			NavRaycastHit hit;
			for (int i = 0; i < allHits.Count; ++i) {
				hit = allHits[i];
				if (hit.hasHit) {
					if (hit.isPhysicsHit) {
						if (hit.collider != cachedCollider && !hit.collider.isTrigger) {
							if (nest == null || hit.collider != nest.cachedCollider) {
								return hit;
							}
						}
					} else {
						// Excludes navigation geometry parented above or below the wasp, such as
						// shapes attached to its own object tree.
						if (!transform.IsChildOf(hit.transform) && !transform.IsParentOf(hit.transform)) {
							return hit;
						}
					}
				}
			}
		}
		return default(NavRaycastHit);
	}

	private float GetZPosition() {
		return initialNestPos.z;
	}

	/// <summary>
	/// A charge can start from Idle only when not respawning, but from GoToNest at any time. The
	/// idle animation must also be playing. The squared distance from the nest to the player's
	/// collider center is compared with aggroRange squared, so 10 becomes 100.
	/// </summary>
	private bool CheckAggro() {
		if ((!isRespawning && state == WaspState.Idle) || state == WaspState.GoToNest) {
			if (!Singletons.noxState.isDead) {
				if (LightfallExtensions.IsAnimationPlaying(cachedAnimator, idleAnimStateName, WASP_ANIM_LAYER)) {
					Vector2 noxPos = Singletons.noxController.cachedCollider.bounds.center.ToVector2();

					float sqDistanceFromNest = LightfallUtilities.SqDistanceXY(initialNestPos, noxPos);
					if (LightfallUtilities.IsApproxOrLess(sqDistanceFromNest, aggroRange * aggroRange, 0.001f)) {
						stateMachine.ChangeState(WaspState.Charging);
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// This can only act in Idle or Charging, because the three death states and GoToNest are
	/// excluded. For example, with leashRange 20, a wasp 20 or more from the nest dies or explodes,
	/// or goes back to the nest if dieOutOfLeashRange is false.
	/// </summary>
	private bool CheckLeash() {
		if (state != WaspState.DieNoExplosion && state != WaspState.Exploding && state != WaspState.WaitAndRespawn) {
			if (state != WaspState.GoToNest) {
				if (LightfallUtilities.IsApproxOrMore(LightfallUtilities.SqDistanceXY(initialNestPos, transform.position), leashRange * leashRange, 0.001f)) {
					if (dieOutOfLeashRange) {
						stateMachine.ChangeState(doExplode ? WaspState.Exploding : WaspState.DieNoExplosion);
					} else {
						stateMachine.ChangeState(WaspState.GoToNest);
					}
					return true;
				}
			}
		}

		return false;
	}

	private void OnBloxStartedSpinning(bool isSpinningClockwise) {
		EnableDodgingBlox();
	}

	private void OnBloxStoppedSpinning(bool wasSpinningClockwise) {
		DisableDodgingBlox();
	}

	private void EnableDodgingBlox() {
		canDodgeBlox = true;
	}

	private void DisableDodgingBlox() {
		canDodgeBlox = false;

	}

	/// <summary>
	/// Dodging needs both the serialized switch and an active Blox spin. On the first overlap with
	/// the spin area, it notifies Blox and clears the flag, so the wasp dodges at most once per
	/// spin.
	/// </summary>
	private void DodgeOnCollisionWithBlox() {
		if (doEnableDodge) {
			if (canDodgeBlox) {
				LightFallRect colliderRect = (LightFallRect)cachedCollider.bounds;
				LightFallRect spinningArea = Singletons.noxBlox.blox.GetSpinningNavigationArea().area.GetBounds();
				if (colliderRect.Overlaps(spinningArea, 0.001f)) {
					Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Wasp, EInteractionMode.Attack);

					DisableDodgingBlox();

					cachedAnimator.SetTrigger(dodgeAnimTrigger);
				}
			}
		}
	}

	/// <summary>
	/// Cancels every pending timer, wait and tween, stops the attack sound, and forces Idle. The
	/// actual reappearance happens only if no respawn is already underway and the nest is absent or
	/// alive; otherwise nothing further is done here.
	/// </summary>
	private void Respawn() {
		idleTimer.SafeCancel();
		deathTimer.SafeCancel();
		explosionTimer.SafeCancel();
		waitAndRespawnTimer.SafeCancel();
		deathWaitOp.SafeCancel();

		CancelCurrentIdleTween();

		(attackSound as PlaySoundResult).SafeStop();

		stateMachine.ChangeState(WaspState.Idle, true);

		if (!isRespawning) {
			if (nest == null || nest.isAlive) {
				isRespawning = true;

				// Reactivates and repositions the wasp, resets its rotation, scale sign, parent
				// and projectiles, then starts the respawn animation.
				Action postDelayRespawnAction = () => {
					isDead = false;
					gameObject.SetActive(true);

					if (cachedCollider != null) {
						cachedCollider.enabled = true;
					}

					Vector3 pos = initialNestPos;
					pos.z += WASP_Z_OFFSET_FROM_NEST;

					transform.position = pos;
					transform.rotation = Quaternion.identity;
					// Forces a positive x scale so the facing logic in FixedUpdate starts from a
					// known orientation.
					if (transform.localScale.x < 0f) {
						Vector3 scale = transform.localScale;
						scale.x = -scale.x;
						transform.localScale = scale;
					}

					transform.SetParent(initialParent, true);

					for (int i = 0; i < projectiles.Length; ++i) {
						if (projectiles[i] != null) {
							projectiles[i].Reset();
						}
					}

					// Idle is entered again now that the object is active and at the nest, so the
					// wander cycle starts from the nest.
					stateMachine.ChangeState(WaspState.Idle, true);

					// The respawn sound plays only for a wasp inside the camera rectangle, and
					// only when the respawn was not triggered by the player's own respawn.
					if (!isRespawnFromResetOnDeath) {
						if (AnimationEventUtility.GetCameraRect().Contains(transform.position)) {
							Singletons.audio.PlaySound("Wasp_Respawn");
						}
					}

					// isRespawning is cleared only when the respawn animation ends. Until then,
					// CheckAggro keeps Idle from charging and idle moves keep deferring.
					Action respawnFinishedActionOnAnimFinished = () => {
						if (ambience != null) {
							if (!ambience.isInteracting) {
								ambience.Activate();
							}
						}

						isRespawning = false;

						isRespawnFromResetOnDeath = false;
					};

					if (cachedAnimator != null) {
						respawnWaitOp.SafeCancel();
						respawnWaitOp.operation = cachedAnimator.WaitForAnimation(
							respawnAnimStateName, WASP_ANIM_LAYER, null, respawnFinishedActionOnAnimFinished
						);

						cachedAnimator.SetBool(stuckAnimParam, false);
						cachedAnimator.SetBool(chargeAnimParam, false);
						cachedAnimator.SetTrigger(respawnAnimTrigger);
					} else {
						respawnFinishedActionOnAnimFinished();
					}
				};

				// If a death or explosion animation is still playing, the reappearance waits for
				// it; otherwise it runs at once.
				if (cachedAnimator != null && cachedAnimator.isInitialized && cachedAnimator.isActiveAndEnabled) {
					if (doExplode) {
						respawnWaitOp.SafeCancel();
						respawnWaitOp.operation = cachedAnimator.WaitIfPlayingAnimation(
							explosionAnimStateName, WASP_ANIM_LAYER, postDelayRespawnAction
						);
					} else {
						respawnWaitOp.SafeCancel();
						respawnWaitOp.operation = cachedAnimator.WaitIfPlayingAnimation(
							deathAnimStateName, WASP_ANIM_LAYER, postDelayRespawnAction
						);
					}
				} else {
					postDelayRespawnAction();
				}
			}
		}
	}

	/// <summary>
	/// Predicate handed to each projectile on activation. It returns false for the nest's collider,
	/// the wasp's own collider and any collider tagged DeathZone, and true for anything else.
	/// </summary>
	private bool ShouldProjectileBeDestroyed(Collider2D col) {
		if (nest != null) {
			if (col == nest.cachedCollider) {
				return false;
			}
		}
		if (col == cachedCollider) {
			return false;
		}
		if (col.CompareTag("DeathZone")) {
			return false;
		}

		return true;
	}

	#endregion

	#region State Functions

	/// <summary>
	/// A wasp entering Idle outside the wander radius is sent back to the nest first. Otherwise it
	/// waits a random delay before its first move.
	/// </summary>
	private void OnIdleEnter() {
		if (ambience != null) {
			ambience.ResetVolume();
		}

		if (!IsAt(initialNestPos, wanderingRadius)) {
			stateMachine.ChangeState(WaspState.GoToNest);
			return;
		}

		WaitInIdleForRandomDelay();
	}

	private void OnIdleUpdate(float deltaTime) {
	}

	/// <summary>
	/// The timer is cancelled after CancelCurrentIdleTween because that call restarts the idle wait
	/// whenever the state still reads Idle.
	/// </summary>
	private void OnIdleExit() {
		if (ambience != null) {
			ambience.volume = ambienceVolWhenOutOfIdle;
		}

		CancelCurrentIdleTween();

		idleTimer.SafeCancel();
	}

	/// <summary>
	/// With the default range, the next move is scheduled 0.25 to 0.5 s later.
	/// </summary>
	private void WaitInIdleForRandomDelay() {
		hasReachedIdleDestination = true;
		idleTimer.StartAutoTimer(UnityEngine.Random.Range(idleTime.min, idleTime.max), FindNewIdleDestination, true);
	}

	/// <summary>
	/// While dead or respawning in Idle, it only re-arms the wait, which defers the move until the
	/// wasp is ready.
	/// </summary>
	private void FindNewIdleDestination() {
		if (isDead || isRespawning) {
			if (state == WaspState.Idle) {
				WaitInIdleForRandomDelay();
			}
			return;
		}

		Vector2 dir;
		float maxDist;

		Vector2 currPos = transform.position.ToVector2();
		Vector2 nestPosV2 = initialNestPos.ToVector2();
		float distanceFromNest = Vector2.Distance(currPos, nestPosV2);

		// Within 20% of the radius (1 unit with a radius of 5), any direction is picked. Farther
		// out, the direction points toward the nest within 45 degrees either way, which pulls the
		// wasp inward.
		if (distanceFromNest < wanderingRadius * 0.2f) {
			dir = (Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward) * Vector3.up).ToVector2();
		} else {
			dir = (Quaternion.AngleAxis(
				UnityEngine.Random.Range(-45f, 45f),
				Vector3.forward
			) * (initialNestPos - transform.position)).ToVector2();
		}
		dir.Normalize();

		Vector2 p1, p2;
		// The move is capped by the wander circle. It uses the first intersection ahead along dir,
		// or 2 times the radius if the line misses the circle. For example, a wasp at the nest
		// center with a radius of 5 gets a maxDist of 5.
		int numCollPoints = LightfallUtilities.CircleLineCollisionPoints(nestPosV2, wanderingRadius, currPos, dir, out p1, out p2);
		if (numCollPoints < 1) {
			maxDist = wanderingRadius * 2f;
		} else if (numCollPoints == 1) {
			maxDist = (p1 - currPos).magnitude;
		} else {
			Vector2 toFirstPoint = p1 - currPos;
			if (Vector2.Dot(toFirstPoint, dir) > 0f) {
				maxDist = toFirstPoint.magnitude;
			} else {
				maxDist = (p2 - currPos).magnitude;
			}
		}

		Rect colliderRectProj = cachedCollider.bounds.ToRect();
		Circle circle = new Circle(colliderRectProj.center, GetCastRadius());
		// Hits at or behind the cast center, where the dot product is 0 or less, are dropped; the
		// h-- keeps the loop index aligned after RemoveAt. The nearest remaining hit that is not
		// the wasp can only shorten maxDist.
		if (NAV.Instance.CircleCastAll(ref hits, circle, dir, maxDist, movementMask.value, drawOverlaps)) {
			for (int h = 0; h < hits.Count; ++h) {
				Vector2 hitToCenter = hits[h].point - circle.center;
				if (
					LightfallUtilities.IsApproxOrLess(
						Vector2.Dot(hitToCenter, dir),
						0f, 0.001f
					)
				) {
					hits.RemoveAt(h--);
				}
			}

			NavRaycastHit hit = FindNonSelfHit(hits);
			if (hit.hasHit) {
				float hitDist = Mathf.Sqrt(hit.sqDistance);
				if (hitDist < maxDist) {
					maxDist = hitDist;
				}
			}
		}

		// The final distance falls between 20% and 100% of maxDist. For a maxDist of 4 that is 0.8
		// to 4, and at a speed of 5 the move takes 0.8 s or less.
		float idleMoveDistanceMultiplier = maxDist * 0.2f;
		float finalDist = UnityEngine.Random.Range(idleMoveDistanceMultiplier, maxDist);
		Vector3 offset = (dir * finalDist);
		offset.z = 0f;

		// The destination is computed from the position at the moment the lambda runs, not the
		// position when the move was planned.
		Action idleMvtActionOnAnimFinished = () => {
			MoveToIdleDestination(
				transform.position + offset,
				finalDist / wanderingSpeed
			);
		};

		hasReachedIdleDestination = false;
		isIdleDestinationToTheLeft = offset.x < 0f;
		if (cachedAnimator != null) {
			idleMoveWaitOp.SafeCancel();
			// Any earlier pending idle wait is cancelled before a new one is stored, so only one
			// move can be queued at a time.
			idleMoveWaitOp.operation = cachedAnimator.WaitForAnimation(
				idleAnimStateName, WASP_ANIM_LAYER, idleMvtActionOnAnimFinished, null
			);
		} else {
			idleMvtActionOnAnimFinished();
		}
	}

	/// <summary>
	/// The tween moves from the current position to the destination over timeToReach, using the
	/// easing function chosen in idleMvtTween.
	/// </summary>
	private void MoveToIdleDestination(Vector3 destination, float timeToReach) {
		hasReachedIdleDestination = false;
		isIdleDestinationToTheLeft = destination.x < transform.position.x;
		idleTweenId = Tween.StartTween(
			TweenFunctions.GetFunction(idleMvtTween),
			OnIdleTweenTick,
			transform.position, destination,
			timeToReach,
			OnIdleTweenCompleted
		);
	}

	/// <summary>
	/// Each tick, the tween is aborted if the wasp is dead, respawning, out of Idle, or no longer
	/// in its idle animation. A NaN position is discarded instead of being applied.
	/// </summary>
	private void OnIdleTweenTick(AbstractTween t) {
		if (isDead || isRespawning || state != WaspState.Idle || cachedAnimator != null && !cachedAnimator.IsAnimationPlaying(idleAnimStateName, WASP_ANIM_LAYER)) {
			CancelCurrentIdleTween();
			return;
		}

		Vector3Tween tween = (Vector3Tween) t;
		Vector3 newPos = tween.value;
		if (float.IsNaN(newPos.x) || float.IsNaN(newPos.y) || float.IsNaN(newPos.z)) {
			CancelCurrentIdleTween();
			return;
		}
		transform.position = newPos;
	}

	/// <summary>
	/// The next idle wait is scheduled only when the tween finished normally. Cancelled tweens rely
	/// on CancelCurrentIdleTween to re-arm the wait.
	/// </summary>
	private void OnIdleTweenCompleted(AbstractTween t) {
		idleTweenId = -1;

		hasReachedIdleDestination = true;
		if (t.isComplete) {
			WaitInIdleForRandomDelay();
		}
	}

	/// <summary>
	/// Besides stopping the tween and any queued move, this restarts the idle wait while the state
	/// is Idle, so the wander loop keeps going after an abort.
	/// </summary>
	private void CancelCurrentIdleTween() {
		idleMoveWaitOp.SafeCancel();
		if (idleTweenId >= 0) {
			Tween.Stop(idleTweenId);
			idleTweenId = -1;
		}
		if (state == WaspState.Idle) {
			WaitInIdleForRandomDelay();
		}
	}

	private void OnGoToNestEnter() {
		if (IsAt(initialNestPos, wanderingRadius)) {
			stateMachine.ChangeState(WaspState.Idle);
		}
	}

	/// <summary>
	/// The wasp flies straight back at wanderingSpeed until it is inside two thirds of the wander
	/// radius, which is 3.335 for a radius of 5. Stopping short of the full radius keeps Idle from
	/// sending it straight back here.
	/// </summary>
	private void OnGoToNestUpdate(float deltaTime) {
		if (!IsAt(initialNestPos, wanderingRadius * 0.667f)) {
			Vector3 dir = initialNestPos - transform.position;
			dir.z = 0f;
			dir.Normalize();

			Vector3 pos = transform.position + (dir * wanderingSpeed * deltaTime);
			transform.position = pos;
		} else {
			stateMachine.ChangeState(WaspState.Idle);
		}
	}

	private void OnGoToNestExit() {
	}

	/// <summary>
	/// Resets the charge flags. Until the anticipation animation ends, OnChargingUpdate only turns
	/// the wasp toward the player.
	/// </summary>
	private void OnChargingEnter() {
		hasChargeHit = false;
		canProcessCharge = false;

		hasExitCharge = false;

		if (cachedAnimator != null) {
			cachedAnimator.WaitForAnimation(anticipateAnimHash, WASP_ANIM_LAYER, null, OnAnticipationFinished);
			cachedAnimator.SetBool(chargeAnimParam, true);
		} else {
			OnAnticipationFinished();
		}
	}

	/// <summary>
	/// A charge has three phases: face the player during anticipation, then steer and fly, then
	/// snap to the target rotation and die or explode once hasChargeHit is set.
	/// </summary>
	private void OnChargingUpdate(float deltaTime) {
		if (hasChargeHit) {
			transform.rotation = chargeTargetRotation;
			stateMachine.ChangeState(
				doExplode ? WaspState.Exploding : WaspState.DieNoExplosion
			);
		} else {
			if (canProcessCharge) {
				AdjustChargeTrajectory(deltaTime);

				// canProcessCharge is tested again because AdjustChargeTrajectory runs in between.
				// If it is now false, the wasp only rotates this step.
				if (canProcessCharge) {
					Charge(deltaTime);
				} else {
					RotateForCharge(deltaTime);
				}
			} else {
				FaceTowardsNox(deltaTime);
			}
		}
	}

	/// <summary>
	/// Setting hasExitCharge makes a late OnAnticipationFinished call do nothing after the charge
	/// has been left.
	/// </summary>
	private void OnChargingExit() {
		hasExitCharge = true;
		(attackSound as PlaySoundResult).SafeStop();

		if (cachedAnimator != null) {
			cachedAnimator.SetBool(chargeAnimParam, false);
		}
	}

	/// <summary>
	/// Aims the charge. A distance of about 0 explodes at once. A line-of-sight ray blocked by
	/// anything other than the player sends the wasp back to the nest.
	/// </summary>
	private void OnAnticipationFinished() {
		if (!hasExitCharge) {
			canProcessCharge = true;

			attackSound = Singletons.audio.PlaySound("Wasp_Attack");

			Vector2 wCenter = (cachedCollider != null)? cachedCollider.bounds.center.ToVector2() : transform.position.ToVector2();
			Vector2 noxPos = Singletons.noxController.cachedCollider.bounds.center.ToVector2();

			// dir points from the player to the wasp, so the raycast below uses -dir to look
			// toward the player.
			Vector2 dir = wCenter - noxPos;
			float dist = dir.magnitude;
			if (LightfallUtilities.IsApproxEqual(dist, 0f, 0.001f)) {
				hasChargeHit = true;
				stateMachine.ChangeState(WaspState.Exploding);
				return;
			}
			dir /= dist;
			NAV.Instance.RaycastAll(
				ref hits, wCenter, -dir, dist + 0.001f,
				visionMask.value, drawOverlaps
			);

			NavRaycastHit navHit = FindNonSelfHit(hits);
			if (navHit.hasHit) {
				if (navHit.isPhysicsHit) {
					if (!navHit.collider.CompareTag("Player")) {
						stateMachine.ChangeState(WaspState.GoToNest);
						return;
					}
				} else {
					if (!navHit.transform.IsChildOf(Singletons.noxController.transform)) {
						stateMachine.ChangeState(WaspState.GoToNest);
						return;
					}
				}
			}

			// If the player is nearly still or prediction is disabled, the wasp aims at the
			// player's current center; otherwise it leads the target.
			if (LightfallUtilities.IsApproxEqual(Singletons.noxController.velocity, Vector2.zero, 0.1f) ||
				LightfallUtilities.IsApproxEqual(movementPrediction, 0f, 0.001f)) {
				chargeDirection = noxPos - wCenter;
			} else {
				// The player's speed toward the wasp shortens the time to hit. For example, at a
				// distance of 10 with chargeSpeed 20 and the player closing at 5, the time is
				// 10/25 = 0.4 s, and with prediction 0.75 the aim point moves 0.3 times the
				// velocity ahead.
				float noxSpeedTowardWasp = Vector2.Dot(Singletons.noxController.velocity, dir);

				float timeToHit = dist / (chargeSpeed + noxSpeedTowardWasp);

				Vector2 predictedNoxPos = noxPos + (Singletons.noxController.velocity * timeToHit * movementPrediction);

				chargeDirection = predictedNoxPos - wCenter;
			}
			chargeDirection.Normalize();
			chargeTargetRotation = LightfallUtilities.DirectionToUpDownRotation(chargeDirection);
		}
	}

	/// <summary>
	/// Turns at up to chargeTurnSpeed degrees per second, which is 14.4 degrees per 0.02 s step at
	/// 720. It does nothing when the two centers coincide.
	/// </summary>
	private void FaceTowardsNox(float dt) {
		Vector2 wCenter = (cachedCollider != null) ? cachedCollider.bounds.center.ToVector2() : transform.position.ToVector2();
		Vector2 noxPos = Singletons.noxController.cachedCollider.bounds.center.ToVector2();
		Vector2 dir = noxPos - wCenter;

		if (!LightfallUtilities.IsApproxEqual(dir, Vector2.zero)) {
			Quaternion toNoxRot = LightfallUtilities.DirectionToUpDownRotation(dir);
			transform.rotation = Quaternion.RotateTowards(
				transform.rotation,
				toNoxRot,
				chargeTurnSpeed * dt
			);
		}
	}

	/// <summary>
	/// Bends chargeDirection toward the player's current center by at most chargeTurnSpeed times dt
	/// times movementAdjustment degrees, and updates the target rotation to match.
	/// </summary>
	private void AdjustChargeTrajectory(float deltaTime) {
		Vector2 wCenter = (cachedCollider != null) ? cachedCollider.bounds.center.ToVector2() : transform.position.ToVector2();
		Vector2 noxPos = Singletons.noxController.cachedCollider.bounds.center.ToVector2();

		Vector2 dir = noxPos - wCenter;
		if (!LightfallUtilities.IsApproxEqual(dir, Vector2.zero)) {
			float dist = dir.magnitude;
			dir /= dist;
			if (!LightfallUtilities.IsApproxEqual(dir, chargeDirection)) {
				float maxAngle = chargeTurnSpeed * deltaTime * movementAdjustment;
				if (!LightfallUtilities.IsApproxEqual(maxAngle, 0f, 0.001f)) {
					Vector3 chargeDir3 = chargeDirection.ToVector3();
					Quaternion changeRot = Quaternion.FromToRotation(chargeDir3, dir.ToVector3());
					chargeDirection = (Quaternion.RotateTowards(Quaternion.identity, changeRot, maxAngle) * chargeDir3).ToVector2();
					chargeTargetRotation = LightfallUtilities.DirectionToUpDownRotation(chargeDirection);
				}
			}
		}
	}

	/// <summary>
	/// When MoveTo reports that the step could not be made, the wasp counts as having hit something
	/// and switches to its stuck animation.
	/// </summary>
	private void Charge(float deltaTime) {
		RotateForCharge(deltaTime);

		Vector2 nextPos = transform.position + (chargeDirection.ToVector3() * chargeSpeed * deltaTime);
		if (!MoveTo(nextPos)) {
			hasChargeHit = true;

			if (cachedAnimator != null) {
				cachedAnimator.SetBool(stuckAnimParam, true);
			}
		}
	}

	private void RotateForCharge(float deltaTime) {
		transform.rotation = Quaternion.RotateTowards(transform.rotation, chargeTargetRotation, chargeTurnSpeed * deltaTime);
	}

	/// <summary>
	/// Marks the wasp dead and disables its collider at once. After deathDelay, it plays the death
	/// sound and animation, whose end moves the wasp to WaitAndRespawn.
	/// </summary>
	private void OnDieNoExplosionEnter() {
		isDead = true;

		if (cachedCollider != null) {
			cachedCollider.enabled = false;
		}

		deathTimer.StartAutoTimer(deathDelay, () => {
			Singletons.audio.PlaySound("Wasp_Die");

			if (cachedAnimator != null) {
				deathWaitOp.SafeCancel();
				deathWaitOp.operation = cachedAnimator.WaitForAnimation(
					deathAnimStateName, WASP_ANIM_LAYER, null, OnDeathAnimFinished
				);
				cachedAnimator.SetTrigger(deathAnimTrigger);
				cachedAnimator.SetBool(stuckAnimParam, false);
			} else {
				OnExplosionAnimFinished();
			}
		}, true);
	}

	private void OnDieNoExplosionUpdate(float deltaTime) {
	}

	private void OnDieNoExplosionExit() {
		deathTimer.SafeCancel();
		deathWaitOp.SafeCancel();
		if (cachedAnimator != null) {
			cachedAnimator.SetBool(stuckAnimParam, false);
		}
	}

	private void OnDeathAnimFinished() {
		stateMachine.ChangeState(WaspState.WaitAndRespawn);
	}

	/// <summary>
	/// hasFiredProjectiles is cleared so FireExplosionProjectiles can fire once for this explosion.
	/// The projectiles come from the animation event, from the immediate call below, or from
	/// OnExplosionAnimFinished.
	/// </summary>
	private void OnExplodingEnter() {
		isDead = true;

		hasFiredProjectiles = false;

		explosionTimer.StartAutoTimer(explosionDelay, () => {
			Singletons.audio.PlaySound("Wasp_Die");

			// Without the animation event, the projectiles fire immediately, before the explosion
			// animation plays.
			if (!useAnimEventForDamage) {
				FireExplosionProjectiles(null);
			}
			if (cachedAnimator != null) {
				deathWaitOp.SafeCancel();
				deathWaitOp.operation = cachedAnimator.WaitForAnimation(
					explosionAnimStateName, WASP_ANIM_LAYER, null, OnExplosionAnimFinished
				);
				cachedAnimator.SetTrigger(explosionAnimTrigger);
				cachedAnimator.SetBool(stuckAnimParam, false);
			} else {
				OnExplosionAnimFinished();
			}
		}, true);
	}

	private void OnExplodingUpdate(float deltaTime) {
	}

	private void OnExplodingExit() {
		explosionTimer.SafeCancel();
		deathWaitOp.SafeCancel();
		if (cachedAnimator != null) {
			cachedAnimator.SetBool(stuckAnimParam, false);
		}

		//So it doesn't waste computation elsewhere
		if (cachedCollider != null) {
			cachedCollider.enabled = false;
		}
	}

	/// <summary>
	/// Guarded by hasFiredProjectiles, so whichever path calls first fires and the later calls do
	/// nothing. Projectiles that are still active are reset before being activated again.
	/// </summary>
	private void FireExplosionProjectiles(AnimationEvent animEvent) {
		if (!hasFiredProjectiles) {
			hasFiredProjectiles = true;

			//So it doesn't waste computation elsewhere
			if (cachedCollider != null) {
				cachedCollider.enabled = false;
			}

			for (int i = 0; i < projectiles.Length; ++i) {
				if (projectiles[i] != null) {
					if (projectiles[i].IsActive()) {
						projectiles[i].Reset();
					}
					projectiles[i].Activate(ShouldProjectileBeDestroyed, true, true);
				}
			}
		}
	}

	/// <summary>
	/// Fires the projectiles if the animation event never did, then hides the wasp through
	/// WaitAndRespawn.
	/// </summary>
	private void OnExplosionAnimFinished() {
		FireExplosionProjectiles(null);
		stateMachine.ChangeState(WaspState.WaitAndRespawn);
	}

	/// <summary>
	/// Deactivates the wasp, then after respawnTime respawns it. A living nest plays its respawn
	/// animation first, but only if the state is still WaitAndRespawn; in every other case Respawn
	/// is called directly.
	/// </summary>
	private void OnWaitAndRespawnEnter() {
		gameObject.SetActive(false);
		if (ambience != null) {
			if (ambience.isInteracting) {
				ambience.Activate();
			}
		}
		waitAndRespawnTimer.StartAutoTimer(respawnTime, () => {
			isRespawnFromResetOnDeath = false;
			if (nest != null && nest.isAlive && state == WaspState.WaitAndRespawn) {
				nest.PlayRespawnAnimation(Respawn, true);
			} else {
				Respawn();
			}
		}, true);
	}

	private void OnWaitAndRespawnUpdate(float deltaTime) {
	}

	/// <summary>
	/// Cancelling the timer stops a respawn when another path, such as the player's death, leaves
	/// this state first.
	/// </summary>
	private void OnWaitAndRespawnExit() {
		waitAndRespawnTimer.SafeCancel();
	}

	#endregion
}
